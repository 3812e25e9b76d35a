using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MSWComms.Poruke;

namespace MSWComms.Tests
{
    // A ReceiverService as a program uses it: a subclass that takes each message from the queue `received`.
    public class Prijemnik : ReceiverService
    {
        public readonly List<MessageMemoryStream> poruke = new List<MessageMemoryStream>();

        public Prijemnik()
        {
            // The event fires on the listener thread while cekaj reads the list, so both sides
            // lock.
            dataGramReceived += (s, e) => { lock (poruke) poruke.Add(received.Dequeue()); };
        }

        public void pokreni()
        {
            startListening();
            // Waits until the service reports running, plus a margin before the first datagram is
            // sent.
            SpinWait.SpinUntil(() => status == statusi.running, 5000);
            Thread.Sleep(300);
        }

        public List<string> cekaj(int broj)
        {
            // After 5 seconds it returns whatever has arrived, so a shortfall shows up in the
            // caller's assertion.
            SpinWait.SpinUntil(() => { lock (poruke) return poruke.Count >= broj; }, 5000);
            lock (poruke)
            {
                // Returns a text copy taken under the lock, not the live list.
                return poruke.ConvertAll(p => Encoding.UTF8.GetString(p.ToArray()));
            }
        }

        // Binds the port without SO_REUSEADDR (which Mono sets on every UDP socket): throws while any socket still holds it.
        public static void proveriDaJePortSlobodan()
        {
            using (Socket soket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                soket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                soket.Bind(new IPEndPoint(IPAddress.Any, preferences.Port));
            }
        }

        public static void posalji(params string[] datagrami)
        {
            using (UdpClient klijent = new UdpClient())
            {
                foreach (string datagram in datagrami)
                {
                    byte[] bajtovi = Encoding.UTF8.GetBytes(datagram);
                    // Sends raw strings without framing, so a test controls the markers, including
                    // broken ones.
                    klijent.Send(bajtovi, bajtovi.Length, "127.0.0.1", preferences.Port);
                }
            }
        }
    }
}
