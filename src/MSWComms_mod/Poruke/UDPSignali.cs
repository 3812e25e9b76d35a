/*
 * Holds the UTF-8 bytes of the DATASTART>> and DATAEND<< framing markers and their lengths, 11 and
 * 9 bytes.
 */
using System.Text;

namespace MSWComms.Poruke
{
    public class UDPSignali
    {
        static int ssigL = 0;
        public static int SSigL
        {
            get
            {
                return ssigL;
            }
        }
        static int esigL = 0;
        public static int ESigL
        {
            get
            {
                return esigL;
            }
        }
        const string DATASTART = "DATASTART>>";
        const string DATAEND = "DATAEND<<";
        public static byte[] bDATASTART;
        public static byte[] bDATAEND;
        /// <summary>
        /// The static constructor fills these once, before first use. ReceiverService matches
        /// incoming bytes against these arrays one at a time.
        /// </summary>
        static UDPSignali()
        {
            bDATASTART = Encoding.UTF8.GetBytes(DATASTART);
            bDATAEND = Encoding.UTF8.GetBytes(DATAEND);
            ssigL = bDATASTART.Length;
            esigL = bDATAEND.Length;
        }
    }
}
