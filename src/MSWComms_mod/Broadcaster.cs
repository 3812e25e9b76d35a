/*
 * Sends queued message streams as UDP broadcast datagrams from a background worker thread.
 * broadcastDatagram enqueues under a lock on outboxQueue and then calls startSending, which
 * creates the worker running sendingLoop if there is none; stopSending sets status to stopping and
 * joins the worker. threadStateSignal is reset when startSending or stopSending begins and set
 * when it ends, so only one caller at a time changes radniThread and status. The worker sends each
 * stream in chunks of at most staticMTU bytes. It requeues a stream after a socket or seek
 * failure, and it stops once the faults list holds more than maxFaults entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MSWComms;
using MSWComms.Poruke;
using System.Threading;
using System.IO;

namespace MSWComms
{
    public class Broadcaster
    {
        public enum statusi { undefined, stopped, running, stopping, fault }
        /// <summary>
        /// Milliseconds the idle worker waits before it checks the queue and status again.
        /// </summary>
        const int sendWaitTimeout = 1000;
        /// <summary>
        /// With a value of 1, the second recorded fault switches status to fault. The faults list
        /// is only ever added to here, so from then on each new worker stops at its next fault.
        /// </summary>
        const int maxFaults = 1;
        int staticMTU = 1500;
        int port = preferences.Port;
        public int Port
        {
            get
            {
                return port;
            }
        }
        statusi status = statusi.undefined;
        ManualResetEvent threadStateSignal;
        Thread radniThread;
        protected Queue<MessageMemoryStream> outboxQueue;
        List<Exception> faults;

        public Broadcaster()
        {
            outboxQueue = new Queue<MessageMemoryStream>();
            faults = new List<Exception>();
            status = statusi.stopped;
            threadStateSignal = new ManualResetEvent(true);
        }
        /// <summary>
        /// Sending starts at the stream's current Position, because sendingLoop reads onward from
        /// there.
        /// </summary>
        public void broadcastDatagram(MessageMemoryStream strim)
        {
            lock (outboxQueue)
            {
                outboxQueue.Enqueue(strim);
            }
            startSending();
        }

        void startSending()
        {
            threadStateSignal.WaitOne();
            threadStateSignal.Reset();
            // A worker that is still stopping is joined so that a fresh one can start. In the
            // fault state the caller gets an exception, even though the stream was already queued.
            if (radniThread != null)
            {
                if (status == statusi.stopping)
                {

                    radniThread.Join();
                    radniThread = null;
                }
                else if (status == statusi.fault)
                {
                    throw new Exception("Nije moguće predati poruku na slanje zato što ima grešaka u radu.");
                }
            }
            if (radniThread == null)
            {
                status = statusi.running;
                radniThread = new Thread(sendingLoop);
                radniThread.Start();
            }
            threadStateSignal.Set();
        }

        public void stopSending()
        {
            threadStateSignal.WaitOne();
            threadStateSignal.Reset();
            if (status == statusi.running)
            {
                status = statusi.stopping;
                radniThread.Join();
                radniThread = null;
            }
            threadStateSignal.Set();
        }

        /// <summary>
        /// Runs on the worker thread until status leaves running. On exit it closes the socket,
        /// sets status to stopped and clears radniThread itself.
        /// </summary>
        protected void sendingLoop()
        {
            AutoResetEvent evento = new AutoResetEvent(false);
            MessageMemoryStream strim;
            // Binds locally to the same port that it broadcasts to.
            UdpClient sendingClient = new UdpClient(port, AddressFamily.InterNetwork);
            byte[] buffer = new byte[staticMTU];
            int bufferLength = buffer.Length,
                bytesRead = 0,
                bytesSent = 0;
            while (status == statusi.running)
            {
                // Count is checked without the lock; only the Dequeue is locked against
                // broadcastDatagram.
                if (outboxQueue.Count > 0)
                {
                    lock (outboxQueue)
                    {
                        strim = outboxQueue.Dequeue();
                    }
                    // The start position is saved so that a socket failure can rewind the stream
                    // and resend the whole message later.
                    long pocetak = strim.Position;
                    try
                    {
                        // The loop ends only after Read returns 0, and that final pass also calls
                        // Send with 0 bytes. A 3200-byte stream therefore goes out as 1500, 1500,
                        // 200 and one empty datagram, which ReceiverService.serverLoop skips.
                        do
                        {
                            bytesRead = strim.Read(buffer, 0, bufferLength);
                            bytesSent = sendingClient.Send(buffer, bytesRead, IPAddress.Broadcast.ToString(), port);
                            // On a short send, the stream position is moved forward by the
                            // difference and a fault is recorded, but status is not changed.
                            if (bytesSent < bytesRead)
                            {
                                strim.Seek(bytesRead - bytesSent, SeekOrigin.Current);
                                faults.Add(new Exception("Packet length mismatch!"));
                            }
                        }
                        while (bytesRead > 0);
                    }
                    catch (SocketException exSocket)
                    {
                        // The stream is rewound and requeued at the back, so other pending
                        // messages go out before it is retried.
                        strim.Position = pocetak;
                        lock (outboxQueue)
                        {
                            outboxQueue.Enqueue(strim);
                        }
                        faults.Add(new Exception("Problem prilikom slanja datagrama!", exSocket));
                        // Once maxFaults is exceeded, the while loop ends at its next status
                        // check.
                        if (faults.Count > maxFaults)
                        {
                            status = statusi.fault;
                        }
                    }
                    catch (ArgumentOutOfRangeException exSeek)
                    {
                        // A seek failure requeues the stream without rewinding it, so a retry
                        // resumes where reading stopped.
                        lock (outboxQueue)
                        {
                            outboxQueue.Enqueue(strim);
                        }
                        faults.Add(new ArgumentOutOfRangeException("Neuspeo stream seek!", exSeek));
                        if (faults.Count > maxFaults)
                        {
                            status = statusi.fault;
                        }
                    }
                }
                else
                {
                    try
                    {
                        // evento is never signalled, so this is a timed pause of sendWaitTimeout.
                        evento.WaitOne(sendWaitTimeout);
                    }
                    catch (AbandonedMutexException)
                    {
                    }
                }
            }
            sendingClient.Close();
            status = statusi.stopped;
            radniThread = null;
        }
    }
}
