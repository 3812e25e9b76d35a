/*
 * Listens on the shared UDP port and rebuilds messages framed by the UDPSignali start and end
 * markers. Each sender IP is tracked separately in radniStrimovi, so a message can span several
 * datagrams. startListening and stopListening use the same threadStateSignal gate pattern as
 * Broadcaster. The worker runs serverStart, which repeats serverLoop and converts exceptions into
 * faults. serverLoop passes each non-empty datagram to processBytes, a byte-by-byte state machine;
 * completed streams are queued in received and announced through dataGramReceived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MSWComms;
using MSWComms.Poruke;
using MSWComms.Exceptions;

namespace MSWComms
{
    public class ReceiverService
    {
        public enum statusi { undefined, stopped, running, stopping, fault }
        const int MAXFaults = 1;
        /// <summary>
        /// MAXDataLOOPS is declared here but not read anywhere in this class.
        /// </summary>
        const int MAXDataLOOPS = 10000;
        const int DataWaitTimeout = 1000;
        protected int port = preferences.Port;
        protected statusi status = statusi.undefined;
        protected Thread radniThread;
        protected ManualResetEvent threadStateSignal;
        protected Queue<MessageMemoryStream> received;
        public event EventHandler dataGramReceived;
        public event EventHandler faultOccured;
        protected List<Exception> faults;
        /// <summary>
        /// Senders whose message is partly received, keyed by address string. A stream enters this
        /// map when the first marker byte is seen and leaves it on completion or on any framing
        /// failure.
        /// </summary>
        protected Dictionary<string, MessageMemoryStream> radniStrimovi;

        public ReceiverService()
        {
            status = statusi.stopped;
            threadStateSignal = new ManualResetEvent(true);
            received = new Queue<MessageMemoryStream>();
            faults = new List<Exception>();
            radniStrimovi = new Dictionary<string, MessageMemoryStream>();
        }
        /// <summary>
        /// Acts only when status is stopped. The worker thread is started here, but serverStart is
        /// what sets status to running.
        /// </summary>
        public void startListening()
        {
            if (status == statusi.stopped)
            {
                threadStateSignal.WaitOne();
                threadStateSignal.Reset();
                if (radniThread != null)
                {
                    if (status == statusi.stopping)
                    {

                        radniThread.Join();
                        radniThread = null;
                    }
                    else if (status == statusi.fault)
                    {
                        throw new Exception("Nije moguće pokrenuti proces prijema poruka, zato što je došlo do greške u radu.");
                    }
                }
                if (radniThread == null)
                {
                    radniThread = new Thread(serverStart);
                    radniThread.Start();
                }
                threadStateSignal.Set();
            }
        }
        public void stopListening()
        {
            if (status == statusi.running)
            {
                threadStateSignal.WaitOne();
                threadStateSignal.Reset();
                serverStop();
                radniThread.Join();
                radniThread = null;
                threadStateSignal.Set();
            }
        }

        /// <summary>
        /// With MAXFaults at 1, the first counted exception makes exCTR equal MAXFaults, which sets
        /// fault and ends the loop, so the listener does not restart after an error. A clean return
        /// from serverLoop also ends it.
        /// </summary>
        private void serverStart()
        {
            int exCTR = 0;
            status = statusi.running;
            while (exCTR <= MAXFaults && status == statusi.running)
            {
                try
                {
                    serverLoop();
                    status = statusi.stopped;
                    radniThread = null;
                }
                catch (SocketException exSoc)
                {
                    faults.Add(new ReceptionException("Greška prilikom prijema podataka, vidi innerException.", exSoc));
                    exCTR++;
                    if (exCTR == MAXFaults)
                    {
                        status = statusi.fault;
                    }
                    OnFaultOccured();
                }
                catch (FatalException ex)
                {
                    // A FatalException marks the service as faulted and is rethrown out of the
                    // worker thread's entry method, so it is not handled here.
                    exCTR = MAXFaults;
                    status = statusi.fault;
                    faults.Add(ex);
                    throw (ex);
                }
                catch (ReceptionException exRe)
                {
                    faults.Add(exRe);
                    exCTR++;
                    if (exCTR == MAXFaults)
                    {
                        status = statusi.fault;
                    }
                    OnFaultOccured();
                }
                catch (Exception unhex)
                {
                    faults.Add(new UnspecifiedException("Greška prilikom obrade podataka, vidi innerException.", unhex));
                    exCTR++;
                    if (exCTR == MAXFaults)
                    {
                        status = statusi.fault;
                    }
                    OnFaultOccured();
                }
            }
        }

        /// <summary>
        /// The UdpClient is disposed whenever the loop ends, whether normally or by an exception.
        /// </summary>
        private void serverLoop()
        {
            using (UdpClient receivingClient = new UdpClient(port, AddressFamily.InterNetwork))
            {
                Byte[] data;
                AutoResetEvent evento = new AutoResetEvent(false);
                while (status == statusi.running)
                {
                    IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                    // Poll(0) checks for data without blocking, so status changes are noticed even
                    // when no traffic arrives.
                    if (receivingClient.Client.Poll(0, SelectMode.SelectRead))
                    {
                        data = receivingClient.Receive(ref remoteEP);
                        if (data.Length != 0)
                        {
                            processBytes(remoteEP, data);
                        }
                    }
                    else
                    {
                        try
                        {
                            // evento is never signalled, so this pauses for DataWaitTimeout before
                            // the next poll.
                            evento.WaitOne(DataWaitTimeout);
                        }
                        catch (AbandonedMutexException)
                        {
                        }
                    }
                }
            }
        }

        private void serverStop()
        {
            status = statusi.stopping;
        }

        /// <summary>
        /// States: 0 means waiting for the start marker's first byte, 1 means matching the rest of
        /// the start marker, 2 means payload, 3 means matching the end marker, and 4 means checking
        /// the final end-marker byte. Bytes before a start marker are skipped. After a message
        /// completes or framing fails, the rest of the datagram is discarded.
        /// </summary>
        protected void processBytes(IPEndPoint remoteEP, byte[] data)
        {
            int i = 0;
            bool alreadyPresent = false;
            bool goToNextData = false;
            byte b;
            int dataLength = data.Length;
            MessageMemoryStream radniStrim = getOrCreateStream(remoteEP.Address.ToString(), out alreadyPresent);
            string key = remoteEP.Address.ToString();
            // A new, unregistered stream always begins at State 0, so reaching this line would
            // mean the registry and the streams no longer agree.
            if (!alreadyPresent && (radniStrim.State > 0))
            { throw new FatalException("Radni strim nije registrovan."); }
            while ((i < dataLength) && (!goToNextData))
            {
                b = data[i++];
                switch (radniStrim.State)
                {
                    case 0:
                        if (alreadyPresent)
                        {
                            unregStream(radniStrim);
                            throw new ReceptionException("Strim sa statusom nula je ipak registrovan.");
                        }
                        else
                        {
                            if (b == UDPSignali.bDATASTART[0])
                            {
                                radniStrim.SignalBuffer = new byte[UDPSignali.SSigL];
                                radniStrim.SignalBuffer[0] = b;
                                radniStrim.sigCTR = 1;
                                radniStrim.State++;
                                // A stream is registered only once the first marker byte is seen,
                                // which is why a registered stream found in State 0 is treated as
                                // an error.
                                radniStrimovi.Add(key, radniStrim);
                            }
                        }
                        break;
                    case 1:
                        // Any mismatch inside the start marker drops the stream and the rest of
                        // this datagram.
                        if (b != UDPSignali.bDATASTART[radniStrim.sigCTR] || radniStrim.sigCTR > UDPSignali.SSigL)
                        {
                            unregStream(radniStrim);
                            goToNextData = true;
                        }
                        else
                        {
                            // Reaching index SSigL - 1 means all 11 start-marker bytes have been
                            // matched, so payload follows.
                            if (radniStrim.sigCTR == UDPSignali.SSigL - 1)
                            {
                                radniStrim.SignalBuffer[radniStrim.sigCTR++] = b;
                                radniStrim.State++;
                            }
                            else
                            {
                                radniStrim.SignalBuffer[radniStrim.sigCTR++] = b;
                            }
                        }
                        break;
                    case 2:
                        // Any byte equal to the end marker's first byte starts a tentative match
                        // instead of being written as payload.
                        if (b == UDPSignali.bDATAEND[0])
                        {
                            radniStrim.SignalBuffer = new byte[UDPSignali.ESigL];
                            radniStrim.SignalBuffer[0] = b;
                            radniStrim.State++;
                            radniStrim.sigCTR = 1;
                        }
                        else
                        {
                            radniStrim.dataCTR++;
                            radniStrim.WriteByte(b);
                        }
                        break;
                    case 3:
                        if (b == UDPSignali.bDATAEND[radniStrim.sigCTR])
                        {
                            radniStrim.SignalBuffer[radniStrim.sigCTR++] = b;
                            // Storing index 7 brings sigCTR to 8 and moves to State 4, which
                            // checks the ninth byte separately.
                            if (radniStrim.sigCTR == UDPSignali.ESigL - 1)
                            {
                                radniStrim.State++;
                            }
                            else if (radniStrim.sigCTR > UDPSignali.ESigL)
                            {
                                unregStream(radniStrim);
                                goToNextData = true;
                            }
                        }
                        else
                        {
                            // On a partial end-marker match, the bytes matched so far are written
                            // back as payload and the current byte is re-read in State 2. For
                            // example, payload "DAX" gives 'D', then 'A', then a mismatch on 'X',
                            // which writes "DA" and then processes 'X' as data.
                            for (int j = 0; j < radniStrim.sigCTR; j++)
                            {
                                radniStrim.WriteByte(radniStrim.SignalBuffer[j]);
                            }
                            radniStrim.State--;
                            i--;
                        }
                        break;
                    case 4:
                        // Compares against SignalBuffer[7], the previous '<', which works because
                        // the end marker ends with two equal bytes.
                        if (b == radniStrim.SignalBuffer[radniStrim.sigCTR - 1])
                        {
                            // Whether or not the last byte matched, the stream is unregistered and
                            // the rest of the datagram is dropped.
                            registerNewMessage(radniStrim);
                        }
                        unregStream(radniStrim);
                        goToNextData = true;
                        break;
                    default:
                        unregStream(radniStrim);
                        throw new ReceptionException("Proces je ušao u nepredviđeno stanje.");
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously on the listener thread, so a slow handler delays reception.
        /// </summary>
        private void registerNewMessage(MessageMemoryStream radniStrim)
        {
            received.Enqueue(radniStrim);
            OnDataGramReceived();
        }

        /// <summary>
        /// Returns the registered stream for this sender, or else a new unregistered one that
        /// processBytes registers only when a start marker begins.
        /// </summary>
        private MessageMemoryStream getOrCreateStream(string key, out bool alreadyRegistered)
        {
            MessageMemoryStream strim = null;
            alreadyRegistered = false;
            if (radniStrimovi.ContainsKey(key))
            {
                alreadyRegistered = true;
                strim = radniStrimovi[key];
            }
            else
            {
                strim = new MessageMemoryStream(key);
            }
            return strim;
        }

        private void unregStream(MessageMemoryStream strim)
        {
            if(radniStrimovi.ContainsKey(strim.IPAdresa))
            {
                radniStrimovi.Remove(strim.IPAdresa);
            }
        }

        protected void OnDataGramReceived()
        {
            EventHandler eh = dataGramReceived;
            if (eh != null)
            {
                eh(this, new EventArgs());
            }
        }

        protected void OnFaultOccured()
        {
            EventHandler eh = faultOccured;
            if (eh != null)
            {
                eh(this, new EventArgs());
            }
        }

        /// <summary>
        /// Completes an asynchronous EventHandler invocation whose delegate was passed as
        /// AsyncState.
        /// </summary>
        protected void ehcallback(IAsyncResult iar)
        {
            EventHandler ev = (EventHandler)iar.AsyncState;
            ev.EndInvoke(iar);
        }
    }
}
