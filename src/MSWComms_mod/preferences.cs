/*
 * Fixed UDP port 8610, shared by Broadcaster and ReceiverService.
 */
namespace MSWComms
{
    public class preferences
    {
        const int port = 8610;
        public static int Port
        {
            get
            {
                return port;
            }
        }
    }
}
