/*
 * Wraps a System.IO.Ports.SerialPort as a connection configured from a key/value dictionary. Init
 * reads port, baud rate, parity, data and stop bits, handshake, timeouts and the RTS/DTR lines,
 * accepting long and short key synonyms. OpenRaw opens the port and starts ConnThread, which polls
 * HasData and raises RX_BYTES so the event handler can pull bytes through ReadRaw. CloseRaw clears
 * the shared _threadRunning flag and waits on _connThreadDead, which the thread sets only after it
 * has closed the port itself. ApplyTargetConfig reapplies settings, closing and reopening the port
 * when the port name changes.
 */
using System;
using System.Collections.Generic; // Dictionary
using System.IO;
using System.IO.Ports;
using System.Threading;

using App.Contracts;
using App.Resources;
using Messaging;

namespace App.Pipes
{
  // Serial data communication class, use the Microsoft Serial Port object
  public class SerialConnection : ConnectionBase
  {
    /// <summary>
    /// Media type name returned by GetHost and compared case-insensitively in ApplyTargetConfig.
    /// </summary>
    public const string mediaName = "serial";

    private const string SPort = "port";
    private const string SBaud = "baud";
    /// <summary>
    /// Init tries the rate keys in the order baud, speed, bitrate, rate, bps, and the first one
    /// present wins.
    /// </summary>
    private const string SBitspeed1 = "speed"; // all four are synonymous with Baud
    private const string SBitspeed2 = "bitrate";
    private const string SBitspeed3 = "rate";
    private const string SBitspeed4 = "bps";
    private const string SParity = "parity";
    private const string SData = "databits";
    private const string shortSData = "data";
    private const string SStop = "stopbits";
    private const string shortSStop = "stop";
    private const string SHand = "handshake";
    private const string shortSHand = "hs";
    private const string SRdTmo = "readtimeout";
    private const string shortSRdTmo = "rdtmo";
    private const string SWrTmo = "writetimeout";
    private const string shortSWrTmo = "wrtmo";
    private const string SDtrEnable = "dtr";
    private const string SCtsEnable = "cts";

    /// <summary>
    /// Loop condition of ConnThread: set true in OpenRaw before the thread starts and cleared by
    /// CloseRaw; volatile so the polling thread sees the change without a lock.
    /// </summary>
    volatile private bool _threadRunning= false;
    protected Thread _readThread = null;
    /// <summary>
    /// Keeps CloseRaw from starting a second shutdown while one is already waiting for the thread.
    /// </summary>
    volatile private bool _closing = false;
    /// <summary>
    /// Serializes BytesToRead queries in HasData, which runs both on the polling thread and from
    /// outside callers.
    /// </summary>
    private readonly object _bytesToReadLock = new object();
    /// <summary>
    /// One SerialPort object lives for the whole connection; Init overwrites its properties and it
    /// is reused across close and reopen.
    /// </summary>
    private SerialPort _serialPort = new SerialPort();

    // to notify terminal when connection thread has exited..
    protected AutoResetEvent _connThreadDead = new AutoResetEvent(false);

    /// <summary>
    /// Private, so every instance must be built from a configuration dictionary.
    /// </summary>
    private SerialConnection()
    {
    }

    // constructor...
    public SerialConnection(Dictionary<string, string> h): base()
    {
      // Configuration is applied while the port is still closed; OpenRaw is a separate step.
      Init(h);
    }

    // destructor...
    ~SerialConnection()
    {
      // Finalizer releases the port handle if the port was left open.
      if (_serialPort.IsOpen)
        _serialPort.Close();
    }

    public override string GetHost()
    {
      return mediaName;
    }

    /// <summary>
    /// Hands out the underlying SerialPort itself, not a copy.
    /// </summary>
    public SerialPort GetRvcid() { return _serialPort; }

    public override bool IsReady()
    {
      // Ready only when the handshake includes XOn/XOff software flow control; None or
      // RequestToSend alone report not ready.
      return  (_serialPort.Handshake == Handshake.RequestToSendXOnXOff ||  _serialPort.Handshake ==  Handshake.XOnXOff);
    }

