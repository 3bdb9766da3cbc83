/*
 * Runs one NMS request from send to completion and turns the collected replies into a response.
 * HandleNMSRequest prepares state under the protocol's receive mutex, selects a request handler
 * and sends the frame. It then either polls in WaitForReply or, for fire-and-forget bargraph
 * operations, finishes at once. Incoming frames arrive through HandleResponse and AddReply, while
 * the one-shot timer and AbortTransaction end the wait through handleOnTimeout. Every path
 * converges on FinishCurrent, which under _replyLock builds the response only once, raises the
 * callback and hands the context to the dispose delegate.
 */
using Norvinia.Protocol.Nmsg1v2;
using Norvinia.Protocol.Transaction;
using System;
using System.Collections.Generic;
using System.Threading;

using System.Timers;

namespace Norvinia.Protocol
{
   public class NorviniaNmsContext
   {
      // zpětný odkaz na instanci protokolu
      protected ProtocolNMS _proto = null;
      // Obálka na frame v BTR item s parametry provádění požadavku
      public NMSRequest _req = null;                     // request

      /// <summary>
      /// Original text transaction taken from the request at construction and kept for the lifetime
      /// of the context.
      /// </summary>
      private TextTransactionItem _txt_trn = null;
      private int _jobId = 0;

      /// <summary>
      /// Volatile because WaitForReply polls it in a loop while FinishCurrent clears it from timer
      /// or receive threads; clearing it is what ends the wait.
      /// </summary>
      public volatile bool _waitingResp = false;
      public bool WaitingResp
      {
         get { return _waitingResp; }
         set { _waitingResp = value; }
      }
      /// <summary>
      /// Set by FinishCurrent once a response has been built; a second finish sees it and returns
      /// without building another response.
      /// </summary>
      public volatile bool _transactionClosed = false;
      public ushort _nmsReqId = 0;
      /// <summary>
      /// Both expected ids come from the request id: the ack id equals it and the response id is
      /// derived by NMSRequestID.GetResponse.
      /// </summary>
      public ushort expectedAckReqId = 0;
      public ushort expectedResponseReqId = 0;
      private object _replyLock = new object();
      /// <summary>
      /// Filled by AddReply only while a reply is awaited, and turned into the response and then
      /// emptied by FinishCurrent.
      /// </summary>
      private List<NMSContent> _replies = new List<NMSContent>();     // response
      /// <summary>
      /// Returns the live list, not a snapshot, so its contents change as replies are added and
      /// again when FinishCurrent clears it.
      /// </summary>
      public List<NMSContent> GetReplies() { return _replies; }


      public NMSResponse resp = null;      // Kopie instance response v BTR 


      public int expected_count = 0;
      public int got_values = 0;

      /// <summary>
      /// Replaced on every HandleNMSRequest by SelectHandler, and invoked by HandleResponse for
      /// each incoming frame.
      /// </summary>
      public NMSRequestHandlers.requestHandler _requestHandler = NMSRequestHandlers.DefaultHandler;

      /// <summary>
      /// One-shot timer (AutoReset is false), so each Start yields at most one OnTimedEvent;
      /// HandleResponse restarts it to extend the wait.
      /// </summary>
      public volatile System.Timers.Timer _aTimer = new System.Timers.Timer();
      /// <summary>
      /// Recreated for each request and disposed after the wait; AbortTransaction cancels whichever
      /// instance is current.
      /// </summary>
      private volatile CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
      /// <summary>
      /// Guards cancellationTokenSource, which is swapped, cancelled and disposed from different
      /// threads.
      /// </summary>
      private readonly object lockObj = new object();

      public NorviniaNmsContext(dlgContexDispose disposeCb, ProtocolNMS proto, NMSRequest req, ushort reqId)
      {
         _dlgContextDispose = disposeCb;
         _proto = proto;
         _aTimer.Elapsed += OnTimedEvent;
         _aTimer.AutoReset = false;
         this._req = req;
         _txt_trn = req.GetOriginalTextTransaction();
         _waitingResp = true;
         _transactionClosed = false;
         _nmsReqId = reqId;
         // Example: with reqId 7 the ack is expected with id 7, and the response with whatever id
         // GetResponse derives from 7.
         expectedAckReqId = _nmsReqId;
         expectedResponseReqId = NMSRequestID.GetResponse(expectedAckReqId);
      }

