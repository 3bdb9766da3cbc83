/*
 * Defines an abstract byte-stream connection and a static factory that turns connection text into
 * one of three concrete media classes. The factory normalizes the text, matches it against a regex
 * built around a media list, parses key/value parameters, builds the connection and copies an
 * identifier, a timeout and the prefix/suffix handshake settings onto it. The base class wraps the
 * subclass's raw open, read, write and close with locking and tracing. It also runs an optional
 * handshake after opening and before closing, and sets the event handler aside while that
 * handshake runs. It keeps a mutex-guarded exception counter and one lock-guarded event callback,
 * and offers a scan of the first inbound bytes for an identifier between a start and an end
 * matcher.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using App.Resources;
using App.Contracts;
using App.Pipes;
using CommandArguments;

namespace Messaging
{
  /// <summary>
  /// Subclasses supply the transport through the abstract members.
  /// ConnectionFactory.CreateConnection builds instances and fills the handshake fields, which Open
  /// and Close2 read later.
  /// </summary>
  public abstract class ConnectionBase
  {
    public const string cRVCID_NAME="rvcid";
    public const string cCONNTMO_NAME="conntmo";
    public const string cCONNPREFIXTYPE_NAME="prefixtype";
    public const string cCONNPREFIX_NAME="prefix";
    public const string cCONNPREFIX_RES_NAME="prefix_res";
    public const string cCONNSUFFIXTYPE_NAME="suffixtype";
    public const string cCONNSUFFIX_NAME="suffix";
    public const string cCONNSUFFIX_RES_NAME="suffix_res";
    protected string _connectionString=String.Empty;
    public enum ConnectionEvent{CONNECTED,RX_BYTES,TX_BYTES,DISCONNECTED,EXCEPTION,RX_EXCEPTION,TX_EXCEPTION,CONNECTION_LOST,UPSTREAM_RVCID_RCVD};
    public delegate void ConnectionEventHandler(Object ADevice,ConnectionEvent AEvent);
    /// <summary>
    /// The single event callback. RaiseEvent invokes it under _callBackLock, RunHandshake parks it
    /// in _restingEventH while it runs, and Close2 sets it to null, so a handler must be set again
    /// after each close.
    /// </summary>
    protected ConnectionEventHandler eventH;
    protected ConnectionEventHandler _restingEventH;
    /// <summary>
    /// Counter of reported exceptions. ReportException, GetExceptionCount and ResetExceptionCount
    /// go through AddToSumSafe, while Open and RunHandshake set it to zero directly.
    /// </summary>
    protected int _exceptionCount;
    /// <summary>
    /// Serializes every AddToSumSafe call; it is created unowned.
    /// </summary>
    protected System.Threading.Mutex _safeAddToSumMutex= new System.Threading.Mutex(false);
    protected Object _callBackLock=new Object();
    /// <summary>
    /// Cached identity text, built on demand by BuildUniqueMci and used in log and trace lines.
    /// </summary>
    public string UniqueMCI=StringTable.GetString5();
    /// <summary>
    /// Upper limit on how many bytes of each write WriteTraced renders into the trace; ReadTraced
    /// traces every byte it reads.
    /// </summary>
    public int maxTraceHLen=1000;
    /// <summary>
    /// Set by the factory from the parameters, and replaced by ScanForCid when an inbound
    /// identifier is found.
    /// </summary>
    public string RVCID=StringTable.GetString5();
    public string CONNPREFIX =StringTable.GetString5();
    public string CONNPREFIX_RES=StringTable.GetString5();
    public string CONNPREFIX_TYPE=StringTable.CachedString836();
    public string CONNSUFFIX=StringTable.GetString5();
    public string CONNSUFFIX_RES=StringTable.GetString5();
    public string CONNSUFFIX_TYPE=StringTable.CachedString836();
    /// <summary>
    /// Rebuilt by RunHandshake for each expect phase and fed one received byte at a time.
    /// </summary>
    public WordMatcher CONNPfxSfxExpectMatcher;
    /// <summary>
    /// Deadline for the expect loop in RunHandshake; Open and Close2 also pass it as the timeoutMs
    /// argument.
    /// </summary>
    public int CONNPfxSfxTimeoutMs=5000;
    public const string cCidMagicWordStart = "+CID.";
    public const string cCidMagicWordEnd = ".DIC+";
    public const int cCidBufferSize = 128;
    /// <summary>
    /// Holds at most the first 128 inbound bytes. cidBytesRead is the fill count and cidStartIndex
    /// the position just after the start match, both set by ScanForCid. Nothing in this class
    /// clears them, so the scan works once per instance.
    /// </summary>
    protected byte[] cidBuffer = new byte[cCidBufferSize];
    protected int cidBytesRead = 0;
    protected int cidStartIndex=-1;
    protected int cidEndIndex=-1;
    /// <summary>
    /// ScanForCid calls both matchers, so they must be assigned before it runs on inbound data.
    /// </summary>
    protected WordMatcher cidWordMatchStart;
    protected WordMatcher cidWordMatchEnd;
    protected bool cidStartReceived=false;
    protected bool cidEndReceived=false;
    protected long totalBytesRead;

    public abstract string GetHost();
    public abstract string GetEndpoint();
    public abstract bool IsReady();
    public abstract bool HasData();
    public abstract bool IsOpen();
    /// <summary>
    /// The Raw members are the transport primitives. Open, Close2, WriteTraced and ReadTraced are
    /// the callers in this class and add the locking and tracing around them.
    /// </summary>
    protected abstract void OpenRaw();
    protected abstract void WriteRaw(byte[] buffer, int offset, int count);
    protected abstract int ReadRaw(byte[] buffer, int offset, int count);
    protected abstract void CloseRaw();
    protected abstract void ApplyTimeout(int timeout);
    protected abstract void ApplyRetryLimit(int retryLimit);
    /// <summary>
    /// Receives the media type and parsed parameters from ParseConnectionString.
    /// </summary>
    protected abstract void ApplyTargetConfig(string mediaType, Dictionary<string,string> parameters);

    //convert event to its text
    public string GetEventText(ConnectionEvent connectionEvent) {switch(connectionEvent)
    {
      case ConnectionEvent.CONNECTED: return (StringTable.CachedString809());
      case ConnectionEvent.RX_BYTES: return(StringTable.CachedString810());
      case ConnectionEvent.TX_BYTES: return(StringTable.CachedString811());
      case ConnectionEvent.DISCONNECTED: return(StringTable.CachedString812());
      case ConnectionEvent.EXCEPTION: return(StringTable.CachedString813());
      case ConnectionEvent.RX_EXCEPTION: return(StringTable.CachedString814());
      case ConnectionEvent.TX_EXCEPTION: return(StringTable.CachedString815());
      case ConnectionEvent.CONNECTION_LOST: return(StringTable.CachedString816());
      case ConnectionEvent.UPSTREAM_RVCID_RCVD: return(StringTable.CachedString817());
    // Any value outside the listed members falls to this default text.
    default: return(StringTable.CachedString818());}}
  /// <summary>
  /// Returns the identifier as it stands now, which is the factory's value until ScanForCid
  /// replaces it.
  /// </summary>
  public  string GetRvcid()
   {return RVCID;}

/// <summary>
/// Looks for an identifier at the start of an inbound stream, one byte at a time, across calls.
/// Each byte is appended to cidBuffer. Bytes go to the start matcher until it reports a match, and
/// to the end matcher after that. On the end match, UTF-8 decoding runs over the bytes from
/// cidStartIndex to the current count, less the end matcher's parameterless A() value, and the
/// result goes into RVCID.
/// </summary>
protected void ScanForCid(byte[] data) {
  bool matched=false;//whether we matched beginning or end

  // Outbound connections skip the scan entirely, and so do inbound ones once 127 bytes are
  // buffered. Inside one call, the inner check still lets the buffer fill to 128. Example: with
  // 100 bytes buffered and a 50-byte chunk, 28 bytes are stored and the other 22 are ignored.
  if(!ConnectionOutBound &&(cidBytesRead<(cCidBufferSize-1))) {
    for(int index=0;index<data.Length;index++) {
      if(cidBytesRead<cCidBufferSize) {
        cidBuffer[cidBytesRead++]=data[index];
        if(!cidStartReceived) {//if no "start" then looking for the start and counting bytes received - if we receive 128 bytes and no end sequence then reset and start looking for the start sequence again
          matched=cidWordMatchStart.A(data[index]);
          if(!cidStartReceived) {//start not received
            if(matched) {//and this matched a start item
              Logger.g(StringTable.CachedString819()+GetEndpoint()+StringTable.CachedString820());
              cidStartReceived=true;//set a flag
              // cidBytesRead was already incremented, so this is the index just after the byte
              // that completed the start match.
              cidStartIndex=cidBytesRead;
            }
          }//else code will drop down to below and we'll be "under way"
        }else {
          matched=cidWordMatchEnd.A(data[index]);
          if(!cidEndReceived) {//no end received
            if(matched) {//got an end pattern
              Logger.g(StringTable.CachedString819()+GetEndpoint()+StringTable.CachedString821());
              //now we have the start and end sequence in the buffer - let's try to extract them and produce the RVCID
              string rvcid=System.Text.Encoding.UTF8.GetString(cidBuffer, cidStartIndex, (cidBytesRead-cidStartIndex-cidWordMatchEnd.A()) );
              RVCID=rvcid;
              // After this only the buffering continues; the end matcher is still called, but its
              // result no longer changes anything.
              cidEndReceived=true;//this shuold stop this code as it is not needed anymore
              cidEndIndex=index;
              Logger.g(StringTable.CachedString819()+GetEndpoint()+StringTable.CachedString822()+rvcid+StringTable.GetString21());
            }
          }
        }
      }
    }
  }}
 /// <summary>
 /// Builds the identity once. It takes the host in lower case with one substitution applied, then a
 /// separator when something is already present, then the endpoint with the same substitution. A
 /// null host or endpoint is left out. The result is cached in UniqueMCI and rebuilt only when that
 /// is null or empty.
 /// </summary>
 public string BuildUniqueMci()
    {
      if(String.IsNullOrEmpty(UniqueMCI))
      {
      UniqueMCI=StringTable.GetString5();
      if(GetHost()!=null) {UniqueMCI=UniqueMCI+GetHost().ToLower().Replace(StringTable.GetString35(),StringTable.CachedString823());}
      if(GetEndpoint()!=null) {if(!String.IsNullOrEmpty(UniqueMCI)) {UniqueMCI=UniqueMCI+StringTable.GetString234();} UniqueMCI=UniqueMCI+GetEndpoint().Replace(StringTable.GetString35(),StringTable.CachedString823());}
    }
    return (UniqueMCI);}
  
  //--------------------------------------------------------------------------------------------------------------------------------
  //                SAFE ADD TO SUM
  //--------------------------------------------------------------------------------------------------------------------------------
	public int AddToSumSafe(ref int sum, int addend, int divisor)
  {
    // Waits up to 10 seconds for the mutex. On timeout the sum is untouched, a message goes to
    // Logger and 0 is returned.
    bool acquired=_safeAddToSumMutex.WaitOne(10000,false);
    int result=0;
    if(acquired)
    {
      // Arguments choose the mode. Addend 0 with a divisor above 99000 resets the sum to 0 and
      // returns 0, divisor 1 returns the new sum, and divisor 0 only adds and returns 0. Example:
      // with sum 4, (0,1) returns 4, (1,0) makes it 5 and returns 0, and (0,999999) sets it to 0.
      sum+=addend;
      if((addend==0)&&(divisor>99000)) {sum=0;}
      else {if(divisor>0)
      {
        // Integer division, so with sum 7 and divisor 2 the result is 3.
        result=sum/divisor;
      }}
      
      // Released only on the acquired path, because a Mutex can be released only by the thread
      // that owns it.
      _safeAddToSumMutex.ReleaseMutex();
    }
    else {Logger.D(StringTable.CachedString824());}
    return(result);}
  //--------------------------------------------------------------------------------------------------------------------------------
  //    	THROW EXCEPTION
  //--------------------------------------------------------------------------------------------------------------------------------
	public  void RaiseException()
  {
    // Reports a generic EXCEPTION event with the table message.
    ReportException(ConnectionEvent.EXCEPTION,StringTable.GetString5());}
  /// <summary>
  /// Reads the count before incrementing, so the logged number leaves out this report: the first
  /// report logs 0 and leaves the counter at 1. The read and the increment are separate mutex
  /// sections, so concurrent reports can log the same count.
  /// </summary>
  public  void ReportException(ConnectionEvent connectionEvent, string message)
  {
		int count=AddToSumSafe(ref _exceptionCount,0,1);
		Logger.E(StringTable.CachedString825()+BuildUniqueMci()+StringTable.CachedString826()+count.ToString()+StringTable.GetString35()+((int)connectionEvent).ToString()+StringTable.GetString35()+message);
    AddToSumSafe(ref _exceptionCount,1,0);
    // Goes to the handler under _callBackLock. If none is set, including while RunHandshake has it
    // parked, only a log line is written.
    RaiseEvent(connectionEvent);
  }
  //--------------------------------------------------------------------------------------------------------------------------------
  //    	GET EXCEPTION COUNT
  //--------------------------------------------------------------------------------------------------------------------------------
	public int GetExceptionCount()
  {
		// Divisor 1 makes AddToSumSafe return the sum unchanged.
		return AddToSumSafe(ref _exceptionCount,0,1);}
  //--------------------------------------------------------------------------------------------------------------------------------
  //    	RESET EXCEPTION COUNT
  //--------------------------------------------------------------------------------------------------------------------------------
	public  void ResetExceptionCount()
  {
		Logger.H(StringTable.CachedString827()+BuildUniqueMci()+StringTable.CachedString828());
		// A zero addend with divisor 999999 takes AddToSumSafe's reset branch.
		AddToSumSafe(ref _exceptionCount,0,999999);}  
  //--------------------------------------------------------------------------------------------------------------------------------
  //               FIRE EVENT
  //--------------------------------------------------------------------------------------------------------------------------------
  public  void RaiseEvent(ConnectionEvent connectionEvent)
  {lock(_callBackLock)
  {if(eventH!=null) {eventH(this,connectionEvent);} else {Logger.e(StringTable.CachedString829()+connectionEvent.ToString()+StringTable.CachedString830()+GetHost()+StringTable.GetString35()+GetEndpoint());}}}
  //--------------------------------------------------------------------------------------------------------------------------------
  //               SET CALLBACK
  //--------------------------------------------------------------------------------------------------------------------------------
  public  void SetEventHandler(ConnectionEventHandler handler)
  {lock (_callBackLock) {eventH=handler;}}
  //--------------------------------------------------------------------------------------------------------------------------------
  //               HAS CALLBACK
  //--------------------------------------------------------------------------------------------------------------------------------
  public bool HasEventHandler()
  {bool hasHandler=false;
  // Reads under the same lock that SetEventHandler, RaiseEvent and RunHandshake use, so a parked
  // handler reads as absent.
  lock(_callBackLock) {hasHandler=(eventH!=null);}
  return(hasHandler);}
  //--------------------------------------------------------------------------------------------------------------------------------
  //               SET ConnectionString
  //--------------------------------------------------------------------------------------------------------------------------------
  public  void SetConnectionString(string connectionString)
  {
    // Only stores the text; unlike ParseConnectionString, it applies no configuration.
    _connectionString=connectionString;
  }
   public string GetConnectionString()
  {
    return(_connectionString);
  }

  /// <summary>
  /// Runs one prefix or suffix exchange: it may write sendText, then it may wait for expectText. It
  /// returns true when there is nothing to expect, or when the matcher reports a match before
  /// CONNPfxSfxTimeoutMs passes, and false on timeout. Open and Close2 decide what to do with a
  /// false result.
  /// </summary>
  public  bool RunHandshake(string stage, string flowType,string sendText, string expectText, int timeoutMs)
  {//resting event handler to remove events from firing in callback
   //we are sending ack and the counterpart responds with a byte - give it slim chance to actually respond
   //if counterpart sends another byte by itself then we will catach it here thinking it is reply to our 'expect string'
    bool success=true;
    // An empty flow type, or this one value, skips the whole exchange and leaves the handler in
    // place.
    if(String.IsNullOrEmpty(flowType)||(flowType==(StringTable.CachedString831()))) {return(true);}
    // With the handler parked, events raised during the exchange take RaiseEvent's no-handler
    // branch, so the handshake bytes are not passed on to the handler.
    lock(_callBackLock) {_restingEventH=eventH; eventH=null;}
    System.Threading.Thread.Sleep(10);

    //SEND A DATAUM FROM SENDING SET
    if(sendText.Length>0)
    {Logger.H(StringTable.CachedString832()+GetHost()+StringTable.GetString234()+GetEndpoint()+StringTable.CachedString833()+stage+StringTable.CachedString834());
      // Writes go through SendUnchecked, which does not check IsOpen. One flow type converts the
      // text with BinaryCodec.a. One applies four text substitutions and sends a second fixed
      // string as a separate write. Two others apply the same substitutions without the extra
      // write. Any other flow type sends nothing.
      _exceptionCount=0;
      string payload=sendText;
      if(flowType==(StringTable.CachedString835()))
      {SendUnchecked(new List<byte>(BinaryCodec.a(payload)));
      }else {if(flowType==(StringTable.CachedString836()))
      {payload=payload.Replace(StringTable.CachedString837(),StringTable.GetString131()).Replace(StringTable.CachedString838(),StringTable.GetString131()).Replace(StringTable.CachedString839(),StringTable.CachedString840()).Replace(StringTable.CachedString841(),StringTable.GetString215());
       SendUnchecked(new List<byte>(System.Text.Encoding.UTF8.GetBytes(payload)));
       SendUnchecked(new List<byte>(System.Text.Encoding.UTF8.GetBytes(StringTable.GetString131())));
      }else{ if((flowType==(StringTable.CachedString842()))||(flowType==(StringTable.CachedString843())))
      {payload=payload.Replace(StringTable.CachedString837(),StringTable.GetString131()).Replace(StringTable.CachedString838(),StringTable.GetString131()).Replace(StringTable.CachedString839(),StringTable.CachedString840()).Replace(StringTable.CachedString841(),StringTable.GetString215());
       SendUnchecked(new List<byte>(System.Text.Encoding.UTF8.GetBytes(payload)));
      }}}
      System.Threading.Thread.Sleep(5);
    }

    //EXPECT BACK A RESPONSE
    if((expectText.Length>0)&&(timeoutMs>0))
    {Logger.H(StringTable.CachedString832()+GetHost()+StringTable.GetString234()+GetEndpoint()+StringTable.CachedString833()+stage+StringTable.CachedString844());
      // From here success depends on a match. For the three text flow types, the expected text
      // goes through the same four substitutions as the sent text, so both are written the same
      // way.
      success=false;
      string expected=expectText;
      if((flowType==(StringTable.CachedString842()))||(flowType==(StringTable.CachedString836()))||(flowType==(StringTable.CachedString843()))) {expected=expected.Replace(StringTable.CachedString837(),StringTable.GetString131()).Replace(StringTable.CachedString838(),StringTable.GetString131()).Replace(StringTable.CachedString839(),StringTable.CachedString840()).Replace(StringTable.CachedString841(),StringTable.GetString215());}
      // The matcher is built per flow type, in the same groups as the send branches.
      if(flowType==(StringTable.CachedString835())) {CONNPfxSfxExpectMatcher=new WordMatcher(BinaryCodec.a(expected));}
      else if((flowType==(StringTable.CachedString843()))||(flowType==(StringTable.CachedString842()))) {CONNPfxSfxExpectMatcher=new WordMatcher(expected);}
      else if(flowType==(StringTable.CachedString836())) {CONNPfxSfxExpectMatcher=new WordMatcher(expected);}

      //EXPECT IN CALLER WAIT UPTO 5 SEC
      byte[] readBuffer=new byte[2];
      int elapsedMs=0; System.DateTime started=DateTime.Now; int readCount=0;
      do{
          if(HasData())
          {
            // One byte per pass, so the matcher sees the stream in order and reading stops right
            // after the matching byte, leaving later bytes for the normal reader.
            readCount=this.ReadTraced(readBuffer,0,1);
            if((readCount>0) && (CONNPfxSfxExpectMatcher.A(readBuffer[0]))) {success=true;}
          }
          elapsedMs=(Int32)DateTime.Now.Subtract(started).TotalMilliseconds;

          // Sleeps 1 ms only when the last read returned nothing and time remains; readCount keeps
          // its value between passes.
          if((readCount==0)&&(success==false)&&(elapsedMs<CONNPfxSfxTimeoutMs))
          {
            System.Threading.Thread.Sleep(1);
          }
      }while((elapsedMs<CONNPfxSfxTimeoutMs)&&(success==false));

    }
    //restore delegate base
    lock(_callBackLock) {eventH=_restingEventH; _restingEventH=null;}
    // The handler parked at the start is restored just above, so events flow again once this
    // returns.
    return(success);}

  // OPEN - CLOSE function for all conns to Connection Implementor - open is when needed
  private readonly Object _openCloseLock=new Object();
  /// <summary>
  /// Serializes WriteTraced, so the trace line and raw write of one call stay together and writes
  /// from different threads don't interleave.
  /// </summary>
  private readonly Object _writeLock=new Object();
  /// <summary>
  /// While true, ScanForCid does nothing. Set it to false for an inbound connection that should
  /// read an identifier.
  /// </summary>
  public bool ConnectionOutBound=true;
  /// <summary>
  /// Time of the last successful open; MinValue while closed or after OpenRaw fails to open.
  /// </summary>
  public DateTime DtOpened=DateTime.MinValue;
  public void Open()
  {
    // Open and Close2 share this lock. Close2, called from inside Open on handshake failure,
    // re-enters it on the same thread, which a C# lock allows.
    lock(_openCloseLock)
    {
      Logger.H(StringTable.CachedString845()+GetHost()+StringTable.GetString234()+GetEndpoint());
     _exceptionCount=0;

    // An already-open connection gets neither a raw open nor a prefix exchange.
    if (IsOpen()==false)
    {
      OpenRaw();
      // if opened then send pre-notification string if any
      if (IsOpen()) {DtOpened=DateTime.Now;
        // A failed prefix exchange closes the connection, which also runs the suffix exchange, and
        // then throws to the caller.
        if (RunHandshake(StringTable.CachedString846(),CONNPREFIX_TYPE,CONNPREFIX,CONNPREFIX_RES,CONNPfxSfxTimeoutMs)==false)
        {Close2();
          Logger.E(StringTable.CachedString847()+GetHost()+StringTable.GetString234()+GetEndpoint());
          throw (new Exception(StringTable.CachedString848()+GetHost()+StringTable.GetString234()+GetEndpoint()+StringTable.GetString21()));}}
      else {DtOpened=DateTime.MinValue;return;}
    }else{Logger.H(StringTable.CachedString845()+GetHost()+StringTable.GetString234()+GetEndpoint()+StringTable.CachedString849());}
  }}
  //-------------------------------------------------------------------------------------------------------
  //       CLOSES
  //-------------------------------------------------------------------------------------------------------
  public void Close2()
  {
    lock(_openCloseLock)
    {
      // if open then send the suffix string (if any) wait upto 5 sec for reply if flow requires it
      if (IsOpen()) {
        // The suffix exchange runs before CloseRaw, while the link is still up.
        Logger.H(StringTable.CachedString859()+GetHost()+StringTable.GetString234()+GetEndpoint()+StringTable.CachedString860()+CONNSUFFIX.Length.ToString());
        // A failed suffix exchange is only logged; the connection is closed anyway.
        if (RunHandshake(StringTable.CachedString861(),CONNSUFFIX_TYPE,CONNSUFFIX,CONNSUFFIX_RES,CONNPfxSfxTimeoutMs)==false) {Logger.e(StringTable.CachedString862()+GetHost()+StringTable.GetString234()+GetEndpoint()+StringTable.CachedString863());}
        CloseRaw();
         // Because eventH is cleared here, the caller must call SetEventHandler again before
         // events are delivered after a later Open.
         eventH=null; DtOpened=DateTime.MinValue;
      }
      else {Logger.H(StringTable.CachedString859()+GetHost()+StringTable.GetString234()+GetEndpoint()+StringTable.CachedString864());}
    }
  }
      //TIMEOUT MANIPULATIONS
    protected int _connectionTmoMs=0;
    /// <summary>
    /// Only stored and returned; the factory sets it from the parameters.
    /// </summary>
    public void SetConnectionTimeout(int timeoutMs) {_connectionTmoMs=timeoutMs;}
    public int GetConnectionTimeout() {return(_connectionTmoMs);}
    /// <summary>
    /// Both setters forward straight to the subclass.
    /// </summary>
    public void SetTimeout(int timeout) {ApplyTimeout(timeout);}
    public void SetRetryLimit(int retryLimit) {ApplyRetryLimit(retryLimit);}

  //PARSE CONNECTION STRING
  public void ParseConnectionString(string connectionString)
  {
    // Stored before validation, so it is kept even when the method throws.
    _connectionString=connectionString;
    string mediaType=ConnectionFactory.GetMediaType(connectionString);
    string parameterText=ConnectionFactory.GetMediaSubtype(connectionString);
    // Both the media type group and the parameter group of the factory regex must be non-empty;
    // otherwise a log line is written and an Exception is thrown.
    if(!String.IsNullOrEmpty(mediaType)&&!String.IsNullOrEmpty(parameterText))
    {
      Dictionary<string,string> parameters=ConnectionFactory.ParseParameters(parameterText);
      ApplyTargetConfig(mediaType,parameters);
      return;
    }
    Logger.E(StringTable.CachedString865()+connectionString+StringTable.GetString21());
    throw(new Exception(StringTable.CachedString866()+connectionString+StringTable.GetString21()));
  }

  //WRITE DATA
  public void SendBytes(List<byte> bytes) {if(IsOpen())  WriteTraced(bytes.ToArray(),0,(Int32)bytes.Count);}
  /// <summary>
  /// Writes with no IsOpen check; RunHandshake uses it, while SendBytes silently drops data when
  /// closed.
  /// </summary>
  private void SendUnchecked(List<byte> bytes) {WriteTraced(bytes.ToArray(), 0, (Int32)bytes.Count);}
  /// <summary>
  /// Reads one chunk of at most 255 bytes and appends only the bytes actually read. A
  /// TimeoutException is logged and leaves target unchanged, other exceptions propagate, and a
  /// closed connection adds nothing.
  /// </summary>
  public void ReceiveInto(List<byte> target)
  {if(IsOpen()) {try {byte[] buffer=new byte[255];int count=ReadTraced(buffer,0,buffer.Length);byte[] received= new byte[count];Array.Copy(buffer, received, count);target.AddRange(received);}catch(TimeoutException) {Logger.e(StringTable.CachedString850()+GetEndpoint());}}}


  /// <summary>
  /// Default hooks that return 0 or an empty list; subclasses can override them.
  /// </summary>
  public virtual int ProcessIncoming(List<byte> bytes) {return(0);}
  public virtual List<byte> ReadPending() {return(new List<byte>());}
  public virtual int GetPendingCount() {return(0);}

  /// <summary>
  /// The trace line and WriteRaw run together under _writeLock. The trace shows at most
  /// maxTraceHLen bytes, counted from the start of the buffer.
  /// </summary>
  public void WriteTraced(byte[] buffer, int offset,int count) {bool written=false;
    lock(_writeLock){written=true; Logger.c(StringTable.CachedString851()+BuildUniqueMci()+StringTable.CachedString852()+count.ToString(StringTable.CachedString853())+StringTable.CachedString854()+BinaryCodec.A(buffer,Math.Min(maxTraceHLen,count),StringTable.GetString35()));WriteRaw(buffer,offset,count);}
    if(written==false) {Logger.e(StringTable.CachedString855()+count.ToString()+StringTable.CachedString856());}
  }
  /// <summary>
  /// Reads are not locked, and only reads that return bytes are traced.
  /// </summary>
  public int ReadTraced(byte[] buffer, int offset,int count) {int read=ReadRaw(buffer,offset,count);if(read>0) {Logger.c(StringTable.CachedString857()+BuildUniqueMci()+StringTable.CachedString858()+read.ToString(StringTable.CachedString853())+StringTable.CachedString854()+BinaryCodec.A(buffer,read,StringTable.GetString35()));} return(read);}
   
  /// <summary>
  /// Protected, so only subclasses construct it.
  /// </summary>
  protected ConnectionBase() {}
}
  /// <summary>
  /// Turns connection text into connection objects: CreateConnection normalizes shorthand forms,
  /// matches mediaTypeRegExp and picks the class from the media type group.
  /// </summary>
  public static class ConnectionFactory
  {
    /// <summary>
    /// Returns the named group of the first match, or string.Empty when the regex does not match.
    /// </summary>
    private static string GetGroup(string input, string groupName,System.Text.RegularExpressions.Regex regex) {string value=string.Empty;
      System.Text.RegularExpressions.Match match=regex.Match(input);
      if(match.Success) {value=match.Groups[groupName].Value;}
      return(value);}

    public static string GetMediaType(string connectionString) {return(GetGroup(connectionString,StringTable.CachedString867(),mediaTypeRegExp));}
    public static string GetMediaSubtype(string connectionString) {return(GetGroup(connectionString,StringTable.CachedString868(),mediaTypeRegExp));}
    private static string mediaList=StringTable.CachedString898();
    /// <summary>
    /// The media list is spliced into the middle of the pattern; the same list appears in the error
    /// text when CreateConnection finds no match.
    /// </summary>
    private static System.Text.RegularExpressions.Regex mediaTypeRegExp = new System.Text.RegularExpressions.Regex(StringTable.CachedString899()+mediaList+StringTable.CachedString900());
    private static System.Text.RegularExpressions.Regex parametersRegExp = new System.Text.RegularExpressions.Regex(StringTable.CachedString901());
  
    /// <summary>
    /// Collects every key/value match in order, and a repeated key keeps its last value. Text with
    /// no match gives an empty dictionary.
    /// </summary>
    public static Dictionary<string,string> ParseParameters(string parameterText)
     {Dictionary<string,string> parameters= new Dictionary<string,string>();
      for(System.Text.RegularExpressions.Match match=parametersRegExp.Match(parameterText); match.Success; match=match.NextMatch())
      {string key=match.Groups[StringTable.StringAt496()].Value;
       if(parameters.ContainsKey(key)) {parameters[key]=match.Groups[StringTable.StringAt497()].Value;} else {parameters.Add(key, match.Groups[StringTable.StringAt497()].Value);}}
       return(parameters);}
  /// <summary>
  /// Returns how much shorter the text gets when each part is replaced; CreateConnection compares
  /// the result with 3 and 0.
  /// </summary>
  private static int CountOccurrences(string text, string part) {return(text.Length-text.Replace(part,StringTable.GetString5()).Length);}
  /// <summary>
  /// Normalization runs in a fixed order, each step working on the previous result: a
  /// case-insensitive prefix rewrite, a rewrite of text with a separator near the start, scheme
  /// prefixes for known leading forms, then bare host-with-optional-port detection. Only after that
  /// is the regex applied.
  /// </summary>
  public static ConnectionBase CreateConnection(string connectionString)//factory
  {
    string normalized=connectionString;
    int separatorIndex=-1;
    // A null argument is replaced with a table value, so the IndexOf calls that follow have a
    // string to work on.
    if(normalized==null) {normalized=StringTable.GetString5();}
    // The check ignores case, but the first nine characters are replaced as written.
    if(normalized.ToLower().IndexOf(StringTable.CachedString869())==0)
    {
      normalized=normalized.Replace(normalized.Substring(0,9),StringTable.CachedString870());
    }

    // Applies when the separator first appears at index 1, 2 or 3 and the count is 3. Then the
    // first occurrence of a second separator past index 8 is rewritten, and a prefix is put in
    // front.
    if((normalized.IndexOf(StringTable.GetString213())==1)||(normalized.IndexOf(StringTable.GetString213())==2)||(normalized.IndexOf(StringTable.GetString213())==3))
    {
      if(CountOccurrences(normalized,StringTable.GetString213())==3) {separatorIndex=normalized.IndexOf(StringTable.GetString234());
        if(separatorIndex>8)
        {normalized=normalized.Substring(0,separatorIndex)+StringTable.CachedString871()+normalized.Substring(separatorIndex+1);}
        normalized=StringTable.CachedString872()+normalized;}

    }

    //ADD PREFIXES WE SUPPORT - WITHOUT IT IT'S TREATED AS A FILE
    if(normalized.IndexOf(StringTable.CachedString873())==0) {normalized=StringTable.CachedString874()+normalized;}
    else if(normalized.IndexOf(StringTable.CachedString875())==0) {normalized=StringTable.CachedString876()+normalized;}
    else if(normalized.IndexOf(StringTable.CachedString877())==0) {normalized=StringTable.CachedString878()+normalized;}
    else if(normalized.IndexOf(StringTable.CachedString879())==0) {normalized=StringTable.CachedString878()+normalized;}

    // Only text still lacking both of the two prefixes goes through the host test.
    if((normalized.IndexOf(StringTable.CachedString874())<0)&& (normalized.IndexOf(StringTable.CachedString876())<0))
    {string host=normalized;
    //plain old IP detection
      int portSeparator=normalized.IndexOf(StringTable.GetString234());int port=55555;
      // The default port is 55555. When the text after the separator isn't a number, int.TryParse
      // sets port to 0, which fails the port>0 test, so the text is left as is.
      if(portSeparator>0) {host=normalized.Substring(0,portSeparator);int.TryParse(normalized.Substring(portSeparator+1),out port);}
      // The host part must pass count limits on four characters or strings, and the port must be
      // in range, before the prefix is added.
      if((CountOccurrences(host,StringTable.GetString213())<3)&&(CountOccurrences(host,StringTable.GetString35())==0)&&(CountOccurrences(host,StringTable.StringAt657())==0)&&(CountOccurrences(host,StringTable.CachedString804())==0)&&
      (port>0)&&(port<65535))//last two mean if split into port success value must be 1-65535
      {//detected - prefix tcpip as IP
        normalized=StringTable.CachedString872()+host;
        // The port is written back from the parsed number, so text such as 080 becomes 80.
        if(portSeparator>0) {normalized=normalized+StringTable.CachedString871()+port.ToString();}
      }
    }

    //MATCH CONN STRING TO A CLASS AND CONSTRUCT CONNECTION IF CLASS IS AVAILABLE
    System.Text.RegularExpressions.Match match=mediaTypeRegExp.Match(normalized);
    if(match.Success)
    {
      // Parameters come from the subtype group of the match.
      Dictionary<string,string> parameters=ParseParameters(match.Groups[StringTable.CachedString868()].Value);
      ConnectionBase connection=null;
      // Each value is requested from ConfigStore.A with the parameters, a key and a third
      // argument. An empty result for a prefix or suffix value triggers a second request under a
      // key built by string replacement.
      int timeout=ConfigStore.A(parameters,StringTable.CachedString880(),0);
      string rvcid=ConfigStore.A(parameters,StringTable.CachedString881(),StringTable.GetString5());
      string prefixType=ConfigStore.A(parameters,StringTable.CachedString882(),StringTable.CachedString836());//first take proper name
      if(prefixType.Length==0) {prefixType=ConfigStore.A(parameters,StringTable.CachedString882().Replace(StringTable.CachedString883(),StringTable.CachedString884()),StringTable.CachedString836());}//if result is empty use legacy camel which may be supplied
      string prefix=ConfigStore.A(parameters,StringTable.CachedString883(),StringTable.GetString5());
      if(prefix.Length==0) {prefix=ConfigStore.A(parameters,StringTable.CachedString883().Replace(StringTable.CachedString883(),StringTable.CachedString884()),StringTable.GetString5());}
      string prefixResponse=ConfigStore.A(parameters,StringTable.CachedString885(),StringTable.GetString5());
      if(prefixResponse.Length==0) {prefixResponse=ConfigStore.A(parameters,StringTable.CachedString885().Replace(StringTable.CachedString883(),StringTable.CachedString884()),StringTable.GetString5());}
      string suffixType=ConfigStore.A(parameters,StringTable.CachedString886(),StringTable.CachedString836());
      if(suffixType.Length==0) {suffixType=ConfigStore.A(parameters,StringTable.CachedString886().Replace(StringTable.CachedString887(),StringTable.CachedString888()),StringTable.CachedString836());}
      string suffix=ConfigStore.A(parameters,StringTable.CachedString887(),StringTable.GetString5());
      if(suffix.Length==0) {suffix=ConfigStore.A(parameters,StringTable.CachedString887().Replace(StringTable.CachedString887(),StringTable.CachedString888()),StringTable.GetString5());}
      string suffixResponse=ConfigStore.A(parameters,StringTable.CachedString889(),StringTable.GetString5());
      if(suffixResponse.Length==0) {suffixResponse=ConfigStore.A(parameters,StringTable.CachedString889().Replace(StringTable.CachedString887(),StringTable.CachedString888()),StringTable.GetString5());}

      string mediaType=match.Groups[StringTable.CachedString867()].Value;
      // Only three media types build a connection; any other matched type throws.
      if(mediaType==StringTable.GetString112()) {connection= new SerialConnection(parameters);}
      else if(mediaType==StringTable.CachedString890()) {connection= new SocketTcpMedia(parameters);}
      else if(mediaType==StringTable.CachedString891()) {connection= new LoopbackMedia(parameters);}
      else {throw(new Exception(StringTable.CachedString892()+match.Groups[StringTable.CachedString867()].Value));}
      // The normalized form is stored, not the caller's text.
      connection.SetConnectionString(normalized);
      connection.RVCID=rvcid;
      connection.CONNPREFIX_TYPE=prefixType;connection.CONNPREFIX =prefix;connection.CONNPREFIX_RES=prefixResponse;
      connection.CONNSUFFIX_TYPE=suffixType;connection.CONNSUFFIX=suffix;connection.CONNSUFFIX_RES=suffixResponse;
      connection.SetConnectionTimeout(timeout);
      // The connection is returned unopened. Open must be called next, and it reads the prefix
      // fields set above.
      return(connection);
    }else {Logger.E(StringTable.CachedString893()+connectionString+StringTable.CachedString894()+mediaList.Replace(StringTable.CachedString895(),StringTable.GetString5())); throw(new Exception(StringTable.CachedString893()+connectionString+StringTable.CachedString896()+mediaList.Replace(StringTable.CachedString895(),StringTable.GetString5())));}//end of massive IF - matching scheme to class
  }//END OF CreateConnection

  //----------------------------------------------------
  // convert media connection string into the form used by a running server instance of the media class
  //----------------------------------------------------
  public static string NormalizeMediaType(string connectionString)//factory - from fullblown conn string to supported conn string form
  {
    // Returns the input unchanged when the regex does not match; a matched but unknown media type
    // throws.
    string result=connectionString;
    string prefixed=connectionString;
    // Only this one leading form gets a prefix here; CreateConnection's other rewrites are not
    // applied.
    if(prefixed.IndexOf(StringTable.CachedString877())==0) {prefixed=StringTable.CachedString878()+prefixed;}
    System.Text.RegularExpressions.Match match=mediaTypeRegExp.Match(prefixed);
    if(match.Success)
    {
      Dictionary<string,string> parameters=ParseParameters(match.Groups[StringTable.CachedString868()].Value);
      string mediaType=match.Groups[StringTable.CachedString867()].Value;
      if(mediaType==StringTable.GetString112()) {result = SerialConnection.GetDisplayName(parameters);}
      else if(mediaType==StringTable.CachedString890()) {result = SocketTcpMedia.BuildEndpointName(parameters);}
      else if(mediaType==StringTable.CachedString891()) {result = LoopbackMedia.BuildMediaId(parameters);}
      else {throw(new Exception(StringTable.CachedString892()+match.Groups[StringTable.CachedString867()].Value));}
    }
    return(result);
  }//end convert server conn string

  /// <summary>
  /// Only the first type fills the list, through SerialConnection.ListPorts. The two other known
  /// types leave it unchanged, and any other value is logged.
  /// </summary>
  public static void CollectProtocols(string AscType, ref List<string> ip)//factory - get list of addresses bound by endpoint connection type 
  {
    if(AscType==StringTable.GetString112())
    {
      SerialConnection.ListPorts(ref ip);
    }else
    {
      if((AscType==StringTable.CachedString890())||(AscType==StringTable.CachedString891()))
      {

      }else
      {
          Logger.E(StringTable.CachedString897()+AscType);
      }
    }
  }
}
}
