using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.Threading;
using Norvinia.Protocol.Transaction;
using Norvinia.Protocol;
using System.IO;
using Norvinia.Diagnostics;


namespace Norvinia.Protocol
{
  /// <summary>
  /// This matcher can find if a word appears in a stream of bytes and tell how many times
  /// </summary>
  public class WordMatcher
  {
    private byte[] _byteBuf;
    private int _indexIn = 0;
    private int _totalMatchCount = 0;
    public WordMatcher(string word)
    {
      _byteBuf = StrToByteArray(word);
    }

    private byte[] StrToByteArray(string str)
    {
      UTF8Encoding encoding = new UTF8Encoding();
      return encoding.GetBytes(str);
    }

    /// <summary>
    /// Find out how many bytes the matched word needs
    /// </summary>
    /// <returns></returns>
    public int GetLength()
    {
      return _byteBuf.Length;
    }

    /// <summary>
    /// Get the number of matches detected. Internal counter will not be cleared!
    /// As it will be used at a later occasion!
    /// </summary>
    /// <returns></returns>
    public int GetTotalMatchCount()
    {
      return _totalMatchCount;
    }

    /// <summary>
    /// The main operation. Check the upcoming byte one by one 
    /// to see if it matches the next byte in the string.
    /// </summary>
    /// <param name="b"></param>
    /// <returns></returns>
    public bool CheckNextByte(byte b)
    {
      if (b == _byteBuf[_indexIn])
      {
        if (++_indexIn >= _byteBuf.Length)
        {
          _indexIn = 0;
          _totalMatchCount++;
          return true;
        }
      }
      else
      {
        _indexIn = (b == _byteBuf[0]) ? 1 : 0;
      }
      return false;
    }
  }

  /// <summary>
  /// All this needs some decent explanation. Here we have
  /// a twin instance of the simple single word matcher to carry
  /// the possibility of the pure and HTTP-encoded word...
  /// </summary>
  public class TwinWordMatcher
  {
    private WordMatcher _plainMatch;
    private bool bPlainMatched = false;
    private WordMatcher _httpMatch;
    private bool bHttpMatched = false;

    private string asHttpUrlEncoded;
    public TwinWordMatcher(string s)
    {
      _plainMatch = new WordMatcher(s);
      asHttpUrlEncoded = Norvinia.Conversions.UriString.UrlEncode(s).ToUpper();
      _httpMatch = new WordMatcher(asHttpUrlEncoded);
    }

    public int GetLength()
    {
      if (bPlainMatched == false && bHttpMatched == false)
      {
        if (_plainMatch.GetLength() <= _httpMatch.GetLength()) return _plainMatch.GetLength();
        return _httpMatch.GetLength();
      }
      if (bHttpMatched) return _httpMatch.GetLength();
      return _plainMatch.GetLength();
    }

    public bool CheckNextByte(byte b)
    {
      bool bMatch = false;
      if (_plainMatch.CheckNextByte(b))
      {
        bPlainMatched = true;
        bMatch = true;
      }
      if (_httpMatch.CheckNextByte(b))
      {
        bHttpMatched = true;
        bMatch = true;
      }
      return bMatch;
    }
  }

  /// <summary>
  /// Ascii text protocol
  /// </summary>
  public class TextProtocol : IProtocol
  {
    public const string TextProtocolName = "textprotocol";
    private const string SOM = "|SOM|";
    private const string EOM = "|EOM|";
    private const string HTTP = "GET /";
    private const string HTTP_END = " HTTP/1.";
    private const int _delayMs = 690;
    

    private enum _framestate
    {
      WAIT_SOM = 0,
      READING_DATA
    }

    private TwinWordMatcher wmSOM = new TwinWordMatcher(SOM);
    private TwinWordMatcher wmEOM = new TwinWordMatcher(EOM);
    private WordMatcher wmHTTP;
    private TwinWordMatcher wmHTTP_END = new TwinWordMatcher(HTTP_END);
    private _framestate _rcvState = _framestate.WAIT_SOM;
    private int _totalBytesRead = 0;
    private StringBuilder _commandBuffer = new StringBuilder(4096 * 3 / 8);
    public StringBuilder _DbgCommandBuffer = new StringBuilder(4096);
    private bool _peerIsHttpClient = false;

