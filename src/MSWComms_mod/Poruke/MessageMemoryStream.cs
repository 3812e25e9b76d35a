/*
 * A MemoryStream that holds one message's payload together with the per-sender framing state that
 * ReceiverService.processBytes keeps between datagrams. IPAdresa identifies the sender and is the
 * key in radniStrimovi.
 */
using System;
using System.IO;

namespace MSWComms.Poruke
{
    public class MessageMemoryStream : MemoryStream
    {
        /// <summary>
        /// State is the framing stage from 0 to 4, and SignalBuffer holds the marker bytes matched
        /// so far.
        /// </summary>
        public int State { get; set; }
        public byte[] SignalBuffer { get; set; }
        /// <summary>
        /// sigCTR is the next index into SignalBuffer; dataCTR counts the payload bytes written.
        /// </summary>
        public int sigCTR;
        public int dataCTR;
        string ipaddr;
        public string IPAdresa
        {
            get
            {
                return ipaddr;
            }
        }
        DateTime timeStamp;
        public MessageMemoryStream(string IPadresa)
        {
            timeStamp = DateTime.Now;
            ipaddr = IPadresa;
        }
    }
}
