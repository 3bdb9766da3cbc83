using System.Collections.Generic;
using System.Threading;
using Norvinia.Protocol.Transaction;
using Norvinia.Diagnostics;
using Norvinia.Configuration;

namespace Norvinia.Protocol
{
  /// <summary>
  /// The T R A N S P A R E N T   P R O T O C O L
  /// (a.k.a "NULL-protocol")
  /// The minimalistic protocol implementation which simply
  /// accepts all the incoming data without framing. Which may be good for
  /// duplicating a serial port onto a TCP port or a test purpose.
  /// </summary>
  public class ProtocolTransparent : IProtocol
  {
    #region Constants
    public const string TransparentProtocolName = "transp";

    /// <summary>
    /// The transaction timeout parameter name, used in protocol string
    /// </summary>
    public const string csParameterTrnTimeout = "trntmo";
    
    /// <summary>
    /// Timeout measured in milliseonds
    /// </summary>
    private const int cDefaultTransactionTimeoutMs = 2500;
    #endregion

    /// <summary>
    /// Keeps the wait loop in ExecuteTransactionItem running. It is cleared on the transaction
    /// timeout or the frame-end timeout.
    /// </summary>
    private bool _waitingResp = false;

    /// <summary>
    /// The name for a protocol instance. This is supposedly equal to
    /// the string by whatich the protocols can be pulled from
    /// ProtocolFactory.
    /// </summary>
    public override string Name { get => TransparentProtocolName; }
    /// <summary>
    /// Returns the configured value of transaction timeout in milliseconds
    /// </summary>
    public int TimeoutInterval { get => _cfgTrnTimeoutMs; set => _cfgTrnTimeoutMs = value; }

    /// <summary>
    /// Transaction timeout in milliseconds
    /// </summary>
    private int _cfgTrnTimeoutMs = cDefaultTransactionTimeoutMs;
    /// <summary>
    /// Guards _totalRcvdDataBuf and _lastRecvdSomething, which the receive side writes in
    /// ProcessDataBuffer while ExecuteTransactionItem reads them in its wait loop.
    /// </summary>
    protected Mutex _recvMutex = new Mutex();
    /// <summary>
    /// Used for detecting frame ends with ctrans protocol. A way to detect the end
    /// of incoming data. Helps ast identifying a string sent by EOL-terminated textprotocol
    /// right away and not waiting the whole timeout period.
    /// </summary>
    private System.DateTime _lastRecvdSomething = System.DateTime.Now;

    protected List<byte> _totalRcvdDataBuf = new List<byte>();

    public ProtocolTransparent(Dictionary<string, string> settings)
    {
      // cDefaultTransactionTimeoutMs (2500 ms) is passed as the default value for the trntmo
      // setting.
      _cfgTrnTimeoutMs = FlexSettings.GetIntWithDefaultValue(settings,
        csParameterTrnTimeout, cDefaultTransactionTimeoutMs);
    }

    /// <summary>
    /// The unique method to grab the incoming data buffer from protocol. This method
    /// is invoked each time the object recognises the flow of unprocessed received data.
    /// The raw data buffer where all the AL (raw) data has been placed is forwarded to
    /// the upstream as a transaction item. Here the shared data lcok is the example of what
    /// should be pruned to make the code more readable :)
    /// </summary>
    public override void ProcessDataBuffer()
    {
      //Parse the incoming data and form a transaction item out of it
      _recvMutex.WaitOne();
      //Mark the time for detecting ctransparent-protocol frames elsewhere
      _lastRecvdSomething = System.DateTime.Now;

      // The pending bytes are moved, not copied: clearing the receive buffer keeps the next call
      // from appending them a second time.
      _totalRcvdDataBuf.AddRange(_receivedDataBuffer);
      _receivedDataBuffer.Clear();

      //Signal to the worker queue that it's time to process the incoming data
      MarkUpStreamEventSeen();
      _recvMutex.ReleaseMutex();
    }