    private Norvinia.DateAndTime.Timer _httpTimer;
    private System.IO.TextWriter wrContent;
    private int _bytesWrittenToHttp = 0;
    //Figure out the actual end of transaction item by hack
    private Norvinia.Protocol.Transaction.TransactionItem _lastTrnItem = null;

    /// <summary>
    /// The protocol name
    /// </summary>
    public override string Name { get => TextProtocolName; }

    public TextProtocol(Dictionary<string, string> settings)
    {
      wmHTTP = new WordMatcher(HTTP);

      _httpTimer = new Norvinia.DateAndTime.Timer(_delayMs);
      _httpTimer.Elapsed += new Norvinia.DateAndTime.ElapsedEventHandler(this.HttpTimerElapsed);
    }

    /// <summary>
    /// Text protocol handler identifies itself as a text protocol handler
    /// </summary>
    /// <returns></returns>
    public override bool IsTextProtocol()
    {
      return true;
    }

    /// <summary>
    /// If we are serving an HTTP client, we need to do this.
    /// And we need a way to find out when the client has completed his content 
    /// transfer to us, and we could deliver the content.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void HttpTimerElapsed(object sender, Norvinia.DateAndTime.ElapsedEventArgs e)
    {
      //Content ends, use this instead of the EOM for the text protocol end...
      Norvinia.Diagnostics.Trace.WriteLine("HttpTimerElapse. Flushing the content");
      UTF8Encoding encoding = new UTF8Encoding();
      List<byte> httpResponse = new List<byte>();
      System.IO.TextWriter httpHead = new StringWriter();

      int contentR = encoding.GetBytes(wrContent.ToString()).Length;
      httpHead.Write("HTTP/1.1 200 OK\r\n");
      httpHead.Write("Server: Norvinia.NET Communication Manager\r\n");
      httpHead.Write("Content-Type: text/plain; charset=utf-8\r\n");
      httpHead.Write("Accept-Ranges: bytes\r\n");
      httpHead.Write("Cache-Control: no-cache\r\n");
      httpHead.Write("Content-Length: " + contentR + "\r\n");
      httpHead.Write("\r\n");

      httpResponse.AddRange(encoding.GetBytes(httpHead.ToString()));
      httpResponse.AddRange(encoding.GetBytes(wrContent.ToString()));

      _bytesWrittenToHttp = 0;
      _httpTimer.Enabled = false;
      wrContent.Flush();
      wrContent.Close();
      httpHead.Flush();
      _lastTrnItem.CallSendFunction(_lastTrnItem.GetRefObject(), httpResponse);
    }

    public override TransactionItem ExecuteTransactionItem(int iJobId, TransactionItem ti)
    {
      Trace.WriteLine("TextProtocol:  ExecuteTransactionItem( ) ");
      List<byte> lb = new List<byte>();
      UTF8Encoding encoding = new UTF8Encoding();
      Trace.WriteLine("TextProtocol:  ExecuteTransactionItem( ). Response = " + ti.GetOriginalTextTransaction().ToString());

      Byte[] outData = encoding.GetBytes(ti.GetOriginalTextTransaction().ToString());

      if (_peerIsHttpClient)
      {
        Trace.WriteLine("TextProtocol: Encoding for HTTP client");
        //encode appropriate http-response

        //HTTP/1.1 200 OK
        //Server: Norvinia.NET Communication Manager
        //Content-Type: text/plain
        //Accept-Ranges: bytes
        //Cache-Control: no-cache
        //Content-Length: 8

        //size must be count of bytes not count of chars

        _httpTimer.Enabled = false;

        if (_bytesWrittenToHttp == 0) wrContent = new StringWriter();//Clear the content

        wrContent.Write(SOM.ToUpper()); _bytesWrittenToHttp += SOM.Length;
        wrContent.Write(ti.GetOriginalTextTransaction().ToString()); _bytesWrittenToHttp += ti.GetOriginalTextTransaction().ToString().Length;
        wrContent.Write(EOM.ToUpper()); _bytesWrittenToHttp += EOM.Length;
        wrContent.Write("\r\n"); _bytesWrittenToHttp += 2;
        _httpTimer.Interval = _delayMs;
        _httpTimer.Enabled = true;
        _lastTrnItem = ti;
      }
      else
      {
        Trace.WriteLine("TextProtocol: Encoding for RAW client");
        lb.AddRange(encoding.GetBytes(SOM));
        lb.AddRange(outData);
        lb.AddRange(encoding.GetBytes(EOM));
        ti.CallSendFunction(ti.GetRefObject(), lb);
      }
      return null;
    }