      ~NorviniaNmsContext()
      {
      }

      /// <summary>
      /// Volání pro start přenosu a získání dat v případě,že se má čekat na data 
      /// </summary>
      /// <param name="waitForReply">Pokud true tak NMS čeká na dispečink v rámci workeru (a tím blokuje přijem dat další workeři)</param>
      public NMSResponse HandleNMSRequest(bool waitForReply, JobQueueMeta jqmeta)
      {
         string auxMsg = "";
         int write_accel_msec = -1;
         int write_delay_ms = 0;

         string txtError = "";

         // Per-request state is reset while holding the protocol's receive mutex, so a concurrent
         // receive cannot add replies from an earlier request to a list being cleared.
         _proto.ReceiveGetMutex();
         _transactionClosed = false;
         _jobId = jqmeta.iJobId;

         TextTransactionItem trn = _txt_trn;

         if (_proto.GetBufResetOpts() == 1)
         {
            Diagnostics.Trace.Debug("ProtocolNMS::HandleNMSRequest() Media " + _proto.GetMediaTraceName() + " TRN " + _req.TextTrnWorkQueueId + " CLEAR ProtocolNMS buffers BEFORE receive packet.");
            _proto.ClearDataBuffer();
         }
         int count = _proto.IncDiagCountReq();

         Diagnostics.Trace.Debug("--------------------------------------------------------------------------------------");
         _replies.Clear();

         // A non-positive request timeout falls back to the protocol-wide transaction timeout.
         if (_req.TimeoutMs <= 0)
            _req.TimeoutMs = _proto.GetTrnTimeoutMs();

         _proto.ReceiveReleaseMutex();

         string s_protocolIntern = "";
         if (_req.IsProtocolInternal)
         {
            s_protocolIntern = "PROTOCOL_INTERNAL ";
         }

         BinaryDataAtom atm = null;
         // The bargraph check applies only to single-item transactions; multi-item requests keep
         // the caller's waitForReply.
         if (_req.TrnData.Count == 1)
         {
            atm = _req.TrnData.GetAt(0);
            if (atm.ArrIdx >= 0)
               write_accel_msec = atm.ArrIdx;

            // Test pro bargraf (neceka se odpoved)
            if (atm.ItemOp != null)
            { // Barg Level
               // The first key found in ItemOp switches the request to no-wait and sets the
               // post-send pause in milliseconds. For example, an ItemOp containing "_BARGROW"
               // sends without waiting and then sleeps 25 ms.
               Dictionary<string, int> barg_op = new Dictionary<string, int>() { { "_VBARGLVL", 1000 }, { "_BARGLVL", 500 }, { "_VBARGROW", 200 }, { "_BARGROW", 25 }, { "_VBARGLED", 100 }, { "_BARGLED", 50 }, { "_VBARGSGMT", 10 }, { "_VBARGCHR", 5 }, { "_BARGCHR", 1 } };
               foreach (var bna in barg_op)
               {
                  if (atm.ItemOp != null && atm.ItemOp.IndexOf(bna.Key) >= 0)
                  {
                     waitForReply = false;
                     write_delay_ms = bna.Value;
                     break;
                  }
               }
            }
         }


         string s_op = "";
         if (atm != null)
         {
            s_op = " " + NmsConsts.GetWellKnownName(atm.DataId);
         }
         Diagnostics.Trace.Msg($"ProtocolNMS::HandleNMSRequest() Media {_proto.GetMediaTraceName()} TRN {_req.TextTrnWorkQueueId} TRNID {_req.GetWorkQueueId()} => {NMSFrameUtil.toString(_req.GetContent())} DIAG_COUNT_REQ {count} {s_protocolIntern}{s_op}" + jqmeta.GetTraceId(" ") + " waitForReply=" + waitForReply);
         // The request timeout may be overridden per item below, so the original value is saved
         // and restored after the request completes.
         int savedTimeout = _req.TimeoutMs;
         // An item timeout overrides the request timeout only when it is greater than zero and
         // below 10 * 60 * 1000 = 600000 ms.
         if (atm != null && atm.TrnTimeoutMs > 0 && atm.TrnTimeoutMs < 10 * 60 * 1000) _req.TimeoutMs = atm.TrnTimeoutMs;

         // SelectHandler receives atm and auxMsg by reference and may replace them; when it
         // returns RejectionHandler, nothing is sent.
         this._requestHandler = NMSRequestHandlers.SelectHandler(ref atm, _req.GetFrame().Content, ref auxMsg);

         if (this._requestHandler != NMSRequestHandlers.RejectionHandler)
         {
            // A new token source is created before sending, so a reply or abort that arrives
            // during SendFrame already finds a valid source.
            lock (lockObj)
            {
               if (cancellationTokenSource != null)
               {
                  cancellationTokenSource.Dispose();
                  cancellationTokenSource = null;
               }
               cancellationTokenSource = new CancellationTokenSource();
            }

            if (!waitForReply)
            {
               // A request that is not awaited is never retried.
               _req.TriesLeft = 0;
            }
            _proto.SendFrame(_req, _req.GetSendFunction(), _req.GetFrame());
            if (waitForReply)
            {
               // Blocks this worker until FinishCurrent, the timer or AbortTransaction clears the
               // waiting state.
               WaitForReply(_req.TimeoutMs);
            }
            else
            {
               // The bargraph pause follows the send and precedes finishing, which spaces out
               // consecutive writes; the request is then reported as successful with
               // NO_REPLY_WAIT.
               if (write_delay_ms > 0) System.Threading.Thread.Sleep(write_delay_ms);
               _waitingResp = false;
               txtError = "NO_REPLY_WAIT";
               this.FinishCurrent(true, "", txtError, "HandleNMSRequest");
            }
         }
         else
         {
            // A rejection with no explanation from SelectHandler is reported as "NMS command
            // rejected".
            if (auxMsg.Length < 1) auxMsg = "NMS command rejected";
            this.FinishCurrent(false, auxMsg, txtError, "HandleNMSRequest rejected");
         }

         _req.TimeoutMs = savedTimeout;
         NMSResponse resp = (NMSResponse)_req.GetResponse();
         this.resp = resp;
         // Handles the case where no response object exists after completion: an empty one is
         // created and marked not done and not valid, so the caller receives a response object
         // instead of null.
         if (resp == null)
         {
            _req.CreateResponse(null);
            // Here the plain ToString form of the devices is used, whereas FinishCurrent uses the
            // sub-unit form.
            _req.AddrFromAsString = _req.GetSourceDevice().ToString();    // Typ odesílatele
            _req.AddrToAsString = _req.GetDestinationDevice().ToString(); // Typ adresáta
            resp = (NMSResponse)_req.GetResponse();
            this.resp = resp;
            _req.DoneOK = false;
            resp.DoneOK = false;
            resp.Valid = false;
         }
         resp.SetWorkQueueId(_req.GetWorkQueueId());
         return resp;
      }