    // Set the configuration of the serial port..
    private void Init(Dictionary <string, string>Dict)
    {
      string key = "";
      string value = "";
      bool flag = false;

      //	Key = "port"
      if (_serialPort.PortName != ConfigStore.sGetParam(Dict, SPort))
      {
        // SerialPort refuses a new PortName while open, so assigning only on a change lets Init
        // run again on an open port when ApplyTargetConfig keeps the same name.
        _serialPort.PortName = ConfigStore.sGetParam(Dict, SPort);
      }

      //		Key = "baud", "speed", "bitrate", "rate" or "bps"...
      value = ConfigStore.sGetParam(Dict, SBaud, StringTable.GetString94());
      // Each synonym is consulted only while the previous lookup still returned the default; e.g.
      // with no "baud" but "rate" present, the "rate" value is used.
      if (value == StringTable.GetString94())
        value = ConfigStore.sGetParam(Dict, SBitspeed1, StringTable.GetString94());

      if (value == StringTable.GetString94())
        value = ConfigStore.sGetParam(Dict, SBitspeed2, StringTable.GetString94());

      if (value == StringTable.GetString94())
        value = ConfigStore.sGetParam(Dict, SBitspeed3, StringTable.GetString94());

      if (value == StringTable.GetString94())
        value = ConfigStore.sGetParam(Dict, SBitspeed4, StringTable.GetString94());

      // A missing or empty rate value becomes "9600".
      if (value == StringTable.GetString94() || value.Length == 0)
        value = "9600"; // default

      // The rate text is hashed with FNV-1a and matched on the 32-bit result; each case constant
      // stands for one accepted spelling, and several spellings share a rate.
      uint hvalue  = Fnv1aHasher.ComputeHash(value);

      switch (hvalue)
      {
        case 1730605229:
        case 2676834897:
        case 1162866994:
            _serialPort.BaudRate = 300;
          break;
        case 1726718037:
        case 1810727461:
        case 3658272485:
        case 4291191994:
            _serialPort.BaudRate = 1200;
          break;
        case 1727159322:
        case 1032264810:
        case 3613109356:
        case 2526244523:
            _serialPort.BaudRate = 2400;
          break;
        case 1055068824:
        case 2675331552:
        case 335204162:
        case 745671721:
            _serialPort.BaudRate = 4800;
          break;
        case 1727997965:
        case 1588352225:
        case 947082841:
        case 3420503382:
            _serialPort.BaudRate = 9600;
          break;
        case 1109545276:
        case 705009930:
        case 139619480:
        case 2731509679:
            _serialPort.BaudRate = 19200;
          break;
        case 4234451199:
        case 492603281:
        case 3772670197:
        case 568407518:
            _serialPort.BaudRate = 38400;
          break;
        case 1856656714:
        case 2988741172:
        case 2259466665:
        case 770447434:
        case 1740857265:
            _serialPort.BaudRate = 57600;
          break;
        case 3122826327:
        case 1768096511:
        case 2473885007:
        case 3554587036:
          _serialPort.BaudRate = 115200;
          break;
        case 3904141079:
        case 1998031897:
        case 2035856605:
        case 4216405222:
            _serialPort.BaudRate = 230400;
          break;
        case 3851415322:
        case 3597746460:
        case 1544114034:
        case 749195646:
        case 1946629795:
        case 1275048232:
        case 876222567:
        case 2778486349:
        case 3580968841:
            _serialPort.BaudRate = 460800;
          break;
        case 3190540919:
        case 3593350870:
        case 3056025777:
        case 179554976:
        case 497089110:
        case 1779411557:
        case 3782300269:
        case 2779177897:
        case 1089168515:
            _serialPort.BaudRate = 921600;
          break;
        default:
            // Text with no matching hash is read again from the "baud" key only, as an integer
            // with 9600 as fallback; a value found under a synonym key is not consulted here.
            _serialPort.BaudRate = ConfigStore.IParam(Dict, SBaud, 9600);
          break;
      }

      // Key = "Parity"
      key = SParity;
      // flag records whether a parity prefix matched, so the Enum.Parse fallback runs only when
      // none did.
      value = "";

      if (ConfigStore.hParam(Dict, key))
      {
        // Strip the value into parts....

        value = ConfigStore.sGetParam(Dict, key, StringTable.GetString214()).ToLower();

        flag = false;

        // IndexOf == 0 is a prefix test on the lowercased value, so any longer word starting with
        // a token also matches.
        if (value.IndexOf(StringTable.GetString214()) == 0)
        {
          _serialPort.Parity = Parity.None;
          flag = true;
        }
        else
          if (value.IndexOf(Util.Even) == 0)
        {
          _serialPort.Parity = Parity.Even;
          flag = true;
        }
        else
          if (value.IndexOf(Util.Odd) == 0)
        {
          _serialPort.Parity = Parity.Odd;
          flag = true;
        }
      }

      // Also runs when the key is absent, using Util.defParity; parsing is case-insensitive by
      // enum name, so "mark" or "space" give Parity.Mark or Parity.Space and unknown text throws
      // ArgumentException.
      if (!flag)
        _serialPort.Parity = (Parity)Enum.Parse(typeof(Parity), ConfigStore.sGetParam(Dict, key, Util.defParity), true);


      // Key = "Data" or "Databits"
      key = SData;
      // The long key wins; the short one is used only when the long one is absent.
      if (!ConfigStore.hParam(Dict, key))
      {
        key = shortSData; // "data"
      }
      // int.Parse throws FormatException on non-numeric text, and SerialPort rejects data bits
      // outside 5 to 8.
      _serialPort.DataBits = int.Parse(ConfigStore.sGetParam(Dict, key, Util.defData));

      // Key = "Stop" or "Stopbits"
      key = SStop;
      value = "";

      flag = false;

      if (!ConfigStore.hParam(Dict, key))
      {
        key = shortSStop; // if not "stopbits", use "stop"
      }

      // Unlike parity, these are exact comparisons on the lowercased value.
      if (ConfigStore.hParam(Dict, key))
      {
        value = ConfigStore.sGetParam(Dict, key, StringTable.StringAt688()).ToLower();

        if (value == StringTable.GetString94() || value == StringTable.CachedString831())
        {
          _serialPort.StopBits = StopBits.One; // SerialPort does not accept StopBits.None
          flag = true;
        }
        else
          if (value == StringTable.StringAt688() || value == Util.sONE)
        {
          _serialPort.StopBits = StopBits.One;
          flag = true;
        }
        else
          if (value == Util.OnePointFive || value == Util.s15)
        {
          _serialPort.StopBits = StopBits.OnePointFive;
          flag = true;
        }
        else
          if (value == StringTable.StringAt689() || value == Util.sTwo)
        {
          _serialPort.StopBits = StopBits.Two;
          flag = true;
        }
      }

      // Fallback parses by enum name; a parsed StopBits.None would be refused by the SerialPort
      // setter with ArgumentOutOfRangeException.
      if (!flag)
        _serialPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), ConfigStore.sGetParam(Dict, key, Util.defStop), true);


