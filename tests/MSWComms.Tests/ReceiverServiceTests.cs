/*
 * Checks ReceiverService framing over loopback UDP: a single framed datagram, one message split
 * over three datagrams among empty and broken ones, and receiving again after a restart. Every
 * test stops listening in finally so the port is free for the next test.
 */
using System.Collections.Generic;
using Xunit;

namespace MSWComms.Tests
{
    public class ReceiverServiceTests
    {
        [Fact]
        public void ReceivesOneDatagramMessage()
        {
            Prijemnik prijemnik = new Prijemnik();
            prijemnik.pokreni();
            try
            {
                // The start marker "DATASTART>>" has 11 bytes and the end marker "DATAEND<<" has
                // 9.
                Prijemnik.posalji("DATASTART>>hello oneDATAEND<<");
                Assert.Equal(new[] { "hello one" }, prijemnik.cekaj(1));
                Assert.Equal("127.0.0.1", prijemnik.poruke[0].IPAdresa);
            }
            finally
            {
                prijemnik.stopListening();
            }
        }

        [Fact]
        public void FramingAcrossDatagramsMarkersInDataAndBrokenStart()
        {
            string dugacka = new string('x', 4000);
            Prijemnik prijemnik = new Prijemnik();
            prijemnik.pokreni();
            try
            {
                // The 4000 characters split as 1489+1500+1011, so the first datagram is
                // 11+1489=1500 bytes, the second 1500 and the third 1011+9=1020. Then come an
                // empty datagram, a normal message, one whose payload holds partial end-marker
                // prefixes, a stray "DATAXXX" outside any message, and a final message.
                Prijemnik.posalji("DATASTART>>" + dugacka.Substring(0, 1489), dugacka.Substring(1489, 1500),
                    dugacka.Substring(2989) + "DATAEND<<", "", "DATASTART>>drugaDATAEND<<",
                    "DATASTART>>aDbDATAENcDDATAEDATAEND<<", "DATAXXX", "DATASTART>>posleDATAEND<<");
                List<string> poruke = prijemnik.cekaj(4);
                // The empty and stray datagrams yield no message, and partial marker prefixes stay
                // in the data.
                Assert.Equal(new[] { dugacka, "druga", "aDbDATAENcDDATAE", "posle" }, poruke);
            }
            finally
            {
                prijemnik.stopListening();
            }
        }

        [Fact]
        public void ReceivesAgainAfterStopAndStart()
        {
            Prijemnik prijemnik = new Prijemnik();
            prijemnik.pokreni();
            prijemnik.stopListening();
            // Stopping must release the port before the receiver is started again.
            Prijemnik.proveriDaJePortSlobodan();
            prijemnik.pokreni();
            try
            {
                Prijemnik.posalji("DATASTART>>ponovoDATAEND<<");
                Assert.Equal(new[] { "ponovo" }, prijemnik.cekaj(1));
            }
            finally
            {
                prijemnik.stopListening();
            }
        }
    }
}