    /// <summary>
    /// Collect the command and throw it to the protocol element on top
    /// </summary>
    /// <param name="buf"></param>
    /// <param name="offset"></param>
    /// <param name="writeIndex"></param>
    private void CollectAndForward(byte[] buf, int offset, int writeIndex, TwinWordMatcher wmMatch)
    {
      Trace.WriteLine("TextProtocol: CollectAndForward: Adding a chunk of data.");
      _commandBuffer.Append(System.Text.Encoding.UTF8.GetString(buf, 0, writeIndex));
      _commandBuffer.Length = _commandBuffer.Length - (wmMatch.GetLength());

      Trace.WriteLine("TextProtocol: CollectAndForward COMMAND(!) recvCommand RAW (len=" + _commandBuffer.Length +
        ") " + _commandBuffer.ToString());
      string command = _commandBuffer.ToString();
      if (_peerIsHttpClient)
      {
        command = Norvinia.Conversions.UriString.UrlDecode(command);
        Trace.WriteLine("TextProtocol: CollectAndForward COMMAND(!) recvCommand DECODED (len=" + command.Length +
          ") " + command);
      }

      _commandBuffer.Length = 0;
      //Mark upstream has *something* fishy to look into
      MarkUpStreamEventSeen();
      TransactionItem ti = new TransactionItem();
      TextTransactionItem tti = new TextTransactionItem(command);

      ti.SetOriginalTextTransaction(tti);
      MakeCallBack(cbType.RECEIVE_TRN_ITEM, ti);
    }

    /// <summary>
    /// Pick the data from the received data buffer, process it and create transaction items to get it executed.
    /// </summary>
    public override void ProcessDataBuffer()
    {
      int writeIndex = 0;
      byte recvByte = 0;
      Trace.WriteLine("TextProtocol: ProcessDataBuffer( len=" + _receivedDataBuffer.Count + " ) ");

      int recvBufLen = _receivedDataBuffer.Count;
      byte[] cmdbuf = new byte[recvBufLen];

      for (int in_idx = 0; in_idx < recvBufLen; ++in_idx)
      {
        _framestate nextState = _rcvState;

        ++_totalBytesRead;
        recvByte = _receivedDataBuffer[in_idx];
        if (_rcvState == _framestate.WAIT_SOM)
        {
          //Find out if it's a HTTP client knocking and then we need to encode the response befor sending...
          if (!_peerIsHttpClient && wmHTTP.CheckNextByte(recvByte) && _totalBytesRead == wmHTTP.GetLength())
          {
            Trace.WriteLine("HTTP detected!");
            _peerIsHttpClient = true;
          }

          if (wmSOM.CheckNextByte(recvByte))
          {
            Trace.WriteLine("SOM detected!");
            Trace.WriteLine("TextProtocol: ProcessDataBuffer: SOM detected. Reading data...");
            nextState = _framestate.READING_DATA;
          }
        }
        else if (_rcvState == _framestate.READING_DATA)
        {
          //Check for automatic ends (RFC 2616)
          bool matchAny = false;
          cmdbuf[writeIndex++] = recvByte;

          if (_peerIsHttpClient && wmHTTP_END.CheckNextByte(recvByte))
          {
            Trace.WriteLine("TextProtocol: ProcessDataBuffer: HTTP-Auto-EOM detected.");
            CollectAndForward(cmdbuf, 0, writeIndex, wmHTTP_END);
            matchAny = true;
          }

          if (wmEOM.CheckNextByte(recvByte))
          {
            Trace.WriteLine("TextProtocol: ProcessDataBuffer: EOM detected.");
            CollectAndForward(cmdbuf, 0, writeIndex, wmEOM);
            matchAny = true;
          }

          if (matchAny)
          {
            _rcvState = _framestate.WAIT_SOM;
            nextState = _framestate.WAIT_SOM;
            writeIndex = 0;
          }
        }

        _rcvState = nextState;
      }

      //If reading data did not end... collect the data read so far
      if (writeIndex > 0 && _rcvState == _framestate.READING_DATA)
        _commandBuffer.Append(System.Text.Encoding.UTF8.GetString(cmdbuf, 0, writeIndex));
      _receivedDataBuffer.Clear();
    }

  }
}
