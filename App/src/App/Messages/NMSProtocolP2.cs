/*
 * Runs a request/response message link on top of LinkSettings. Incoming bytes are split into
 * frames. Reply frames go to the transaction registry. GETVAL, SETVAL and MULTI frames from the
 * peer are acknowledged and raised as received items. Outgoing packets pass through
 * ProcessTransaction, which queues them in _InternalTrnList and drains that queue while holding
 * one lock, so anything appended before the loop ends is sent in the same call, such as
 * sub-requests queued by a response handler. Replies are checked against the request's addresses,
 * turned into route overrides by BuildTransactionResult and closed by CompleteTransaction. Four
 * diagnostic counters share one lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Messaging;
using App.Resources;
using App.Contracts;
using App.Messages.Requests;

namespace App.Messages {
    public class NmsProtocol : LinkSettings {

        public const string NMSProtocolName = "norvinia_nmsg1p2";
        public const string NMSProtocolDeprName = "nmsg1p2";

        public const string csParameterErrMod = "errmode";
        public const string csParameterTrnTimeout = "trntmo";
        public const string csParameterBufReset = "bufreset";

        /// <summary>
        /// Data id that, when carried by a VALUE frame during a get-all transaction, ends that
        /// transaction in HandleGetAllResponse.
        /// </summary>
        public static ushort cEnd_id = 0x0FFF;
        /// <summary>
        /// Data id whose VALUE frame carries the expected item count of a get-all transaction.
        /// </summary>
        public static ushort cCount_id = 0x0001;
        /// <summary>
        /// Static and shared by all instances; the first constructor call builds it, and
        /// HandleGetAllResponse uses it to skip a leading echo frame.
        /// </summary>
        public static CommandArguments.Address cGetAll_id = null;

        public delegate void ResponseHandler(object sender, Reply reply);

        /// <summary>
        /// Timeout used when the settings dictionary has no value for it.
        /// </summary>
        const int cDefaultTransactionTimeoutMs = 4000;


        /// <summary>
        /// Guards _InternalTrnList and the id allocation plus registry creation in
        /// ProcessTransaction; it is always taken inside _processTransactionLock, never the other
        /// way round.
        /// </summary>
        private object _addNewTransactionLock = new object();
        /// <summary>
        /// Held for a whole ProcessTransaction call, so only one thread at a time drains the queue
        /// and sends.
        /// </summary>
        private object _processTransactionLock = new object();

        private int _cfgTrnTimeoutMs = cDefaultTransactionTimeoutMs;
        private int _cfgErrorFrameHandleMode;
        /// <summary>
        /// Stays -1 when the setting is absent.
        /// </summary>
        private int _cfgBufResetOpts = -1;
        /// <summary>
        /// Holds the open transactions keyed by request id; Deliver hands each reply frame to the
        /// matching one.
        /// </summary>
        private TransactionRegistry _trnContexts = new TransactionRegistry();
        /// <summary>
        /// Supplies the ushort request id stamped on every outgoing NmsRequest.
        /// </summary>
        private RequestIdAllocator _nmsReqId = new RequestIdAllocator(false);

        /// <summary>
        /// Recieve
        /// </summary>
        protected Mutex _recvMutex = new Mutex();

        /// <summary>
        /// Send
        /// </summary>
        protected Mutex _sendmutex = new Mutex();

        protected Mutex _UpstreamFrameProcessMutex = new Mutex();

        /// <summary>
        /// Complete frames cut from _receivedDataBuffer and waiting to be handled; it is read and
        /// written only while _recvMutex is held.
        /// </summary>
        protected List<Reply> _receivedFrameBuffer = new List<Reply>();

        /// <summary>
        /// Send queue drained by ProcessTransaction. Response handlers append sub-requests to it
        /// directly.
        /// </summary>
        public List<Packet> _InternalTrnList = new List<Packet>();

        /// <summary>
        /// Scratch list that processUpstreamReq fills with one frame, passes to
        /// BuildTransactionResult and clears again.
        /// </summary>
        private List<Reply> _upstreamContent = new List<Reply>();

        public event ResponseHandler ResponseReceived;

        /// <summary>
        /// Diagnostic counters; every read, increment and reset happens under _diagCountLock.
        /// </summary>
        private int _diagCountReq = 0; 
        private int _diagCountValue = 0;
        private int _diagCountError = 0;
        private int _diagCountTimeout = 0;

        private object _diagCountLock = new object();
        
        /// <summary>
        /// Reads the error-frame mode (default 0), the transaction timeout (default 4000 ms) and
        /// the buffer-reset options (default -1) from the settings, then builds the shared get-all
        /// id if no earlier instance has done so.
        /// </summary>
        public NmsProtocol(Dictionary<string, string> protocolSettings) {

            _cfgErrorFrameHandleMode = ConfigStore.GetInt(protocolSettings, StringTable.GetString2399(), 0);
            _cfgTrnTimeoutMs = ConfigStore.GetInt(protocolSettings, StringTable.GetString2400(), cDefaultTransactionTimeoutMs);
            _cfgBufResetOpts = ConfigStore.GetInt(protocolSettings, StringTable.GetString2351(), -1);
            if (cGetAll_id == null) {
                cGetAll_id = new CommandArguments.Address(Codes.MakeId(Codes.CommandGroup.GETALL, Codes.IdKind.DataId));
                
            }
        }


        public override string ProtocolName() {
            return StringTable.StringAt502();
            
        }

        public int GetTransactionTimeoutMs() {
            return _cfgTrnTimeoutMs;
        }
        public void SetTransactionTimeoutMs(int value) {
            _cfgTrnTimeoutMs = value;
        }

        public int GetBufferResetOptions() {
            return _cfgBufResetOpts;
        }

        public int GetErrorFrameHandleMode() {
            return _cfgErrorFrameHandleMode;
        }

        public void SetErrorFrameHandleMode(int value) {
            _cfgErrorFrameHandleMode = value;
        }

        /// <summary>
        /// This link always expects a response to every request.
        /// </summary>
        public override bool IsResponseOptional() {
            return false;
        }

        /// <summary>
        /// The new value is read inside the same lock as the increment, so two concurrent callers
        /// never get the same number back; the other Increment methods work the same way.
        /// </summary>
        public int IncrementRequestCount() {
            int tmp = 0;
            lock (_diagCountLock) {
                Interlocked.Increment(ref _diagCountReq);
                tmp = _diagCountReq;
            }
            return tmp;
        }

        public int IncrementValueCount() {
            int tmp = 0;
            lock (_diagCountLock) {
                Interlocked.Increment(ref _diagCountValue);
                tmp = _diagCountValue;
            }
            return tmp;
        }
        public int GetValueCount() {
            int tmp = 0;
            lock (_diagCountLock) {
                tmp = _diagCountValue;
            }
            return tmp;
        }

        public int IncrementErrorCount() {
            int tmp = 0;
            lock (_diagCountLock) {
                Interlocked.Increment(ref _diagCountError);
                tmp = _diagCountError;
            }
            return tmp;
        }
        public int GetErrorCount() {
            int tmp = 0;
            lock (_diagCountLock) {
                tmp = _diagCountError;
            }
            return tmp;
        }

        public int IncrementTimeoutCount() {
            int tmp = 0;
            lock (_diagCountLock) {
                Interlocked.Increment(ref _diagCountTimeout);
                tmp = _diagCountTimeout;
            }
            return tmp;
        }

        public void ResetDiagCounters() {
            lock (_diagCountLock) {
                _diagCountReq = 0;
                _diagCountValue = 0;
                _diagCountError = 0;
                _diagCountTimeout = 0;
            }
        }

        /// <summary>
        /// LockReceive and UnlockReceive must be called in pairs on the same thread, because a
        /// Mutex can only be released by the thread that owns it.
        /// </summary>
        public void LockReceive() {
            _recvMutex.WaitOne();
        }

        public void UnlockReceive() {
            _recvMutex.ReleaseMutex();
        }

        public int GetErrorFrameHandling() {
            return _cfgErrorFrameHandleMode;
        }

        public int GetTransactionTimeout() {
            return _cfgTrnTimeoutMs;
        }


        #region PROCESS_FRAMES
        /// <summary>
        /// Moves complete frames out of the raw receive buffer while holding the receive mutex. It
        /// then releases the mutex before handling them, so more data can be appended while frames
        /// are processed.
        /// </summary>
        public override void ProcessReceivedBuffer() {
            _recvMutex.WaitOne();
            FrameUtils.ExtractFrames(_receivedDataBuffer, _receivedFrameBuffer, _traceName);
            bool process = (_receivedFrameBuffer.Count > 0);
            _recvMutex.ReleaseMutex();
            if (process) {
                processFramesB();
            }
        }

        /// <summary>
        /// Copies and clears the pending frames under the mutex, then handles each one after the
        /// mutex is released. If another call has already emptied the buffer, it sleeps 1 ms and
        /// returns.
        /// </summary>
        private void processFramesB() {
            _recvMutex.WaitOne();
            if (_receivedFrameBuffer.Count <= 0) {
                _recvMutex.ReleaseMutex();
                Thread.Sleep(1);
                return;
            }
            List<Reply> processFrameBuffer = new List<Reply>(_receivedFrameBuffer);
            _receivedFrameBuffer.Clear();
            _recvMutex.ReleaseMutex();

            foreach (Reply uf in processFrameBuffer) {
                processUpstreamFrameA(uf);
            }
        }

        /// <summary>
        /// Passes the frame to ResponseReceived with this link as sender; nothing happens when no
        /// handler is attached.
        /// </summary>
        public void RaiseResponseReceived(Transaction newReqContext, Reply rf) {
            if (ResponseReceived != null) {
                Messaging.Logger.Notice(StringTable.GetString2401());
                ResponseReceived(this, rf);
            }
        }

        /// <summary>
        /// One TransactionMeta is created on first use and reused by every SendTransaction call.
        /// </summary>
        private TransactionMeta _noJobMeta = null;
        public override Packet SendTransaction(int addr, Packet req) {
            if (_noJobMeta == null) {
                _noJobMeta = new TransactionMeta();
            }
            return ProcessTransaction(addr, req, _noJobMeta);
        }

        /// <summary>
        /// Metadata must be a TransactionMeta or null, otherwise the cast throws
        /// InvalidCastException. The returned packet is the result of the last REQUEST sent in this
        /// call. For example, if a response handler queues two sub-requests while the first request
        /// waits, the return value comes from the second sub-request.
        /// </summary>
        public override Packet ProcessTransaction(int addr, Packet req, object Metadata) {
            Packet newTrn = null;
            Packet responseTrn = null;

            TransactionMeta callTrn = (TransactionMeta)Metadata;

            lock (_processTransactionLock) {
            lock (_addNewTransactionLock) {
                _InternalTrnList.Add(req);
            }

            // The count is checked again on each pass, so packets queued by handlers during Send
            // are sent before this call returns.
            while (_InternalTrnList.Count > 0) {
                lock (_addNewTransactionLock) {
                    if (_InternalTrnList.Count > 0) {
                        newTrn = _InternalTrnList[0];
                        _InternalTrnList.RemoveAt(0);
                    } else {
                        newTrn = null;
                        responseTrn = null;
                    }
                }

                if (newTrn != null) {
                    // Requests get a fresh id and a registry context inside the queue lock; the
                    // blocking Send runs after that lock is released so handlers can still append
                    // to the queue.
                    if (newTrn.GetKind() == Packet.TransactionKind.REQUEST) {
                        Transaction newReqContext = null;
                        lock (_addNewTransactionLock) {
                            ((NmsRequest)newTrn).SetRequestId(_nmsReqId.Next());
                            ushort actId = ((NmsRequest)newTrn).GetRequestId();

                            int sthErrCode = 0;
                            newReqContext = _trnContexts.Create(this, (NmsRequest)newTrn, actId, out sthErrCode);
                            Messaging.Logger.Trace(StringTable.GetString2402() + GetProtocolName() + StringTable.GetString2403() + addr.ToString() + StringTable.GetString2404() + actId.ToString() + StringTable.GetString2405() + actId.ToString(StringTable.StringAt464()) + StringTable.GetString2406() + sthErrCode.ToString());
                        }
                        responseTrn = newReqContext.Send(true, callTrn);
                    } else {
                        Messaging.Logger.Trace(StringTable.GetString2402() + GetProtocolName() + StringTable.GetString2407());
                        List<byte> newRespBinData = new List<byte>();
                        NmsResponse tmpC = (NmsResponse)newTrn;
                        tmpC.SetRequestId((ushort)(tmpC.GetRequestId() + 1));
                        tmpC.GetFrame().Serialize(newRespBinData);
                        tmpC.Send(this, newRespBinData);
                        newTrn.DoneOK = true;
                    }
                }
            }
            }

            return responseTrn;
        }

        /// <summary>
        /// incoming data frame
        /// </summary>
        /// <param name="rf"></param>
        public void LogFrameResult(Reply rf) {
            if (rf.GetMessage().Command() == Message.CommandType.VALUE) {
                Messaging.Logger.Trace(StringTable.GetString2408() + GetValueCount().ToString() + StringTable.GetString2409());
            } else if (rf.GetMessage().Command() == Message.CommandType.ERROR) {
                Messaging.Logger.Trace(StringTable.GetString2410() + GetErrorCount().ToString() + StringTable.GetString2409());
            }
        }

        /// <summary>
        /// The override's source always becomes the frame's source. Its destination is replaced
        /// only when the frame's destination text differs from toAddrDef.
        /// </summary>
        protected void SetOverrideRoute(Reply fr, ref string fromAddrDef, ref string toAddrDef, ref RouteOverride o) {
            o.OvrdFrom = fr.GetSource().ToText();
            if (toAddrDef != fr.GetDestination().ToText()) {
                o.OvrdTo = fr.GetDestination().ToText();
            }
        }

        /// <summary>
        /// Returns how many frames in the list carry the given command; an empty list gives 0.
        /// </summary>
        protected int CountFramesOfType(List<Reply> l, Message.CommandType protoOpt) {
            int rxCnt = 0;
            if (l.Count > 0) {
                foreach (Reply fr in l) {
                    if (fr.GetMessage().Command() == protoOpt) {
                        rxCnt++;
                    }
                }
            }
            return rxCnt;
        }

        /// <summary>
        /// Reverses the request's route into output and keeps its address; an empty address falls
        /// back to the new source. For example, From=A, To=B, Addr empty gives From=B, To=A,
        /// Addr=B. A null request leaves output untouched.
        /// </summary>
        protected void CopyOverride(ref RouteOverride request, ref RouteOverride output) {
            if (request != null) {
                output.OvrdFrom = request.OvrdTo;
                output.OvrdTo = request.OvrdFrom;
                output.OvrdAddr = request.OvrdAddr;
                if (string.IsNullOrEmpty(output.OvrdAddr)) {
                    output.OvrdAddr = output.OvrdFrom;
                }
            }
        }

        /// <summary>
        /// Turns reply frames into RouteOverride entries appended to vreq's override list. Without
        /// an error, with no VALUE frames and no existing overrides, it adds one placeholder
        /// override that carries errText. Otherwise, if frames exist and vreq has no overrides yet,
        /// it adds one override per usable frame. A vreq that already holds overrides is left
        /// unchanged.
        /// </summary>
        public void BuildTransactionResult(Transaction newReqContext, bool fromResponse, List<Reply> l, Packet vreq, bool hasError, string errText) {
            List<byte> ol = null;
            RouteOverride tmpOverride = null;
            int reqId = -1;

            // The packet's own address text is the default route; an attached NamedQuery replaces
            // it with the query content's from and to.
            Address addrFrom = new Address(vreq.AddrFromAsString);
            Address addrTo = new Address(vreq.AddrToAsString);

            string bdaAddrFrom = addrFrom.ToText(), bdaAddrTo = addrTo.ToText();
            NamedQuery bda = vreq.GetQuery();

                if (bda != null) {
                    addrFrom = (Address)bda.Content.GetFrom();
                    Address bdaAddrToObj = (Address)bda.Content.GetTo();

                    bdaAddrFrom = addrFrom.ToText();
                    bdaAddrTo = bdaAddrToObj.ToText();
                }

            int valueCnt = CountFramesOfType(l, Message.CommandType.VALUE);



            if (!hasError && (valueCnt == 0) && vreq.GetOverrides().GetCount() == 0) {
                Messaging.Logger.Notice(StringTable.GetString2411() + GetProtocolName() + StringTable.GetString2412() + errText);
                ol = new List<byte>();
                // The placeholder reuses the request's first override and its request id when
                // there is one. Otherwise it is keyed by the request's data id with empty data,
                // and its request id stays -1.
                if (((Packet)newReqContext._req).GetOverrides().GetCount() > 0) {
                    reqId = ((Packet)newReqContext._req).GetOverrides().Get(0).GetRequestId();
                    tmpOverride = new RouteOverride(((Packet)newReqContext._req).GetOverrides().Get(0));
                } else {
                    tmpOverride = new RouteOverride(newReqContext._req.GetDataId().ToIdString(), ol, null);
                }
                tmpOverride.OptErrorMsg = errText;
                tmpOverride.SetRequestId(reqId);

                // When the request holds a refBda, the placeholder takes its reversed route;
                // otherwise it takes the query or packet addresses, with the address set to the
                // source.
                if (newReqContext._req.refBda != null) {
                    this.CopyOverride(ref newReqContext._req.refBda, ref tmpOverride);
                } else {
                    tmpOverride.OvrdFrom = bdaAddrFrom;
                    tmpOverride.OvrdTo = bdaAddrTo;
                    tmpOverride.OvrdAddr = tmpOverride.OvrdFrom;
                }
                
                
                vreq.GetOverrides().Add(tmpOverride);
                
                return;
            }

            if (l.Count > 0 && vreq.GetOverrides().GetCount() == 0) {
                int transactionStepErrCode = -1;
                foreach (Reply fr in l) {    
                    transactionStepErrCode = -1;
                    reqId = fr.GetRequestId();
                    ol = new List<byte>();
                    // Frames with a request id of 0 or more are serialized whole with a length
                    // prefix. Frames marked -1, such as the count frame from
                    // HandleGetValueResponse, contribute only their raw payload.
                    if (reqId >= 0) {
                        fr.GetMessage().SerializeWithLength(ol, out transactionStepErrCode);
                        Messaging.Logger.Trace(StringTable.GetString2411() + GetProtocolName() + StringTable.GetString2413() + reqId.ToString() + StringTable.GetString2414() + transactionStepErrCode.ToString() + StringTable.StringAt715() + ol.Count.ToString() + StringTable.CachedString830() + _traceName);
                    } else {
                        fr.GetMessage().AppendPayload(ol);
                    }

                    string dataIdStr = StringTable.GetString5(); string additionalErrText = StringTable.GetString5();
                    bool continueFlag = true;

                    // Sets the data id text for each command. ERROR uses the request's data id and
                    // builds an extra error text from the frame's code and name. Ack and any other
                    // command produce no override.
                    switch (fr.GetMessage().Command()) {
                        case Message.CommandType.ERROR:
                            ErrorMessage er = (ErrorMessage)fr.GetMessage();
                            ushort dataId = (ushort)(int)er.CommandName();
                            dataIdStr = newReqContext._req.GetDataId().ToIdString();
                            additionalErrText = StringTable.GetString2415() + dataId.ToString() + StringTable.GetString35() + er.ErrorCodeName();
                        break;
                        case Message.CommandType.SETVAL:
                            dataIdStr = ((SetValueMessage)fr.GetMessage()).Command().ToIdString();
                        break;
                        case Message.CommandType.GETVAL:
                            dataIdStr = ((GetValueMessage)fr.GetMessage()).Command().ToIdString();
                        break;
                        case Message.CommandType.VALUE:
                            dataIdStr = ((ValueMessage)fr.GetMessage()).Command().ToIdString();
                        break;
                        case Message.CommandType.Ack:
                            continueFlag = false;
                        break;
                        default:
                            continueFlag = false;
                        break;
                    }

                    if (continueFlag) {
                        RouteOverride refOverride = null;
                        // A copy of the request's first override keeps its fields, takes the
                        // frame's data id and data, and fills its route from refBda only when its
                        // source is empty.
                        if (newReqContext != null && newReqContext._req != null) {
                            refOverride = ((Packet)newReqContext._req).GetOverrides().Get(0);
                        }

                        if (refOverride != null) {
                            tmpOverride = new RouteOverride(refOverride);
                            if ((newReqContext != null && newReqContext._req.refBda != null)
                                && string.IsNullOrEmpty(tmpOverride.OvrdFrom)) {
                                tmpOverride.OvrdFrom = newReqContext._req.refBda.OvrdTo;
                                tmpOverride.OvrdAddr = tmpOverride.OvrdFrom;
                                tmpOverride.OvrdTo = newReqContext._req.refBda.OvrdFrom;
                            }
                            tmpOverride.SetDataId(dataIdStr);
                            tmpOverride.SetData(ol);
                        } else {
                            tmpOverride = new RouteOverride(dataIdStr, ol, null);
                            if (newReqContext != null && newReqContext._req != null && newReqContext._req.refBda != null) {
                                this.CopyOverride(ref newReqContext._req.refBda, ref tmpOverride);
                            }
                        }

                        // The frame's own addresses are applied last, so they take priority over
                        // the route copied above.
                        this.SetOverrideRoute(fr, ref bdaAddrFrom, ref bdaAddrTo, ref tmpOverride);

                        if (!string.IsNullOrEmpty(additionalErrText)) {
                            tmpOverride.OptErrorMsg = additionalErrText;
                        }
                        tmpOverride.SetRequestId(reqId);
                        vreq.GetOverrides().Add(tmpOverride);
                    }
                }
                Messaging.Logger.Info(StringTable.GetString2411() + GetProtocolName() + StringTable.GetString2416() + l.Count.ToString() + StringTable.GetString2417() + vreq.GetOverrides().GetCount().ToString() + StringTable.CachedString830() + _traceName);
            }
        }

        /// <summary>
        /// Serializes and sends while holding the send mutex, so frames from different threads do
        /// not interleave. The per-call callback takes priority; with neither callback set, the
        /// frame is dropped.
        /// </summary>
        public void SendFrame(object client, Packet.SendCallback overrideSendFunc, FrameSerializer sndObj) {
            _sendmutex.WaitOne();
            List<byte> bin_payload = new List<byte>();
            sndObj.Serialize(bin_payload);
            if (overrideSendFunc != null) {
                overrideSendFunc(client, bin_payload);
            } else {
                if (_defaultSendFunc != null) {
                    _defaultSendFunc(client, bin_payload);
                }
            }

            _sendmutex.ReleaseMutex();
        }
        #endregion


        #region CAN_RECEIVE

        /// <summary>
        /// response
        /// req with response
        /// </summary>
        /// <param name="rf"></param>
        public void ValidateResponseFrame(Transaction newReqContext, Reply rf) {
            // Compares reply addresses with the request's. Acks are expected to repeat the
            // request's source and destination, while VALUE and ERROR replies are expected to swap
            // them. A mismatch is logged, and the reply's addresses are rewritten only when the
            // query's options contain a particular flag.
            Reply reqf = newReqContext._req.GetRequestFrame();
            NamedQuery bda = ((Packet)newReqContext._req).GetQuery();
            bool swapAddr = false;
            if ((bda != null) && (bda.Content.protopts.IndexOf(StringTable.GetString2418()) >= 0)) {
                swapAddr = true;
            }
            bool cSingle = (rf.GetMessage().Command() == Message.CommandType.ERROR || rf.GetMessage().Command() == Message.CommandType.VALUE);
            bool cAck = (rf.GetMessage().Command() == Message.CommandType.Ack);
            string reqInfo = StringTable.GetString2175() + reqf.GetSource().ToText() + StringTable.StringAt678() + reqf.GetDestination().ToText() + StringTable.GetString2419() + rf.GetSource().ToText() + StringTable.StringAt678() + rf.GetDestination().ToText();
            string frameType = StringTable.GetString2420();

            if (swapAddr) {
                frameType = StringTable.GetString2421();
            }

            

            if (cAck) {
                
                AckMessage ackFr = (AckMessage)rf.GetMessage();
                // For a broadcast request, only positive acks are checked, since any node may
                // answer.
                if (!Codes.IsBroadcast(reqf.GetDestination().ToText())
                    || (ackFr.Command() == Message.AckType.AckOk)) {
                    if (!rf.GetDestination().Matches(reqf.GetDestination()) || !rf.GetSource().Matches(reqf.GetSource())) {
                        Messaging.Logger.Warn(StringTable.GetString2422() + GetProtocolName() + StringTable.GetString2423() + frameType + StringTable.GetString192() + reqInfo);
                        if (swapAddr) {
                            rf.SetSource(reqf.GetSource());
                            rf.SetDestination(reqf.GetDestination());
                        }
                    }
                }
            }
            if (cSingle) {
                if (!Codes.IsBroadcast(reqf.GetDestination().ToText())) {
                    if (!rf.GetDestination().Matches(reqf.GetSource()) || !rf.GetSource().Matches(reqf.GetDestination())) {
                        Messaging.Logger.Warn(StringTable.GetString2422() + GetProtocolName() + StringTable.GetString2424() + frameType + StringTable.GetString192() + reqInfo + StringTable.GetString2425());
                        if (swapAddr) {
                            rf.SetSource(reqf.GetDestination());
                            rf.SetDestination(reqf.GetSource());
                        }
                    }
                } else {
                    // For a broadcast request, only the reply's destination is checked against the
                    // request's source, and the check is skipped when that source is a null
                    // address.
                    if (!Codes.IsNullAddress(reqf.GetSource().ToText()) && !reqf.GetSource().Matches(rf.GetDestination())) {
                        Messaging.Logger.Warn(StringTable.GetString2426() + reqf.GetSource().ToText() + StringTable.GetString2427() + rf.GetDestination().ToText());
                    }
                }
            }
        }

        /// <summary>
        /// Logs the outcome, copies the collected replies onto the packet, and sets the result on
        /// the packet and on its callback if one is attached. It then stops the transaction's wait
        /// and timer and bumps the activity count.
        /// </summary>
        public void CompleteTransaction(Transaction newReqContext, bool success, string errText) {
            string errMsg = StringTable.GetString2428() + success.ToString() + StringTable.GetString2429() + errText + StringTable.GetString107() + _traceName + StringTable.StringAt455() + newReqContext._req.TimeoutMs.ToString();
            if (!success) {
                Messaging.Logger.Notice(errMsg);
            } else {
                Messaging.Logger.Trace(errMsg);
            }

            newReqContext._req.SetReplies(newReqContext.GetReplies());
            newReqContext._req.DoneOK = success;
            TransactionCallback reqFrClass = newReqContext._req.GetCallback();
            if (reqFrClass != null) {
                reqFrClass.DoneOK = success;
                reqFrClass.SetResult(success);
                reqFrClass.OptErrorText = errText;
            }

            newReqContext._waitingResp = false;
            newReqContext._aTimer.Enabled = false;

            IncrementActivityCount();
        }
        #endregion

        #region UPSTREAM

        /// <summary>
        /// GETVAL, MULTI and SETVAL are commands sent by the peer; every other command is treated
        /// as a reply to one of this link's requests.
        /// </summary>
        private bool isClientFrame(ref Reply reqf) {
            switch (reqf.GetMessage().Command()) {
                case Message.CommandType.GETVAL:
                    return true;
                case Message.CommandType.MULTI:
                    return true;
                case Message.CommandType.SETVAL:
                    return true;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// A reply that no open transaction accepts is logged and dropped.
        /// </summary>
        private void processUpstreamFrameA(Reply reqf) {
            if (!isClientFrame(ref reqf)) {
                if (!_trnContexts.Deliver(reqf)) {
                    Messaging.Logger.Error(StringTable.StringAt447() + GetProtocolName() + StringTable.GetString2430() + FrameUtils.Describe(reqf) + StringTable.GetString2431());
                    return;
                }
            } else {
                Messaging.Logger.Trace(StringTable.StringAt447() + GetProtocolName() + StringTable.GetString2432());
                processUpstreamReq(reqf);
            }
        }

        /// <summary>
        /// Answers each peer command with a positive Ack that echoes the command and has its route
        /// swapped back to the sender. VALUE frames become an NmsResponse, and SETVAL and GETVAL
        /// become an NmsRequest. Other commands, such as MULTI, are acked but produce no packet.
        /// </summary>
        private void processUpstreamReq(Reply rf) {
            Messaging.Logger.Trace(StringTable.GetString2433() + GetProtocolName() + StringTable.GetString2434());
            Packet rq = null;

            if (rf.GetMessage() is ValueMessage) {
                Messaging.Logger.Trace(StringTable.GetString2433() + GetProtocolName() + StringTable.GetString2435());
                rq = new NmsResponse(new NmsRequest(), rf);
            } else if ((rf.GetMessage() is SetValueMessage) || (rf.GetMessage() is GetValueMessage)) {
                rq = NmsRequest.FromReply(rf);
            }

            AckMessage resp1 = new AckMessage(rf.GetMessage().Command(), Message.AckType.AckOk);
            RouteFrame resp1_a = new RouteFrame(rf.GetRoute());
            resp1_a.Swap();

            FrameSerializer sendResp = new FrameSerializer(new Reply(resp1_a, resp1));

            Messaging.Logger.Trace(StringTable.GetString2433() + GetProtocolName() + StringTable.GetString2436());
            SendFrame((object)sendResp, null, sendResp);

            if (rq != null) {
                rq.AddrFromAsString = rf.GetRoute().GetFrom().ToString();
                rq.AddrToAsString = rf.GetRoute().GetTo().ToString();

                _upstreamContent.Add(rf);
                // hasError is true, so the placeholder branch is skipped and the single frame
                // becomes one override on the new packet.
                BuildTransactionResult(null, false, _upstreamContent, rq, true, StringTable.GetString5());
                _upstreamContent.Clear();
            }

            if (rq != null) {
                RaiseTransactionEvent(LinkSettings.TransactionEvent.RECEIVE_TRN_ITEM, rq);
                IncrementActivityCount();
            }
        }

        #endregion
    }
}
