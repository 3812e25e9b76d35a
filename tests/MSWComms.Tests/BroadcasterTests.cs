/*
 * Checks that Broadcaster messages reach a ReceiverService on the same machine, that sending still
 * works after stopSending, and that the UDP port is released once both sides stop.
 */
using System.Linq;
using System.Text;
using MSWComms.Poruke;
using Xunit;

namespace MSWComms.Tests
{
    // Broadcaster sends to 255.255.255.255: run only inside the private network namespace of test.sh.
    public class BroadcasterTests
    {
        /// <summary>
        /// Builds a framed message stream rewound to position 0, the form broadcastDatagram reads.
        /// </summary>
        static MessageMemoryStream poruka(string tekst)
        {
            MessageMemoryStream strim = new MessageMemoryStream(null);
            byte[] bajtovi = UDPSignali.bDATASTART.Concat(Encoding.UTF8.GetBytes(tekst)).Concat(UDPSignali.bDATAEND).ToArray();
            strim.Write(bajtovi, 0, bajtovi.Length);
            strim.Position = 0;
            return strim;
        }

        [Fact]
        public void BroadcastReachesReceiverAlsoAfterStopSending()
        {
            string dugacka = new string('y', 3000);
            Prijemnik prijemnik = new Prijemnik();
            Broadcaster broadcaster = new Broadcaster();
            prijemnik.pokreni();
            try
            {
                broadcaster.broadcastDatagram(poruka("prva"));
                broadcaster.broadcastDatagram(poruka(dugacka));
                Assert.Equal(new[] { "prva", dugacka }, prijemnik.cekaj(2));
                // Sending after stopSending must still deliver, which the next assertion checks.
                broadcaster.stopSending();
                broadcaster.broadcastDatagram(poruka("posle"));
                Assert.Equal(new[] { "prva", dugacka, "posle" }, prijemnik.cekaj(3));
                // The third message's sender address is recorded as loopback.
                Assert.Equal("127.0.0.1", prijemnik.poruke[2].IPAdresa);
                broadcaster.stopSending();
                prijemnik.stopListening();
                // Throws if any socket, sender or receiver, still holds the port after both were
                // stopped.
                Prijemnik.proveriDaJePortSlobodan();
            }
            finally
            {
                // Repeats the stop calls so a failed assertion still frees the port; the test body
                // already shows that repeated calls succeed.
                broadcaster.stopSending();
                prijemnik.stopListening();
            }
        }
    }
}
