/*
 * Runs one request/response exchange over an NmsProtocol. Send resets the per-send state, sends
 * the frame and, when asked, blocks in a polling loop until the exchange ends. Replies reach
 * ProcessReply from outside, and each non-ack reply restarts a one-shot timeout timer. The
 * exchange ends either through Complete or through the timer path, which also calls Complete.
 * Complete packages the collected replies into the request's result object, clears the loop flag
 * that releases Send, and calls the dispose callback so the owner can drop the transaction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using App.Messages;
using App.Messages.Requests;
using App.Resources;
using CommandArguments;

namespace Messaging
{
    public class Transaction
    {
        // the proto we use for this transaction
        protected NmsProtocol _proto;

        // the orig request
        public IRequest _req;
        private NamedQuery _origTti;
        /// <summary>
        /// Copied from the job in Send under the receive lock; nothing else in this class reads it.
        /// </summary>
        int                   _jobQueueId;
        
        // flag to implement round-trip loop - stop it if no response arrives within timeout
        public Boolean _waitingResp = false;

        // NMS assigned reqIds for ack and response differ, this is the reqId used in NMS
        public UInt16 _nmsReqId;
        /// <summary>
        /// Deliver matches acks against this id, which equals the NMS id, and ERROR/VALUE replies
        /// against expectedResponseReqId.
        /// </summary>
        public UInt16 expectedAckReqId;
        public UInt16 expectedResponseReqId;

        /// <summary>
        /// Set by Send to the result object it returns, including the fallback object built when
        /// nothing was received.
        /// </summary>
        public ItemTransaction resp;
        /// <summary>
        /// Both counters are reset to zero each time WaitWithTimeout starts.
        /// </summary>
        public int expected_count;
        public int got_values;

        // callback disposes the transaction when it is completed
        public delegate void DisposeHandler(Transaction dlgc, UInt16 reqId);
        /// <summary>
        /// Called at the end of Complete with _nmsReqId; the registry passes its removal handler
        /// here.
        /// </summary>
        protected DisposeHandler _dlgContextDispose;

        // received replies
        private  List<Reply> _replies = new List<Reply>();
        // each received reply is given to the request handling delegate
        public ResponseHandlers.ResponseAction _requestHandler = new ResponseHandlers.ResponseAction(ResponseHandlers.HandleCommandResponse);

        // timer to use for transactions response timeout
        public System.Timers.Timer _aTimer = new System.Timers.Timer();

        // created by the transaction registry
        public Transaction(DisposeHandler dlgContextDispose, NmsProtocol proto, IRequest req, UInt16 nmsReqId)
        {
            _dlgContextDispose = dlgContextDispose;
            _proto = proto;
            // AutoReset is false, so the timer fires once per Start; ProcessReply restarts it to
            // extend the wait.
            _aTimer.Elapsed += OnTimerElapsed;
            _aTimer.AutoReset = false;
            _req = req;
            _origTti = ((Packet)req).F();
            // The loop flag starts true here, but only WaitWithTimeout actually polls it.
            _waitingResp = true;
            _nmsReqId = nmsReqId;
            expectedAckReqId = _nmsReqId;
            // The response id is computed from the ack id, so acks and responses for the same
            // request carry different ids.
            expectedResponseReqId = RequestIdAllocator.A(expectedAckReqId);
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see later AddReply calls and the clear at
        /// the next Send.
        /// </summary>
        public List<Reply> GetReplies()
        {
            return _replies;
        }

        public ItemTransaction Send(Boolean iWaitForResponse, TransactionMeta pJob)
        {
            string errText = StringTable.GetString5();

            // The receive lock is held across the optional buffer reset, the counter increment,
            // the reply clear and the timeout default, and is released before the frame goes out.
            _proto.LockReceive();
            _jobQueueId = pJob.iJobId;

            if (_proto.GetBufferResetOptions() == 1)
            {
                Logger.H(StringTable.StringAt435() + ((LinkSettings)_proto).C() + StringTable.StringAt436() 
                    + ((Packet)_req).C().ToString() + StringTable.StringAt437());
                ((LinkSettings)_proto).d();
            }

            int sendCounter = _proto.IncrementRequestCount();

            // new transaction starts => clearing replies
            Logger.H(StringTable.GetString35());
            _replies.Clear();

            // A timeout of zero or below means none was set, so the protocol's transaction timeout
            // is used.
            if (_req.TimeoutMs <= 0)
            {
                _req.TimeoutMs =  _proto.GetTransactionTimeout();
            }
            _proto.UnlockReceive();

            string fromTo = StringTable.GetString5();
            if (_req.IsProtocolInternal)
            {
                fromTo = StringTable.StringAt438();
            }

            RouteOverride tpMultiCtg = null;
            // An override is taken only when the request carries exactly one entry, and then only
            // the first one is used.
            if (((Packet)_req).b().a() == 1 )
            {
                tpMultiCtg = ((Packet)_req).b().A(0);
            }

            string initTx = StringTable.GetString5();
            if (tpMultiCtg != null)
            {
                initTx = StringTable.GetString192() + Codes.D(tpMultiCtg.a());
            }

            Logger.h(
                StringTable.StringAt435() + ((LinkSettings)_proto).C() +
                StringTable.StringAt436() + ((Packet)_req).C().ToString() +
                StringTable.GetString319() + _req.I().ToString() +
                StringTable.GetString35() + FrameUtils.a(_req.b()) +
                StringTable.StringAt439() + sendCounter.ToString() + StringTable.StringAt440() +
                fromTo +
                initTx +
                pJob.A(StringTable.GetString35()) +
                StringTable.StringAt441()
            );
            // The override below changes TimeoutMs only for this send; the saved value is restored
            // once the wait has finished.
            int saveTimeoutVal = _req.TimeoutMs;

            if (tpMultiCtg != null)
            {
                // The bounds are exclusive, so an override of 5000 is used while 0 or 600000 keeps
                // the request's own timeout.
                if (tpMultiCtg.TrnTimeoutMs > 0 && tpMultiCtg.TrnTimeoutMs < 600000)
                {
                    _req.TimeoutMs = tpMultiCtg.TrnTimeoutMs;
                }
            }

            _requestHandler =  ResponseHandlers.SelectResponseHandler(ref tpMultiCtg, _req.e().A(), ref errText);
            // Delegate equality compares target and method, so this detects that the selector
            // chose FailTransaction, in which case no frame is sent.
            if (_requestHandler != new ResponseHandlers.ResponseAction(ResponseHandlers.FailTransaction))
            {
                _proto.SendFrame(_req, _req.i(), _req.e());

                if (iWaitForResponse)
                {
                    // Blocks this thread until Complete clears _waitingResp, whether on success,
                    // failure or timer expiry.
                    WaitWithTimeout(_req.TimeoutMs);
                }
            }
            else
            {
                if (errText.Length < 1)
                {
                    // Falls back to a default text when the selector left errText empty, so
                    // Complete always gets a status.
                    errText = StringTable.StringAt442();
                }
                // we faulted during dispatch - no wait and call back with error info
                Complete(false, errText);
            }

            _req.TimeoutMs = saveTimeoutVal;
            // The result object is read only after the wait, because Complete fills it with
            // replies and addresses before releasing the loop.
            ItemTransaction rc = (ItemTransaction)(object)_req.a();
            resp = rc;

            // this happens if nothing was received
            if (rc == null)
            {
                // Nothing was packaged, which happens for example when not waiting, so a failed
                // result is built with no reply list.
                _req.A((List<Reply>)null);
                _req.AddrFromAsString = _req.d().ToString();
                _req.AddrToAsString = _req.aey().ToString();
                rc = (ItemTransaction)(object)_req.a();
                resp = rc;

                _req.DoneOK = false;
                resp.DoneOK = false;
                ((TransactionCallback)rc).A(false);
            }

            rc.B(_req.I());
            return rc;
        }


        protected void HandleTimeout()
        {
            // Runs on the timer's thread, not on the thread blocked in WaitWithTimeout.
            Logger.e(StringTable.StringAt443() + _req.TimeoutMs.ToString());

            // if we have replies for the set handler we return OK
            if (_requestHandler == new ResponseHandlers.ResponseAction(ResponseHandlers.HandleSetResponse) && _replies.Count > 0)
            {
                Logger.e(StringTable.StringAt444());
                Complete(true, StringTable.GetString5());
            }
            else
            {
                // Any other handler, or a set handler with no replies, counts as a timeout
                // failure; the request's own error text is preferred over the default.
                _proto.IncrementTimeoutCount();
                string protText = _req.OptErrorText.Length > 0 ? _req.OptErrorText : StringTable.StringAt445();
                Complete(false, protText);
            }

            // Complete has already stopped the timer; stopping it again here has no further
            // effect.
            _aTimer.Stop();
            _aTimer.Enabled = false;
        }


        protected void OnTimerElapsed(object source, ElapsedEventArgs e) { HandleTimeout(); }

        protected void OnProtocolTimeout(object source, ReplyEventArgs  e) { HandleTimeout(); }

        /// <summary>
        /// Appends without taking the receive lock that Send uses around its clear.
        /// </summary>
        public void AddReply(Reply reply)
        {
            Logger.H(StringTable.StringAt446() + (_replies.Count + 1).ToString());
            _replies.Add(reply);
        }

        // round-trip loop - ends when the transaction is completed or timed out
        protected void WaitWithTimeout(int timeoutMs)
        {
            // Per-wait counters and the timer are reset before the loop starts, so an earlier
            // exchange cannot shorten this one.
            expected_count = 0;
            got_values = 0;
            _aTimer.Stop();
            // A value of zero or below would be rejected by Timer.Interval; Send replaces such
            // values with the protocol default first.
            _aTimer.Interval = (double)timeoutMs;
            _waitingResp = true;
            _aTimer.Start();
            _aTimer.Enabled = true;

            DateTime lastTick = DateTime.Now;
            DateTime now = lastTick;
            while (_waitingResp)
            {
                // Polls every 5 ms; the loop ends only when another thread clears _waitingResp
                // through Complete.
                Thread.Sleep(5);
                now = DateTime.Now;
                // Roughly once a second, once more than 999 ms have passed, the loop calls c() on
                // the protocol while it waits.
                if ((int)now.Subtract(lastTick).TotalMilliseconds > 999)
                {
                    lastTick = now;
                    ((LinkSettings)_proto).c();
                }
            }
        }

        // every received message for this transaction resets the timer
        public void ProcessReply(Reply protocolMessage)
        {
            // Called by the registry's Deliver while the registry mutex is held.
            _proto.ValidateResponseFrame(this, protocolMessage);

            Logger.h(
                StringTable.StringAt447() + ((LinkSettings)_proto).C() +
                StringTable.StringAt436() + ((Packet)_req).C().ToString() +
                StringTable.GetString319() + _req.I().ToString() +
                StringTable.GetString35() + FrameUtils.a(protocolMessage));

            // Counts replies on the protocol by kind; only ERROR and VALUE are counted here.
            if (protocolMessage.a().Command() == Message.CommandType.ERROR)
            {
                _proto.IncrementErrorCount();
            }
            else if (protocolMessage.a().Command() == Message.CommandType.VALUE)
            {
                _proto.IncrementValueCount();
            }
            else if (protocolMessage.a().Command() == Message.CommandType.Ack && _req.AckDurationMs == 0)
            {
                // Only the first ack records a duration, because AckDurationMs must still be 0 for
                // this branch to run.
                try 
                { 
                    _req.AckDurationMs = (int) DateTime.Now.Subtract(_req.dtTrnStart).TotalMilliseconds;
                }
                catch (Exception)
                {
                	Logger.E(StringTable.StringAt448());
                }
            }

            _proto.LogFrameResult(protocolMessage);
            _proto.RaiseResponseReceived(this, protocolMessage);

            // The handler chosen in Send interprets the reply and may complete the transaction
            // from here.
            _requestHandler(_proto, this, protocolMessage);

            // job specific callbacks
            _req.a(protocolMessage);

            // no timer restart on ack
            if (protocolMessage.a().Command() != Message.CommandType.Ack)
            {
                Logger.h(
                    StringTable.StringAt449() + ((LinkSettings)_proto).C() +
                    StringTable.StringAt436() + ((Packet)_req).C().ToString() +
                    StringTable.GetString319() + _req.I().ToString() +
                    StringTable.StringAt450());

                // The timer restarts only while it is enabled, so a reply that arrives after
                // Complete does not revive it. With a 3000 ms timeout and values at 2 s and 4 s,
                // expiry moves to 7 s.
                if (_aTimer.Enabled)
                {
                    _aTimer.Stop();
                    _aTimer.Start();
                }
            }
        }


        protected void PrepareRetry()
        {
        }


        /// <summary>
        /// Ends the transaction. It may be reached from the Send thread (dispatch failure), the
        /// timer thread, or the reply path through the response handler.
        /// </summary>
        public void Complete(Boolean iSuccess, string aStatusTxt)
        {
            Boolean isInternal = _req.IsProtocolInternal;

            string protText = StringTable.StringAt451();
            Boolean done = iSuccess;
            // On failure, the log and result text wrap the status text passed in.
            if (!iSuccess)
            {
                protText = StringTable.StringAt452() + aStatusTxt + StringTable.GetString107();
            }

            string rslt = StringTable.StringAt453()
                + ((LinkSettings)_proto).C()
                + StringTable.StringAt436() + ((Packet)_req).C().ToString()
                + StringTable.GetString139() + _req.I().ToString()
                + StringTable.StringAt454()
                + _replies.Count.ToString()
                + StringTable.GetString192()
                + protText
                + StringTable.StringAt455()
                + _req.TimeoutMs.ToString();

            if (!iSuccess)
            {
                Logger.e(rslt);
            }
            else
            {
                Logger.H(rslt);
            }

            RouteOverride tpMultiCtg = null;
            // With a single route override whose text contains a marker, and a status containing
            // the default timeout text used by HandleTimeout, the failure is reported as done.
            if (((Packet)_req).b().a() == 1)
            {
                tpMultiCtg = ((Packet)_req).b().A(0);
                if (tpMultiCtg.C() != null && tpMultiCtg.C().IndexOf(StringTable.StringAt456()) >= 0 && aStatusTxt.ToLower().IndexOf(StringTable.StringAt445()) >= 0)
                {
                    PrepareRetry();
                    Logger.e(StringTable.StringAt457() + ((LinkSettings)_proto).C() +
                                       StringTable.StringAt436() + ((Packet)_req).C().ToString() +
                                       StringTable.GetString319() + _req.I().ToString() +
                                       StringTable.StringAt458());
                    done = true;
                }
            }

            // packaging response for everybody else
            _req.A(_replies);
            _req.AddrFromAsString = _req.d().C();
            _req.AddrToAsString = _req.aey().C();
            TransactionCallback pRespHandle = _req.a();

            // The done flag goes to both the request and its result object, so either one can be
            // checked afterwards.
            _req.DoneOK = done;
            pRespHandle.DoneOK = done;
            pRespHandle.A(done);
            pRespHandle.OptErrorText = aStatusTxt;

            if (!isInternal)
            {
                // A non-empty failure status that Codes.b rejects sets TriesLeft to 0 on both
                // objects, so no further tries are left.
                if (!string.IsNullOrEmpty(aStatusTxt) && !iSuccess && !Codes.b(aStatusTxt))
                {
                    Logger.e(StringTable.StringAt453() + ((LinkSettings)_proto).C() +
                    StringTable.StringAt436() + ((Packet)_req).C().ToString() +
                    StringTable.GetString319() + _req.I().ToString() +
                    StringTable.StringAt459());

                    _req.TriesLeft = 0;
                    pRespHandle.TriesLeft = _req.TriesLeft;
                }

                // Result building and the RECEIVE_TRN_ITEM notification are skipped for
                // protocol-internal requests.
                _proto.BuildTransactionResult(this, true, ((ItemTransaction)(object)pRespHandle).C(), (Packet)pRespHandle, iSuccess, aStatusTxt);
                Logger.H(StringTable.StringAt453() + ((LinkSettings)_proto).C() + StringTable.StringAt460() + pRespHandle.I().ToString());
                _proto.A(LinkSettings.abm.RECEIVE_TRN_ITEM, (Packet)pRespHandle);
            }

            // stop the roundtrip loop
            _waitingResp = false;

            _aTimer.Stop();
            _aTimer.Enabled = false;

            ((LinkSettings)_proto).c();

            // The callback removes this transaction from the registry by _nmsReqId.
            if (_dlgContextDispose != null)
            {
                _dlgContextDispose(this, _nmsReqId);
            }
        }
    }
}