      // Key = "handshake"
      key = SHand;

      if (!ConfigStore.hParam(Dict, key))
      {
        key = shortSHand; // A short form twin of handshake is "hs"
      }

      // Parsed case-insensitively by enum name, e.g. "xonxoff" gives Handshake.XOnXOff, which also
      // makes IsReady return true.
      _serialPort.Handshake = (Handshake)Enum.Parse(typeof(Handshake), ConfigStore.sGetParam(Dict, key, Util.defHand), true);

      // Key = "readtimeout" OR "rdtmo"
      key = SRdTmo;
      if (!ConfigStore.hParam(Dict, SRdTmo))
      {
        key = shortSRdTmo;
      }
      // Defaults to Timeout.Infinite (-1), so a read blocks until bytes arrive unless a timeout is
      // configured.
      _serialPort.ReadTimeout = ConfigStore.IParam(Dict, key, Timeout.Infinite);

      // Key = "writetimeout" OR "wrtmo"
      key = SWrTmo;
      if (!ConfigStore.hParam(Dict, SWrTmo))
      {
        key = shortSWrTmo;
      }
      _serialPort.WriteTimeout = ConfigStore.IParam(Dict, key, Timeout.Infinite);

      // Key = "cts" = "clear to send" using true or false..
      _serialPort.RtsEnable = ConfigStore.bParam(Dict, SCtsEnable, true);

