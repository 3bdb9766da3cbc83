using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norvinia.Diagnostics;
using Norvinia.Media;
using Norvinia.Protocol.Transaction;

namespace Norvinia.Protocol
{
    /////////////////////////////////////////////////////////////////////
    /// NetworkConnection
    /// One connection to a device for the CommunicationManager: the media
    /// (from the connection string), the protocol spoken over it and the
    /// queue that runs its transactions one by one.
    /////////////////////////////////////////////////////////////////////
    public class NetworkConnection
    {
        public delegate void HandleNetworkConnectionEventDlg(bool connected, NetworkConnection net);
        public delegate void HandleReceivedNetTransactionItem(NetworkConnection net, TextTransactionItem tti, TransactionItem ti);

        public bool AppIsInbound = false;
        public string AppConnectionId = "";

        public IMediaInterface Media { get; private set; }
        public IProtocol Protocol { get; private set; }

        private HandleNetworkConnectionEventDlg _connEvHandler;
        private HandleReceivedNetTransactionItem _trnHandler;
        private TransactionItemProcessingQueue _jobQueue;
        private DateTime _dtLastActivity = DateTime.Now;
        private int _connTmoMs = -1;
        private bool _stopped = false;
        private object _lo = new object();

        // responses collected per text transaction until all its items are in
        private Dictionary<TextTransactionItem, TextTransactionItem> _pending = new Dictionary<TextTransactionItem, TextTransactionItem>();

        /////////////////////////////////////////////////////////////////////
        /// outbound (client) connection: media and protocol from their strings
        public NetworkConnection(string network, string protocol, HandleNetworkConnectionEventDlg connEvHandler)
            : this(MediaFactory.GetMedia(network), ProtocolFactory.GetProtocol(protocol), connEvHandler, true)
        {
        }

        /////////////////////////////////////////////////////////////////////
        /// inbound connection: the media was accepted by a server; it is read
        /// once the owner has set its callback (SetCallBackHandler), so that
        /// no command of the client is lost before
        public NetworkConnection(IMediaInterface media, string protocol, HandleNetworkConnectionEventDlg connEvHandler)
            : this(media, ProtocolFactory.GetProtocol(protocol), connEvHandler, false)
        {
        }

        /////////////////////////////////////////////////////////////////////
        /// media and protocol made by the caller (Norvinia.Data.Nms1.Device)
        public NetworkConnection(IMediaInterface media, IProtocol protocol)
            : this(media, protocol, null, true)
        {
        }

        private NetworkConnection(IMediaInterface media, IProtocol protocol, HandleNetworkConnectionEventDlg connEvHandler, bool readMedia)
        {
            Media = media;
            Protocol = protocol;
            _connEvHandler = connEvHandler;

            Protocol.SetTraceName(Protocol.Name);
            Protocol.SetMediaTraceName(Media.GetUniqueConnectionId());
            Protocol.SetDefaultSendFunction(new TransactionItem.sendData(SendData));
            Protocol.SetCallBackHandler(new IProtocol.ProtocolCallback(ProtocolCallbackHandler));
            if (readMedia) Media.SetEventHandler(new IMediaInterface.eventHandler(MediaEventHandler));

            _jobQueue = new TransactionItemProcessingQueue(
                new TransactionItemProcessingQueue.appJobHandlerDelegate(ExecuteJob),
                new TransactionItemProcessingQueue.appJobExceptionHandlerDelegate(JobExceptionHandler),
                "NetConn " + Media.GetUniqueConnectionId());
        }

        public IMediaInterface GetMedia() { return Media; }

        public string GetUniqueConnectionId() { return Media.GetUniqueConnectionId(); }

        public int GetTimeSinceLastActivityMs()
        {
            return (int)DateTime.Now.Subtract(_dtLastActivity).TotalMilliseconds;
        }

        public int GetJobQueueItemCount() { return _jobQueue.GetItemCount(); }

        public void SetCallBackHandler(HandleReceivedNetTransactionItem handler)
        {
            _trnHandler = handler;
            if (!Media.IsEventHandlerHooked) Media.SetEventHandler(new IMediaInterface.eventHandler(MediaEventHandler));
        }

        /// <summary>
        /// Time allowed for opening the media (-1 or 0: the media's own).
        /// </summary>
        public void ConfigureConnectionTmoMs(int timeoutMs) { _connTmoMs = timeoutMs; }

        /////////////////////////////////////////////////////////////////////
        /// opens the media if it is not open yet
        public bool Connect()
        {
            lock (_lo)
            {
                if (!Media.IsOpen())
                {
                    Trace.Debug("NetConn.Connect " + GetUniqueConnectionId());
                    if (_connTmoMs > 0)
                    {
                        Task t = Task.Run(() => Media.Open());
                        if (!t.Wait(_connTmoMs)) throw new TimeoutException("Connecting " + GetUniqueConnectionId() + " timed out after " + _connTmoMs + " ms");
                    }
                    else
                    {
                        Media.Open();
                    }
                }
                _dtLastActivity = DateTime.Now;
                return Media.IsOpen();
            }
        }

        public void Disconnect()
        {
            if (Media.IsOpen()) Media.Close();
        }

        /////////////////////////////////////////////////////////////////////
        /// stops the job queue, closes the media and tells the owner once
        public void StopWorking()
        {
            lock (_lo)
            {
                if (_stopped) return;
                _stopped = true;
            }
            _jobQueue.Stop();
            Disconnect();
            if (_connEvHandler != null) _connEvHandler(false, this);
        }