      protected void handleOnTimeout(string callReason)
      {
         string timeoutstatus = "";
         Diagnostics.Trace.Warn($"NorviniaCloudioContext::handleOnTimeout() Waiting for response timeout => {_req.TimeoutMs}. Request " + callReason);

         // Dokončení více odpovědí doručených v častech (DH)
         if (this._requestHandler == NMSRequestHandlers.ArrayGetAllHandler && _replies.Count > 0)
         {
            Diagnostics.Trace.Warn($"NorviniaCloudioContext::handleOnTimeout() !!! CHECK THIS PATCH - strange shit handling in ARRAY DATA part/all receiving. !!!");
            FinishCurrent(true, "", timeoutstatus, "handleOnTimeout:EXISTING_REPLY_FINISH");
         }
         else
         {
            _proto.IncDiagCountTimeout();
            string err = _req.OptErrorText.Length > 0 ? _req.OptErrorText : "Timeout";
            FinishCurrent(false, err, timeoutstatus, "handleOnTimeout:TIMEOUT_FINISH");
         }
         // The timer is stopped after FinishCurrent in case this path was entered through an abort
         // rather than through the timer.
         if (_aTimer != null)
         {
            _aTimer.Stop();
            _aTimer.Enabled = false;
         }
      }

      // Specify what you want to happen when the Elapsed event is raised.
      protected void OnTimedEvent(Object source, ElapsedEventArgs e)
      {
         handleOnTimeout("sys:!" + _nmsReqId);
      }