    /// <summary>
    /// Builds a textual twansaction item base upon the binary trn item. (The proper
    /// format of a trn item doesn#t seem to be becoming clear.)
    /// </summary>
    /// <param name="ti"></param>
    /// <returns></returns>
    public static TextTransactionItem ReturnTextTransactionItem(TransactionItem ti)
    {
      TextTransactionItem txt = new TextTransactionItem();
      TextTransactionItem inTxt = ti.GetOriginalTextTransaction(); 

      //A bit of a hack (thinking)
      txt.protocol = TransparentProtocolName;
      if (inTxt != null)
      {
        txt.operation = inTxt.operation;
        txt.protocol = inTxt.protocol;
        txt.network = inTxt.network;
      }

      // The operation name from this switch overrides the original text item. Types not listed
      // keep the original operation, which is null when there is no original.
      switch (ti.OperType)
      {
        case TransactionItem.trnOperType.GET: txt.operation = "GET"; break;
        case TransactionItem.trnOperType.SET: txt.operation = "SET"; break;
        case TransactionItem.trnOperType.VALUE: txt.operation = "VALUE"; break;
        case TransactionItem.trnOperType.PING: txt.operation = "PING"; break;
        case TransactionItem.trnOperType.STATUS: txt.operation = "STATUS"; break;
        case TransactionItem.trnOperType.TRANSP: txt.operation = "TRANSP"; break;
      }

      return txt;
    }

    /// <summary>
    /// Just this necessary private routine for filling the trnitemlist.
    /// All this not reviewed! The first code parts is copy and pasted from
    /// the NMS protocol and modified slightly. All this together smells funny.
    /// </summary>
    /// <param name="tti"></param>
    /// <param name="bda"></param>
    /// <param name="trnItem"></param>
    /// <param name="trnItemList"></param>
    /// <param name="defaultFrom"></param>
    /// <param name="defaultTo"></param>
    private static void _AddToTrnList(ref TextTransactionItem tti,
    ref BinaryDataAtom bda,
    ref TransactionItem trnItem,
    ref List<TransactionItem> trnItemList, //The trn item list is the return value...
    bool defaultFrom, bool defaultTo)
    {
      // This may set trnItem to null through the ref parameter, and then nothing is added to the
      // list.
      TransactionFactory.PostApplyCommonData(ref bda, ref trnItem);
      if (trnItem != null)
      {
        trnItem.OptDelayMs = bda.OptDelayMs;
        // A zero timeout in the text content leaves the item's own timeout unchanged.
        if (tti.Content.timeoutms != 0) trnItem.TimeoutMs = tti.Content.timeoutms;

        int bdaDlen = 0;
        if (bda.Data != null) bdaDlen = bda.Data.Count;
        // Substring(0, 3) requires the item type text to be at least three characters long.
        Trace.Debug("[ProtTransp].AddToTrnLst " + trnItem.GetTransactionItemTypeAsText().Substring(0, 3) +
          "  " + trnItem.GetTrnItemOperTypeAsText() + "  dId=" + bda.DataId + " dLen=" + bdaDlen);

        trnItemList.Add(trnItem);
      }
    }

    /// <summary>
    /// Create all transaction items.
    /// </summary>
    /// <param name="tti"></param>
    /// <param name="bdaList"></param>
    /// <param name="trnItemList"></param>
    /// <returns></returns>
    public static List<TransactionItem> CreateMultipleTrnItems(
      TextTransactionItem tti, ref TransactionDataList bdaList,
      ref List<TransactionItem> trnItemList
    )
    {
      TextTransactionItem.trnType TrnType = tti.GetTextTransactionItemType();

      bool bUseDefaultFrom = false, bUseDefaultTo = false;
      string frombase = "", tobase = "";
      BinaryDataAtom curBda = null;
      TransactionItem curTi = null;

      Trace.Debug("ProtTransp.CMTI inCnt=" + bdaList.Count);
      if (TrnType == TextTransactionItem.trnType.GET ||
          TrnType == TextTransactionItem.trnType.PING ||
          TrnType == TextTransactionItem.trnType.WINK ||
          TrnType == TextTransactionItem.trnType.IDENTITY ||
          TrnType == TextTransactionItem.trnType.VALUE ||
          TrnType == TextTransactionItem.trnType.TRANSP ||
          TrnType == TextTransactionItem.trnType.SET)
      {
        frombase = tti.fromdevice;
        tobase = tti.todevice;
      }

      int cnt = bdaList.Count;
      for (int iLoopidx = 0; iLoopidx < cnt; iLoopidx++)
      {
        curBda = bdaList.GetAt(iLoopidx);
        bUseDefaultFrom = string.IsNullOrEmpty(curBda.OvrdFrom);
        bUseDefaultTo = string.IsNullOrEmpty(curBda.OvrdTo);

        // Each atom yields at most one item. When no common-operation item is returned, a
        // GenericRequest is added instead and curTi is cleared, so the following block does not
        // add it a second time.
        curTi = TransactionFactory.CheckCommonOperationBTrnItem(ref tti, ref curBda);
        if (curTi == null)
        {
          curTi = new GenericRequest();
          _AddToTrnList(ref tti, ref curBda, ref curTi, ref trnItemList, bUseDefaultFrom, bUseDefaultTo);
          curTi = null;
        }
        if (curTi != null)
        {
          _AddToTrnList(ref tti, ref curBda, ref curTi, ref trnItemList, bUseDefaultFrom, bUseDefaultTo);
        }
      }

      // Items are appended to the list passed in, and that same list is returned.
      return trnItemList;
    }