        /////////////////////////////////////////////////////////////////////
        /// text transaction -> protocol transaction items
        public List<TransactionItem> TranslateTextTransaction(TextTransactionItem tti)
        {
            List<TransactionItem> tis = TransactionFactory.CreateMultipleTrnItems(Protocol.Name, tti);
            tti.IncTotalToReceiveCount(tis.Count);
            return tis;
        }

        public int PostJob(TransactionItem ti)
        {
            if (ti.GetSendFunction() == null) ti.SetSendFunction(new TransactionItem.sendData(SendData));
            return _jobQueue.PostTransactionItem(ti);
        }

        /// <summary>Posts the item and waits until the queue has run it.</summary>
        public void ExecJobSynch(TransactionItem ti)
        {
            PostJob(ti);
            ti.WaitDone();
        }

        /// <summary>Waits until every posted item has run; then stops when andStop.</summary>
        public void WaitAllDone(bool andStop)
        {
            _jobQueue.WaitForAllDone();
            if (andStop) StopWorking();
        }

        /////////////////////////////////////////////////////////////////////
        private void SendData(object o, List<byte> data)
        {
            Connect();
            Media.WriteList(data);
            _dtLastActivity = DateTime.Now;
        }

        private TransactionItem ExecuteJob(int iJobId, TransactionItem ti)
        {
            _dtLastActivity = DateTime.Now;
            if (ti.NetwrkConnInternal)
            {
                // a delay item ("delayms"): handled here, not by the protocol
                if (ti.OptDelayMs > 0) Thread.Sleep(ti.OptDelayMs);
                ti.DoneOK = true;
                DeliverResult(ti);
                return null;
            }
            TransactionItem res = Protocol.ExecuteTransactionItem(iJobId, ti);
            if (ti.IsProtocolInternal)
            {
                // the protocol calls back only for items that are not its own steps (e.g. an NMS array
                // "delete all"); their text transaction counts them too
                if (res != null) ti.OptErrorText = res.OptErrorText;
                DeliverResult(ti);
            }
            return res;
        }

        private void JobExceptionHandler(int iJobId, TransactionItem ti, Norvinia.Queue.ThreadSafeMsgQueueExceptionEventArgs args)
        {
            Trace.Error("NetConn.JobExc " + GetUniqueConnectionId() + " #" + iJobId + " " + args.Exception.Message);
            ti.DoneOK = false;
            ti.OptErrorText = args.Exception.Message;
            DeliverResult(ti);
        }

        private int ProtocolCallbackHandler(IProtocol.cbType cbReason, object o, TransactionItem ti)
        {
            _dtLastActivity = DateTime.Now;
            if (cbReason == IProtocol.cbType.RECEIVE_TRN_ITEM && ti != null)
            {
                if (Protocol.IsTextProtocol())
                {
                    // a command of an inbound text client: upstream traffic, not the answer to a job of ours
                    // (an item without an original text transaction is how the CommunicationManager tells them apart)
                    if (_trnHandler != null) _trnHandler(this, ti.GetOriginalTextTransaction(), new TransactionItem());
                }
                else
                {
                    DeliverResult(ti);
                }
            }
            return 0;
        }

        private void MediaEventHandler(object o, IMediaInterface.eventCode evCode)
        {
            switch (evCode)
            {
                case IMediaInterface.eventCode.RX_BYTES:
                    List<byte> data = new List<byte>();
                    Media.ReadList(data);
                    _dtLastActivity = DateTime.Now;
                    Protocol.ReceiveIncomingData(data);
                    break;
                case IMediaInterface.eventCode.CONNECTED:
                    if (_connEvHandler != null) _connEvHandler(true, this);
                    break;
                case IMediaInterface.eventCode.DISCONNECTED:
                    // the peer went away: the owner forgets this connection, a new request opens a new one
                    if (!_stopped) ThreadPool.QueueUserWorkItem(_ => StopWorking());
                    break;
            }
        }

        /////////////////////////////////////////////////////////////////////
        /// protocol result -> text transaction for the owner; the items of one
        /// text transaction are collected into one answer
        private void DeliverResult(TransactionItem ti)
        {
            TextTransactionItem req = ti.GetOriginalTextTransaction();
            TextTransactionItem res;

            lock (_pending)
            {
                if (req == null || !_pending.TryGetValue(req, out res))
                {
                    res = TransactionFactory.ReturnTexTransactionItem(Protocol.Name, ti) ?? new TextTransactionItem();
                    if (req != null)
                    {
                        TextTransactionItem.CopySomeContent(req, res);
                        res.SetTextTransactionItemType(req.GetTextTransactionItemType());
                        res.transpframe = "";
                    }
                    res.Data.Clear();
                }
                foreach (BinaryDataAtom bda in ti.TrnData.List)
                {
                    TextDataAtom tda = new TextDataAtom();
                    tda.Encoding = bda.DataEncodingInfo;
                    tda.CopyFromBda(bda);
                    res.Data.Add(tda);
                }
                if (!ti.DoneOK)
                {
                    res.Content.errorsoccured++;
                    res.Content.status = "error";
                    res.Content.errorStatus = ti.OptErrorText;
                }
                if (req != null)
                {
                    req.SubTrnItemsReceived++;
                    if (req.SubTrnItemsReceived < req.SubTrnItemsTotal)
                    {
                        _pending[req] = res;
                        return;
                    }
                    _pending.Remove(req);
                }
            }

            if (_trnHandler != null) _trnHandler(this, res, ti);
        }
    }
}