      /// <summary>
      /// Handler for timeout elapsed to finish waiting.
      /// </summary>
      protected void OnTimeout(Object source, Norvinia.DateAndTime.ElapsedEventArgs e)
      {
         handleOnTimeout("nms::response:!" + _nmsReqId);
      }

      public void AddReply(NMSContent content)
      {
         // Replies that arrive after the request has finished or stopped waiting are dropped.
         if (!_waitingResp) return;
         Diagnostics.Trace.Debug("Added reply #" + (this._replies.Count + 1));
         this._replies.Add(content);
      }

      public void AbortTransaction(string reason)
      {
         // Only the token is cancelled here; the waiting thread sees the cancellation on its next
         // poll and performs the timeout handling itself. Exceptions from Cancel are logged and
         // not rethrown.
         lock (lockObj)
         {
            try
            {
               if (cancellationTokenSource != null)
                  cancellationTokenSource.Cancel();
            }
            catch (Exception ex)
            {
               Diagnostics.Trace.Warn("[@]EXCEPTION.ack NorviniaCloudioContext::AbortTransaction " + ex.Message);
            }
         }
         Diagnostics.Trace.Debug("ProtocolNMS::AbortTransaction()");
         Diagnostics.Trace.Debug(" + Try to abort request " + _nmsReqId);
      }


      /// <summary>
      /// Waits for reply and signals that waiting finished so waiting thread can proceed
      /// </summary>
      protected void WaitForReply(int timeOutMs)
      {
         bool abortTransaction = false;
         // Resets the reply counters before each wait.
         expected_count = 0;
         got_values = 0;
         Diagnostics.Trace.Debug("NorviniaCloudioContext::WaitForReply() WaitFor:" + _nmsReqId);
         _aTimer.Stop();
         _aTimer.Interval = timeOutMs;
         // Read under _replyLock, the same lock FinishCurrent holds, so a request finished while
         // SendFrame was still running leaves waiting false and the loop below is skipped.
         lock (_replyLock) _waitingResp = !_transactionClosed;
         _aTimer.Start();
         // The timer is disabled again when the request has already closed, so it cannot fire a
         // timeout for a completed request.
         _aTimer.Enabled = _waitingResp;
         System.DateTime dt0 = System.DateTime.Now;
         System.DateTime dt1 = dt0;
         // Polls every 3 ms. About once per second it marks upstream activity, so the connectivity
         // timeout does not expire while a reply is legitimately awaited.
         while (_waitingResp && !abortTransaction)
         {
            lock (lockObj)
            {
               abortTransaction = cancellationTokenSource.Token.IsCancellationRequested;
            }
            if (!abortTransaction)
            {
               System.Threading.Thread.Sleep(3);
               dt1 = System.DateTime.Now;
               if ((int)dt1.Subtract(dt0).TotalMilliseconds > 999)
               {
                  dt0 = dt1;
                  _proto.MarkUpStreamEventSeen();
               }
            }
         }

         // finalizace události pokud došlo k AbortTransaction - pokud se dočkalo na řádnou odpověď, všechno proběhne v HandleResponse()
         if (abortTransaction)
         {
            Diagnostics.Trace.Debug("NorviniaCloudioContext::WaitForReply() ABORT TRANSACTION");
            _aTimer.Stop();
            _aTimer.Enabled = false;
            _waitingResp = false;
            handleOnTimeout("sys:worker_abort");
         }

         // The source is disposed and set to null after each wait; a later AbortTransaction finds
         // null and cancels nothing.
         lock (lockObj)
         {
            try
            {
               if (cancellationTokenSource != null)
                  cancellationTokenSource.Dispose();
            }
            catch (Exception)
            {
            }
            cancellationTokenSource = null;
         }

      }

