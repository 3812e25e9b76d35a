/*
 * Checks, under a logon token, whether a UNC folder exists, and closes such tokens. verifyLogin
 * impersonates the token's identity, tests the folder, reverts, and reports a missing folder
 * through the ref error string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MSWComms
{
    public class NetShareTools
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        public static void closeToken(IntPtr token)
        {
            CloseHandle(token);
        }

        public static bool verifyLogin(IntPtr token, string host, string path, ref string error)
        {
            bool postoji = false;
            using (WindowsIdentity remoteLogIdentity = new WindowsIdentity(token))
            {
                using (WindowsImpersonationContext remoteLogContext = remoteLogIdentity.Impersonate())
                {
                    // path must begin with a backslash: host "srv" and path "\share" give
                    // "\\srv\share".
                    postoji = Directory.Exists("\\\\" + host + path);
                    // Reverts to the process identity so that later code does not run under the
                    // remote credentials.
                    remoteLogContext.Undo();
                }
            }
            if (!postoji)
            {
                error = "Mrežni folder \\\\" + host + path + " ne postoji ili nije dostupan.";
            }
            return postoji;
        }
    }
}
