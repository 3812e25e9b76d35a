/*
 * Command-line example with two modes: mirror a local folder to a network share, or broadcast text
 * messages and wait until they arrive back. In "sync" mode it signs in through NetShareSync,
 * counts the files and blocks on a countdown that progress messages decrement. In "chat" mode a
 * ReceiverService subclass prints and counts each dequeued message while a Broadcaster sends each
 * argument between start and end markers. Exit code 0 means success, 1 a missed message or any
 * exception, and 2 bad arguments.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using MSWComms;
using MSWComms.Poruke;

namespace MSWCommsExample
{
    class Ispis : ReceiverService
    {
        public int primljeno;

        public Ispis()
        {
            // Each event dequeues exactly one message from the inherited queue, so primljeno
            // counts messages taken off the queue.
            dataGramReceived += (sender, e) =>
            {
                MessageMemoryStream poruka = received.Dequeue();
                Console.WriteLine(poruka.IPAdresa + ": " + Encoding.UTF8.GetString(poruka.ToArray()));
                primljeno++;
            };
        }
    }

    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 6 && args[0] == "sync")
                {
                    // SHARE (args[3]) is passed before HOST (args[2]): the constructor takes
                    // source, share path, host, user and password, the order the tests also use.
                    using (NetShareSync sync = new NetShareSync(args[1], args[3], args[2], args[4], args[5]))
                    {
                        int fajlova = sync.CountFiles();
                        Console.WriteLine("Fajlova: " + fajlova);
                        // One signal per file plus one for the closing " uspešna." message, so 2
                        // files give a count of 3.
                        CountdownEvent preostalo = new CountdownEvent(fajlova + 1);
                        sync.syncProgress += (sender, e) =>
                        {
                            Console.WriteLine(e.Message);
                            if (e.Message.EndsWith(" - sinhronizovan.") || e.Message.EndsWith(" uspešna."))
                            {
                                preostalo.Signal();
                            }
                        };
                        sync.SyncFolders();
                        // Returns after ten seconds even if signals are missing, and the result is
                        // ignored, so this mode exits with 0 either way.
                        preostalo.Wait(10000);
                    }
                    return 0;
                }
                if (args.Length > 1 && args[0] == "chat")
                {
                    Ispis prijemnik = new Ispis();
                    Broadcaster broadcaster = new Broadcaster();
                    prijemnik.startListening();
                    // Gives the listener time to start before the first datagram goes out.
                    Thread.Sleep(500);
                    foreach (string tekst in args.Skip(1))
                    {
                        byte[] bajtovi = UDPSignali.bDATASTART.Concat(Encoding.UTF8.GetBytes(tekst)).Concat(UDPSignali.bDATAEND).ToArray();
                        MessageMemoryStream strim = new MessageMemoryStream(null);
                        strim.Write(bajtovi, 0, bajtovi.Length);
                        // Rewinds the stream so the broadcaster reads the framed bytes from the
                        // start.
                        strim.Position = 0;
                        broadcaster.broadcastDatagram(strim);
                    }
                    // Waits up to 5 s for one received message per text argument, since the
                    // broadcast also reaches this machine's own receiver.
                    bool sve = SpinWait.SpinUntil(() => prijemnik.primljeno == args.Length - 1, 5000);
                    prijemnik.stopListening();
                    broadcaster.stopSending();
                    if (!sve)
                    {
                        Console.Error.WriteLine("Nisu stigle sve poruke.");
                    }
                    return sve ? 0 : 1;
                }
                Console.Error.WriteLine("Upotreba: sync SOURCE HOST SHARE USER PASSWORD | chat TEXT...");
                return 2;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