      public void HandleResponse(NMSContent content)
      {
         _proto.Fix4273(this, content);
         string s_op = "";
         string mstrace = $"<= {_proto.GetMediaTraceName()} TRN {_req.TextTrnWorkQueueId} TRNID {_req.GetWorkQueueId()} => {NMSFrameUtil.toString(content)}";
         Diagnostics.Trace.Msg(mstrace);

         if (content.Command.Type == NMSCommand.commandType.ERROR)
         {
            _proto.IncDiagCountError();
         }
         else if (content.Command.Type == NMSCommand.commandType.VALUE)
         {
            _proto.IncDiagCountValue();
         }
         else if (content.Command.Type == NMSCommand.commandType.ACK)
         {
            // Only the first ACK records its delay since the transaction started, measured in
            // milliseconds from dtTrnStart.
            if (_req.AckDurationMs == 0)
            {
               try
               {
                  _req.AckDurationMs = (int)(System.DateTime.Now.Subtract(_req.dtTrnStart).TotalMilliseconds);
               }
               catch (Exception) { Diagnostics.Trace.Error("Error at request start time GetDuration()"); }
            }
         }

         // Clients and the protocol are notified before the request handler processes the frame,
         // and the frame is recorded on the request after the handler has run.
         _proto.AuxBargAboutMsgIn(content);            // Informuje klienty 
         _proto.evResponseReceived(this, content);        // Informuje ProtocolNMS o události
         _requestHandler(_proto, this, content);

         _req.Record(content);
         // Each non-ACK frame restarts the running timer with the full interval. For example, with
         // a 5000 ms timeout, a value arriving at 4000 ms moves the deadline to 9000 ms; ACK
         // frames do not extend the wait.
         if (content.Command.Type != NMSCommand.commandType.ACK)
         {
            Diagnostics.Trace.Msg(" => *IO["+ _proto.GetMediaTraceName() +" TRN "+ _req.TextTrnWorkQueueId + " TRNID " + _req.GetWorkQueueId() +"] EOSub-Trn"); 
            if ( _aTimer.Enabled )
            {  _aTimer.Stop();
               _aTimer.Start();
            }
         }
      }

      protected void Fix5116()
      {
      }

