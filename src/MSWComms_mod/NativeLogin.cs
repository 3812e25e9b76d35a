/*
 * Declares the Windows LogonUser call from advapi32, with each enum holding a single value.
 */
using System;
using System.Runtime.InteropServices;

namespace MSWComms
{
    public class NativeLogin
    {
        public enum LogonType
        {
            /// <summary>
            /// Logon type 9 keeps the local identity and applies the credentials only to outgoing
            /// network connections.
            /// </summary>
            NEW_CREDENTIALS = 9
        }

        public enum LogonProvider
        {
            DEFAULT = 0
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            LogonType dwLogonType, LogonProvider dwLogonProvider, ref IntPtr phToken);
    }
}