      // Key = "dtr" = "data terminal ready" using true of false..
      _serialPort.DtrEnable = ConfigStore.bParam(Dict, SDtrEnable, true);
    }  // end function Init()


    /// <summary>
    /// The value is stored as the port's WriteTimeout, in milliseconds.
    /// </summary>
    protected override void ApplyRetryLimit(int value)
    {
      _serialPort.WriteTimeout = value;
    }

    /// <summary>
    /// Sets ReadTimeout in milliseconds; when it expires, ReadRaw catches the TimeoutException and
    /// returns 0.
    /// </summary>
    protected override void ApplyTimeout(int value)
    {
      _serialPort.ReadTimeout = value;
    }

    protected override void ApplyTargetConfig(
                             string proposed_media, Dictionary<string, string> proposed_hConfig
                           )
    {
      bool close_n_open = false;
      // Captured before any close, so the reopen below happens only for a port that was open.
      bool was_open = _serialPort.IsOpen;

      // Only the serial media name is accepted; any other name throws before anything is changed.
      if (string.Compare(proposed_media, mediaName, true) != 0)
      {
        throw new Exception("Cannot change type of media on the fly.");
      }

      // must ensure Close() is executed before we provide access to set new
      // config properties of the SerialPort object...
      if (ConfigStore.sGetParam(proposed_hConfig, SPort, _serialPort.PortName) != _serialPort.PortName)
      {
        close_n_open = true;
        // CloseRaw stops the polling thread, which closes the port, before Init assigns the new
        // PortName.
        CloseRaw();
      }

      // With an unchanged port name, Init runs on the port as it is and its other properties
      // change in place.
      Init(proposed_hConfig); // will check for port name

      if (close_n_open)
      {
        // Example: open on COM1 and switched to COM2 gives close, Init sets COM2, then OpenRaw
        // starts a new thread; a port that was closed stays closed.
        if (was_open)
          OpenRaw();
      }
    }

    public override string GetEndpoint()
    {
      return _serialPort.PortName;
    }

    protected override void OpenRaw()
    {
      if (!_serialPort.IsOpen)
      {
        // Clearing the count lets ReadRaw read again after a reopen.
        _exceptionCount = 0;
        try
        {
          _serialPort.Open();
        }
        catch (Exception e)
        {
          _readThread = null;
          Messaging.Logger.Error("EXCEPTION: (1) Could not open COM port "
                          + _serialPort.PortName.ToString()
                          + ". " + e.Message);
          // No thread is started on failure; the error is logged and passed to the caller.
          throw e;
        }

        if (_serialPort.IsOpen)
        {
          Messaging.Logger.Info("PROGRESS: Serial port opened " + _serialPort.PortName.ToString());
          // Cleared before the new thread starts, so CloseRaw waits for this thread's exit and not
          // for an earlier signal.
          _connThreadDead.Reset(); // "false";

          // Open and start the connection thread
          _readThread = new Thread(new ThreadStart(ConnThread));

          // Set before Start so the thread's do/while loop does not end on its first pass.
          _threadRunning = true;
          _readThread.Start();

          RaiseEvent(ConnectionEvent.CONNECTED);
        }
      } // endif not yet open
    } // end function OpenRaw()

    public override bool IsOpen()
    {
      // If reading IsOpen throws, RaiseException is called and true is returned.
      bool isopen = true;

      try
      {
        isopen = _serialPort.IsOpen;
      }
      catch (Exception)
      {
        RaiseException();
      }

      return isopen;
    }

    // This function is a thread that handles all rx data, and calls the event
    // handler.
    // Once the port has been opened, we enter this function, and "wait around"
    // for an incoming packet.
    private void ConnThread()
    {
      _connThreadDead.Reset();  // "false;

      Messaging.Logger.Trace("#ConnThread_for_handing_Media_" + BuildUniqueMci() + "_Creation!");

      // the loop runs until the "running" flag is cleared by CloseRaw()
      bool truth = true;
      // Latches after the first HasData failure: the loop keeps running idle until CloseRaw clears
      // _threadRunning, but never polls again.
      bool rxThreadEx = false;
      do
      {
        truth = false;
        // With no handler attached nothing is polled and the thread only sleeps.
        if (HasEventHandler())
        {
          if (rxThreadEx == false)
          {
            try
            {
              truth = HasData();
            }
            catch (Exception)
            {
              // There was an exception in the Rx part..
              Messaging.Logger.Error("#ConnThread_for_handing_Media_" + BuildUniqueMci() + "_Exception_in_rx_data().");

              // post an event to announce exception..
              RaiseEvent(ConnectionEvent.EXCEPTION);
              RaiseException();

              rxThreadEx = true; truth = false;
            }

            // RX_BYTES repeats on every pass while bytes remain, so the handler must consume them
            // through ReadRaw.
            if (truth) RaiseEvent(ConnectionEvent.RX_BYTES);

          } // endif not Rx_ThreadEx...

        } // endif HasEventHandler...

        // Breath...
        if (truth == false && _threadRunning) Thread.Sleep(1);

      } while (_threadRunning == true);

      // close the serial port before exiting the thread
      Thread.Sleep(5);

      Messaging.Logger.Trace("#ConnThread_for_hndlng_Media_" + BuildUniqueMci() + "_Close()-start");
      try
      {
        // The port is closed here, on the polling thread after its last HasData call, and not in
        // CloseRaw.
        _serialPort.Close();
      }
      catch (Exception)
      {
        Messaging.Logger.Error("#ConnThread_for_hndlng_Media_" + BuildUniqueMci()
                 + "_MustClosed_OTN");

        RaiseException();
      }
      Messaging.Logger.Trace("#ConnThread_for_hndlng_Media_" + BuildUniqueMci()
               + "_Close()-end,_setConnThreadDead.");
      // Signalled after the close, so CloseRaw's wait returns only once the port is closed.
      _connThreadDead.Set(); // "true;
      _readThread = null;

      Messaging.Logger.Trace("#ConnThread_for_handlng_Media_End_" + BuildUniqueMci());
    }  // end function ConnThread()

    // Send bytes when the port is open; a write failure is reported as an
    // event when a handler is set, otherwise it is thrown.
    protected override void WriteRaw(byte[] data, int offset, int count)
    {
      // Writes to a port that is not open are dropped without error.
      if (IsOpen() == true)
      {
        try
        {
          _serialPort.Write(data, offset, count);
        }
        catch (Exception e)
        {
          Messaging.Logger.Error("#Media_write_failed!!_" + BuildUniqueMci());
          if (HasEventHandler())
          {
            ReportException(ConnectionEvent.TX_EXCEPTION, "#Media_write_failed!!_" + e.Message);
          }
          else
            throw new IOException("Serial write failed: " + e.Message);
        } // end catch
      }
    } // end function WriteRaw()

    // Read and store chars from the serial port
    protected override int ReadRaw(byte[] buffer, int offset, int size)
    {
      int recvBytes = 0;

      // While the exception count is nonzero, ReadRaw returns 0 without touching the port.
      if (GetExceptionCount() == 0)
      {
        try
        {
          recvBytes = _serialPort.Read(buffer, offset, size);
        }
        catch (TimeoutException)
        {
          // A timeout yields 0 bytes; other exceptions from Read propagate to the caller.
          Messaging.Logger.Verbose("#ConnThread_for_Media_sRCV()-read_'timeout'_" + BuildUniqueMci());
        }
      }
      return recvBytes;
    }  // end function ReadRaw()

    protected override void CloseRaw()
    {
      // Starts true so the trace reports true when no thread was running.
      bool connThWasDead = true;
      Messaging.Logger.Trace("#Media_" + BuildUniqueMci() + ":_thread_closing!");

      // Shuts down only an open port and only when no shutdown is already in progress.
      if (IsOpen() && !_closing)
      {
        _closing = true;

        if (_readThread != null)
        {
          Messaging.Logger.Trace("#Media_" + BuildUniqueMci() + ":_setCnTh_dead_WAIT!");
          _threadRunning = false;
          // Waits at most 3333 ms; on timeout an error is logged and DISCONNECTED is still raised.
          connThWasDead = _connThreadDead.WaitOne(3333, false); // ... wait for end of the conn thread..
          if (!connThWasDead)
          {
            Messaging.Logger.Error("#Media_" + BuildUniqueMci() + ":_Stop_Thread_n_Clss_Not_Ended_ThWhich_Is_Dead!");
          }
        }
        Messaging.Logger.Trace("#Media_" + BuildUniqueMci() + ":_conTh_bool_is_" + connThWasDead.ToString());
        _closing = false;

        RaiseEvent(ConnectionEvent.DISCONNECTED);
      }  // endif not closing...
    } // end function CloseRaw()

    public override bool HasData()
    {
      bool isAnything = false;

      lock (_bytesToReadLock)
      {
        // Only checks that bytes are waiting; it reads nothing.
        isAnything = (_serialPort.BytesToRead > 0);
      }

      return isAnything;
    }  // end function HasData()

    // Add the names of the serial ports to the list...
    public static void ListPorts(ref List<string> arr)
    {
      // Any exception from GetPortNames is swallowed, leaving the list as it was.
      try
      {
        foreach (string port in SerialPort.GetPortNames())
        {
          arr.Add(port);
        }
      }
      catch (Exception)
      {
      }
    } // end function ListPorts()

    public static string GetDisplayName(Dictionary<string, string> ptable)
    {
      // Display name is a fixed prefix followed by the configured port name.
      return StringTable.CachedString878() + ConfigStore.sGetParam(ptable, SPort);
    }


  } // end serial port access class...
}