      public void FinishCurrent(bool success, string optErrorText, string optMsg, string callerInfo = "")
      {
         // Holding _replyLock makes completion and the waiting check in WaitForReply mutually
         // exclusive, and makes sure the response is built only once.
         lock (_replyLock)
         {
            bool isInternal = _req.IsProtocolInternal;
            string sError = " SUCCESS ";
            // ack, not success, becomes DoneOK and Valid, because the single-colour bargraph case
            // below can turn a failure into ack true while success stays false.
            bool ack = success;
            if (!success)
            {
               sError = " ERROR {" + optErrorText + "}";
            }

            string diagtext = $"!DONE {_proto.GetMediaTraceName()} " +
                                 "TRN " + _req.TextTrnWorkQueueId + "/" + _req.GetWorkQueueId() +
                                 " RECEIVED REPLIES " + _replies.Count + " " + sError +
                                 " TIMEOUT " + _req.TimeoutMs + " " + optMsg + " " + callerInfo;


            if (_transactionClosed)
            {
               Diagnostics.Trace.Warn("[£]NorviniaFE-NMS----------------------------------------------------------------------------");
               Diagnostics.Trace.Warn(diagtext + " UNEXPECTED !!! Total only once.");
               Diagnostics.Trace.Warn("[£]NorviniaFE-NMS----------------------------------------------------------------------------");
               return;
            }

            if (!success)
            {
               Diagnostics.Trace.Warn(diagtext);
            }
            else
            {
               Diagnostics.Trace.Debug(diagtext);
            }

            if (_req.TrnData.Count == 1)
            {
               var atm = _req.TrnData.GetAt(0);
               // For a single _VBARGSGMT item whose error text contains "timeout" in any letter
               // case, the result is reported as done and valid.
               if (atm.ItemOp != null && atm.ItemOp.IndexOf("_VBARGSGMT") >= 0 && optErrorText.ToLower().IndexOf("timeout") >= 0)
               {
                  Fix5116();
                  Diagnostics.Trace.Warn("NorviniaCloudioContext::FinishCurrent() Media " + _proto.GetMediaTraceName() + " TRN " + _req.TextTrnWorkQueueId + " TRNID " + _req.GetWorkQueueId() + " Single Color Y Bargraf TIMEOUT -> success");
                  ack = true;
               }
            }

            // The response is built from all replies gathered so far, and its address strings use
            // the sub-unit form of the devices.
            _req.CreateResponse(_replies);
            _req.AddrFromAsString = _req.GetSourceDevice().ToSubUnitString();      // Typ odesílatele
            _req.AddrToAsString = _req.GetDestinationDevice().ToSubUnitString();   // Typ adresáta
            Response btr = _req.GetResponse() as Response;
            _req.DoneOK = ack;
            btr.DoneOK = ack;
            btr.Valid = ack;

            // Save the error text!
            btr.OptErrorText = optErrorText;
            btr.OptMsg = optMsg;

            // Odeslání události do FE
            if (!isInternal)
            {
               // Zajištění TriesLeft = 0 u chyb, po kterých se neopakuje
               if (!string.IsNullOrEmpty(optErrorText) && !success)
               {
                  if (!NmsConsts.DoRetriesAfterError(optErrorText))
                  {
                     Diagnostics.Trace.Warn("NorviniaCloudioContext::FinishCurrent() Media " + _proto.GetMediaTraceName() + " TRN " + _req.TextTrnWorkQueueId + " TRNID " + _req.GetWorkQueueId() + " reset retries.");
                     _req.TriesLeft = 0;
                     btr.TriesLeft = _req.TriesLeft;
                  }
               }

               // The original success flag is passed here, not ack, so the single-colour bargraph
               // override affects only DoneOK and Valid.
               _proto.NmsContentsToStdTrnItem(this, true, ((NMSResponse)btr).GetResponses(), btr, success, optErrorText, optMsg);
               Diagnostics.Trace.Debug("NorviniaCloudioContext::FinishCurrent() Media " + _proto.GetMediaTraceName() + $" MakeCallBack(RECEIVE_TRN_ITEM, BtrTrans) WorkQueueId " + btr.GetWorkQueueId());
               _proto.MakeCallBack(IProtocol.cbType.RECEIVE_TRN_ITEM, btr);
            }


            // Clearing the waiting flag ends the polling loop in WaitForReply, and stopping the
            // timer prevents a late timeout from finishing the request a second time.
            _waitingResp = false;
            if (_aTimer != null)
            {
               _aTimer.Stop();
               _aTimer.Enabled = false;
            }
            var textTrans = _txt_trn;
            Diagnostics.Trace.Warn("[£]NorviniaFE-NMS----------------------------------------------------------------------------");
            Diagnostics.Trace.Warn(diagtext + " END Total only once.");
            Diagnostics.Trace.Warn("[£]NorviniaFE-NMS----------------------------------------------------------------------------");
            _transactionClosed = true;
            _replies.Clear();
            _proto.MarkUpStreamEventSeen();   // Příjem souvisí s pohybem po síti, proto resetuje timeout pro stav konektivity
            Diagnostics.Trace.Warn(diagtext + " FINISH_CURRENT Done.");
            // The dispose delegate runs last, still inside the lock, and receives this context
            // together with its request id.
            if (this._dlgContextDispose != null)
               this._dlgContextDispose(this, this._nmsReqId);
         }
      }

      public delegate void dlgContexDispose(NorviniaNmsContext ctx, ushort nmsReqid);
      protected dlgContexDispose _dlgContextDispose = null;
   }
}