    /// <summary>
    /// Use the configured send function to push out the given frame
    /// </summary>
    /// <param name="refObject"></param>
    /// <param name="sendFunction"></param>
    /// <param name="bda"></param>
    public void SendFrame(object refObject, TransactionItem.sendData sendFunction, BinaryDataAtom bda)
    {
      List<byte> sendRaw = new List<byte>();
      // bda.Data must not be null. The bytes are copied into a new list before being passed to the
      // send function.
      sendRaw.AddRange(bda.Data);
      if (sendFunction != null)
      {
        sendFunction(refObject, sendRaw);
      }
      else
      {
        // With neither a send function nor a default one, the frame is not sent and no error is
        // raised.
        if (_defaultSendFunc != null) _defaultSendFunc(refObject, sendRaw);
      }
    }

    /// <summary>
    /// This is the main transaction cycle in protocol handling framework:
    /// The generation of outgoing data by the protocol instance is done at first.
    /// Then the 
    /// (1) Wait to give the peer/partner time to send us some respone...
    /// (2) Timeout, toggle the flag to break the wait loop
    /// (3) Detect incoming data during the wait cycle, mark it used by
    /// counting size of the data inserted to the incoming buffer...
    /// (4) Return then a new transaction item with the detected data
    /// </summary>
    /// <param name="iJobId"></param>
    /// <param name="ti"></param>
    /// <returns></returns>
    public override TransactionItem ExecuteTransactionItem(int iJobId, TransactionItem ti)
    {

      Response r = null;

      if (ti.GetTransactionItemType() == TransactionItem.trnType.REQUEST ||
         ti.GetTransactionItemType() == TransactionItem.trnType.UNSPECIFIED)
      {
        // Bytes left over from an earlier transaction are dropped before sending, so the response
        // only carries data received after this point.
        _recvMutex.WaitOne();
        _totalRcvdDataBuf.Clear();
        _recvMutex.ReleaseMutex();

        Request req = (Request)ti;
        //If  the given timeout is non-existing replace it with the default one.
        //Get the worker timeout for starters, as we may not have reasonable timeout defined
        //in the data atom...
        if (req.TimeoutMs <= 0) req.TimeoutMs = _cfgTrnTimeoutMs;
        Trace.Debug("ProtTrp.ETrI v " + GetMediaTraceName() + " CETI #" +
          iJobId + " starts  RTmo=" + req.TimeoutMs + " ms");

        BinaryDataAtom bda = null;
        // Data is sent, and frame-end detection is enabled, only when the transaction holds
        // exactly one atom. With zero or several atoms nothing is sent and the loop runs until the
        // full timeout.
        if (ti.TrnData.Count == 1)
        {
          bda = ti.TrnData.GetAt(0);
        }
        // The request timeout is saved here and put back after the wait, because a per-atom
        // timeout may overwrite req.TimeoutMs for this one transaction.
        int transactionTimeout = req.TimeoutMs;
        if (bda != null)
        {
          // A per-atom timeout only applies when it is above 0 and below 600000 ms (ten minutes).
          // Otherwise the request or configured timeout stays in force.
          if ((bda.TrnTimeoutMs > 0) && (bda.TrnTimeoutMs < 600000))
            req.TimeoutMs = bda.TrnTimeoutMs;
          SendFrame(ti, ti.GetSendFunction(), bda);
        }

        _waitingResp = true;
        System.DateTime timeStart = System.DateTime.Now;
        // Resetting the last-receive time to the start time keeps the frame-end check disarmed
        // until bytes arrive at least 1 ms after the start. For example, with a 50 ms frame-end
        // timeout and the last byte at 120 ms, the loop stops at about 170 ms.
        _lastRecvdSomething = timeStart;
        System.DateTime timeNow = timeStart;
        int trnDurationMs = 0;
        while (_waitingResp)
        {
          timeNow = System.DateTime.Now;
          System.TimeSpan tspan = timeNow.Subtract(timeStart);
          // The cast truncates, so 2500.9 ms counts as 2500 and the timeout needs a strictly
          // greater value.
          trnDurationMs = (int)tspan.TotalMilliseconds;
          //Measure the transaction time out
          if (trnDurationMs > req.TimeoutMs)
          {
            _waitingResp = false;
          }

          //NOTE: This has to put after the transaction start time noting!

          //Measure the framend timeout if it has a positive value
          if (bda != null && bda.TranspFrameEndTmoMs > 0)
          {
            _recvMutex.WaitOne();

            System.TimeSpan tsLastReceived = _lastRecvdSomething.Subtract(timeStart);

            //This data frame -variable has to be initialized
            //First convert the terminal timeout time to an absolute measurement
            if (tsLastReceived.TotalMilliseconds >= 1)
            {
              System.TimeSpan tsLastRecvdNow = timeNow.Subtract(_lastRecvdSomething);
              if (tsLastRecvdNow.TotalMilliseconds > bda.TranspFrameEndTmoMs)
              {
                _waitingResp = false;
              }
            }
            _recvMutex.ReleaseMutex();
          }
          // The 5 ms poll means both the transaction timeout and the frame-end timeout can overrun
          // by roughly one poll period.
          Thread.Sleep(5);
        }

        //Copy the data to the new data atom.
        _recvMutex.WaitOne();
        int sz = _totalRcvdDataBuf.Count;
        BinaryDataAtom BDADATA = new BinaryDataAtom(bda);
        BDADATA.SetData(_totalRcvdDataBuf);
        BDADATA.TrnDurationMs = trnDurationMs;
        if (bda != null) bda.TrnDurationMs = trnDurationMs;
        _recvMutex.ReleaseMutex();

        Trace.Debug("ProtTrp.ETrI * " + GetMediaTraceName() + " CETI #" +
          iJobId + " completes. Rcvd " + sz + " bytes upstrm");
        req.TimeoutMs = transactionTimeout;

        //Now we have incoming data in the data atom, so we send it upstream
        //for further analysis
        r = new Response(req);
        r.TrnData.Add(BDADATA);

        req.DoneOK = true;
        r.DoneOK = true;

        //This is a bit tricky: The original (text) transaction item has to be
        //delivered to the callee>>The answer has to be transported back to the
        //original asker. (ie. datalink of the TCP-connection)
        //Let's do that through reference stored in the new response packet...
        r.SetOriginalTextTransaction(ti.GetOriginalTextTransaction());
        r.SetWorkQueueId(req.GetWorkQueueId());
        r.SetIndataListBuffer(_totalRcvdDataBuf);
        // The response goes upstream through this callback and is also returned to the caller.
        MakeCallBack(IProtocol.cbType.RECEIVE_TRN_ITEM, r);

      }//if (ti.GetTransactionItemType() == TransactionItem)
      else
      {
        Trace.Debug("ProtTrp.ETrI v " + GetMediaTraceName() + 
          " sending DOWNSTREAM non-req jobId=" + iJobId);
        // Non-request items are pushed downstream right away with no wait for a reply, and null is
        // returned.
        ti.CallSendFunction(ti.GetRefObject(), ti.GetIndataListBuffer());
        ti.DoneOK = true;
        r = null;
      }
      return r;
    }

    /// <summary>
    /// Indicating that this protocol instance is not forming text/ascii frames
    /// </summary>
    /// <returns></returns>
    public override bool IsTextProtocol()
    {
      // The transparent protocol does no text framing.
      return false;
    }
  }
}
