/*
 * Drives a System.IO.Ports.SerialPort as a media object. The constructor and ApplyMediaImpl pass a
 * parameter dictionary to InitSerialPort, which accepts long or short key names and several
 * spellings for baud rate, parity and stop bits. OpenImpl opens the port and starts ReadingThread,
 * which polls BytesToRead and raises RX_BYTES while _threadRunning stays set; bytes are then
 * pulled through ReadImpl. CloseImpl clears _threadRunning and waits up to a second on
 * _connThreadDead, because the reading thread itself closes the port before signalling. Exceptions
 * are counted through ReportException, and a nonzero count makes ReadImpl return 0 until the next
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Norvinia.Configuration;
using Norvinia.Diagnostics;

namespace Norvinia.Media
{
    public class MediaSerial : IMediaInterface
    {

        /// <summary>
        /// The new modifier hides a base member of the same name. GetMediaName returns this value,
        /// and ApplyMediaImpl compares incoming media names against it case-insensitively.
        /// </summary>
        public new const string mediaName = "serial";

        #region configuration names
        /// <summary>
        /// Several settings have a long and a short key (databits/data, stopbits/stop,
        /// handshake/hs, readtimeout/rdtmo, writetimeout/wrtmo); the long key wins when both are
        /// present.
        /// </summary>
        private readonly static string SPort = "port";
        private readonly static string SBaud = "baud";
        private readonly static string SParity = "parity";
        private readonly static string SData = "databits";
        private readonly static string shortSData = "data";
        private readonly static string SStop = "stopbits";
        private readonly static string shortSStop = "stop";
        private readonly static string SHand = "handshake";
        private readonly static string shortSHand = "hs";
        private readonly static string SRdTmo = "readtimeout";
        private readonly static string shortSRdTmo = "rdtmo";
        private readonly static string SWrTmo = "writetimeout";
        private readonly static string shortSWrTmo = "wrtmo";
        private readonly static string SDtrEnable = "dtr";
        private readonly static string SCtsEnable = "cts";
        #endregion

        public override string GetMediaName()
        {
            return MediaSerial.mediaName;
        }

        /// <summary>
        /// Loop condition of ReadingThread; it is set just before the thread starts and cleared by
        /// CloseImpl to ask the thread to finish.
        /// </summary>
        private bool _threadRunning = false;
        /// <summary>
        /// Created by each successful OpenImpl and set back to null by ReadingThread as its last
        /// step, so CloseImpl only waits when a thread is alive.
        /// </summary>
        protected Thread _readThread;
        
        /// <summary>
        /// Share Serial Port for advanced applications
        /// </summary>
        public SerialPort Port
        {
            get
            {
                return _serialPort;
            }
        }
        /// <summary>
        /// One SerialPort instance lives for the whole object; reconfiguring and reopening change
        /// its properties instead of replacing it.
        /// </summary>
        private SerialPort _serialPort = new SerialPort();

        /// <summary>
        /// Synchronization for thread threadDead termination
        /// </summary>
        protected AutoResetEvent _connThreadDead = new AutoResetEvent(false);

        /// <summary>
        /// Set while CloseImpl is shutting down, so a call made during that time returns without
        /// starting a second shutdown.
        /// </summary>
        private bool _closing = false;

        /// <summary>
        /// Only the constructor taking parameters is public, so every instance is configured
        /// through InitSerialPort.
        /// </summary>
        private MediaSerial()
        {
        }

        public MediaSerial(Dictionary<string, string> parameters)
        {
            this.InitSerialPort(parameters);
        }

        ~MediaSerial()
        {
            // first thing we need to do - close the serial port
            // otherwise other modules will lose their time waiting when serial
            // port will have been closed on application finalization
            if (_serialPort.IsOpen)
            {
                _serialPort.Close();
            }
        }

        /// <summary>
        /// True only for the two flow-control modes that use XON/XOFF characters, XOnXOff and
        /// RequestToSendXOnXOff.
        /// </summary>
        public override bool IsTextHandshakeSelected()
        {
            return 
                _serialPort.Handshake == Handshake.RequestToSendXOnXOff ||
                _serialPort.Handshake == Handshake.XOnXOff ? true : false;
        }

        /// <summary>
        /// Runs from the constructor and from ApplyMediaImpl, possibly on a port that is already
        /// open. Every property is rewritten from the parameters or a default, so a key left out on
        /// a later call reverts to its default instead of keeping the earlier value.
        /// </summary>
        private void InitSerialPort(Dictionary<string, string> parameters)
        {
            string pnameString = "";
            string pvalueString = "";
            bool foundInTable = false;

            // Port name MUST be specified!!
            string portname = FlexSettings.GetRequiredKey(parameters, SPort);
            // if port name has been changed
            if (_serialPort.PortName != portname)
            {
                // then update it with new value
                _serialPort.PortName = FlexSettings.GetRequiredKey(parameters, SPort);
            }


            // Baud rate
            // get default value 9600
            pnameString = SBaud;
            // An absent key gives "9600", which the switch maps to 9600.
            pvalueString = FlexSettings.GetWithDefaultValue(parameters, SBaud, "9600");

            // some applications have issue - because they can not accept 115200 baudrate as numeric
            // allow string specifications also
            switch (pvalueString)
            {
                // The cases accept shorthand spellings with k or M, e.g. "115k2", "115.2k" and
                // "115200" all set 115200, and "1M" sets 921600.
                case "0k3":
                case "0.3k":
                case "300":
                    {
                        _serialPort.BaudRate = 300;
                        break;
                    }
                case "1k":
                case "1k2":
                case "1.2k":
                case "1200":
                    {
                        _serialPort.BaudRate = 1200;
                        break;
                    }
                case "2k":
                case "2k4":
                case "2.5k":
                case "2400":
                    {
                        _serialPort.BaudRate = 2400;
                        break;
                    }
                case "4k":
                case "4k8":
                case "4.8k":
                case "4800":
                    {
                        _serialPort.BaudRate = 4800;
                        break;
                    }
                case "9k":
                case "9k6":
                case "9.6k":
                case "9600":
                    {
                        _serialPort.BaudRate = 9600;
                        break;
                    }
                case "19k":
                case "19k2":
                case "19.2k":
                case "19200":
                    {
                        _serialPort.BaudRate = 19200;
                        break;
                    }
                case "38k":
                case "38k4":
                case "38.4k":
                case "38400":
                    {
                        _serialPort.BaudRate = 38400;
                        break;
                    }
                case "57k":
                case "57k6":
                case "58k":
                case "57.6k":
                case "57600":
                    {
                        _serialPort.BaudRate = 57600;
                        break;
                    }
                case "115k":
                case "115k2":
                case "115.2k":
                case "115200":
                    {
                        _serialPort.BaudRate = 115200;
                        break;
                    }
                case "230k":
                case "230k4":
                case "230.4k":
                case "230400":
                    {
                        _serialPort.BaudRate = 230400;
                        break;
                    }
                case "0.2M":
                case "0M2":
                case "460k":
                case "460k8":
                case "461k":
                case "460.8k":
                case "460800":
                case "0.5M":
                case "0M5":
                    {
                        _serialPort.BaudRate = 460800;
                        break;
                    }
                case "920k":
                case "921k":
                case "922k":
                case "921k6":
                case "921.6k":
                case "921600":
                case "0M9":
                case "0.9M":
                case "1M":
                    {
                        _serialPort.BaudRate = 921600;
                        break;
                    }
                // Any other text, e.g. "250000" or "14400", is read again from the same key as an
                // integer.
                default:
                    {
                        // try to convert to numeric or throw exception
                        _serialPort.BaudRate = FlexSettings.GetIntWithDefaultValue(parameters, SBaud, 9600);
                        break;
                    }
            }

            // by default none
            pvalueString = "";
            // Parity resets to None unless the key is present. Only the first letter of the
            // lower-cased value is checked, so "even", "E" and "ev" all give Even.
            foundInTable = false;
            if(FlexSettings.IsDictionaryKeyDefined(parameters, SParity))
            {
                // parity
                pvalueString = FlexSettings.GetWithDefaultValue(parameters, SParity, "n").ToLower();
                if (pvalueString.IndexOf("n") == 0)
                {
                    _serialPort.Parity = System.IO.Ports.Parity.None;
                    foundInTable = true;
                }
                else if (pvalueString.IndexOf("e") == 0)
                {
                    _serialPort.Parity = System.IO.Ports.Parity.Even;
                    foundInTable = true;
                }
                else if(pvalueString.IndexOf("o") == 0)
                {
                    _serialPort.Parity = System.IO.Ports.Parity.Odd;
                    foundInTable = true;
                }
            }
            // Reached when the key is absent, giving "None", or when the first letter is not n, e
            // or o. The raw text is then parsed case-insensitively as a Parity name, so "mark" or
            // "space" select Mark or Space, and Enum.Parse throws to the caller on any other text.
            if (!foundInTable)
            {
                _serialPort.Parity = (Parity)Enum.Parse(typeof(Parity),
                    FlexSettings.GetWithDefaultValue(parameters, SParity, "None"), true);
            }

            // Data
            pnameString = SData;
            // databits is used when present, otherwise data; the default is 8, and Int32.Parse
            // throws on non-numeric text.
            if (!FlexSettings.IsDictionaryKeyDefined(parameters, pnameString))
            {
                pnameString = shortSData;
            }
            _serialPort.DataBits = Int32.Parse(
                FlexSettings.GetWithDefaultValue(parameters, pnameString, "8"));

            // stop bits
            pnameString = SStop;
            pvalueString = "";
            foundInTable = false;
            // The value is lower-cased and matched against digits or words, so "1.5" and
            // "OnePointFive" both give OnePointFive.
            if (!FlexSettings.IsDictionaryKeyDefined(parameters, pnameString))
            {
                pnameString = shortSStop;
            }
            if (FlexSettings.IsDictionaryKeyDefined(parameters, pnameString))
            {
                pvalueString = FlexSettings.GetWithDefaultValue(parameters, pnameString, "1").ToLower();
                if (pvalueString == "0" || pvalueString == "none")
                {
                    _serialPort.StopBits = StopBits.One; // SerialPort does not accept StopBits.None
                    foundInTable = true;
                }
                else if (pvalueString == "1" || pvalueString == "one")
                {
                    _serialPort.StopBits = StopBits.One;
                    foundInTable = true;
                }
                else if (pvalueString == "1.5" || pvalueString == "onepointfive")
                {
                    _serialPort.StopBits = StopBits.OnePointFive;
                    foundInTable = true;
                }
                else if (pvalueString == "2" || pvalueString == "two")
                {
                    _serialPort.StopBits = StopBits.Two;
                    foundInTable = true;
                }
            }
            // Reached when neither stop key is present, which parses "One", or when the value
            // matched none of the spellings above and is parsed case-insensitively as a StopBits
            // name.
            if (!foundInTable)
            {
                _serialPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits),
                    FlexSettings.GetWithDefaultValue(parameters, pnameString, "One"), true);
            }
            
            // handshake
            pnameString = SHand;
            // hs is read only when handshake is absent. The value is parsed case-insensitively as
            // a Handshake name, so "xonxoff" gives XOnXOff, which IsTextHandshakeSelected reports
            // as a text handshake.
            if (!FlexSettings.IsDictionaryKeyDefined(parameters, pnameString))
            {
                pnameString = shortSHand;
            }
            _serialPort.Handshake = (Handshake)Enum.Parse(typeof(Handshake),
                FlexSettings.GetWithDefaultValue(parameters, pnameString, "None"), true);

            // read tmo
            pnameString = SRdTmo;
            if (!FlexSettings.IsDictionaryKeyDefined(parameters, SRdTmo))
            {
                pnameString = shortSRdTmo;
            }
            // Timeouts are in milliseconds; the Timeout.Infinite default (-1) lets reads and
            // writes wait without limit.
            _serialPort.ReadTimeout = FlexSettings.GetIntWithDefaultValue(parameters, pnameString, Timeout.Infinite);

            // write tmo
            pnameString = SWrTmo;
            if (!FlexSettings.IsDictionaryKeyDefined(parameters, SWrTmo))
            {
                pnameString = shortSWrTmo;
            }
            _serialPort.WriteTimeout = FlexSettings.GetIntWithDefaultValue(parameters, pnameString, Timeout.Infinite);


            // rts
            _serialPort.RtsEnable = FlexSettings.GetBoolWithDefaultValue(parameters, SCtsEnable, true);
            // dtr
            _serialPort.DtrEnable = FlexSettings.GetBoolWithDefaultValue(parameters, SDtrEnable, true);
        }

        /// <summary>
        /// A different media name is rejected with an exception before anything changes. wasOpen is
        /// read before any close, so only a port that was open on entry is reopened below.
        /// </summary>
        protected override void ApplyMediaImpl(string pMediaName, Dictionary<string, string> parameters)
        {
            bool portWasClosed = false;
            bool wasOpen = _serialPort.IsOpen;

            if (String.Compare(pMediaName, MediaSerial.mediaName, true) != 0)
            {
                throw new Exception("MediaSerial.ApplyMediaImpl: not supported media parameters!");
            }

            // serial port is a special weird thing
            // as for threads, it's better to close it and reopen it again
            // if we aren't changing name ( = serial port number)
            string portname = FlexSettings.GetWithDefaultValue(parameters, SPort, _serialPort.PortName);
            // if port name has been changed
            if (portname != _serialPort.PortName)
            {
                // close port
                portWasClosed = true;
                // SerialPort does not accept a new PortName while open. CloseImpl stops the
                // reading thread, which closes the port before InitSerialPort writes the new name.
                this.CloseImpl();
            }

            // setup new configuration (do not change port no!)
            this.InitSerialPort(parameters);

            // if port has been closed
            if (portWasClosed)
            {
                // if was open, then reopen it
                if (wasOpen)
                {
                    // Reopening starts a fresh reading thread and raises CONNECTED again.
                    this.OpenImpl();
                }
            }
        }

        /// <summary>
        /// Returns the bare port name, e.g. "COM3", whereas GetUniqConnIdFromSettings builds
        /// "serial:port=COM3".
        /// </summary>
        public override string GetUniqueConnectionId()
        {
            return _serialPort.PortName;
        }

        /// <summary>
        /// Does nothing when the port is already open. The exception count is reset first so
        /// ReadImpl works again after an earlier failure; an open failure is logged and rethrown.
        /// </summary>
        protected override void OpenImpl()
        {
            if (!_serialPort.IsOpen)
            {
                _exceptionCount = 0;
                try
                {
                    _serialPort.Open();                    
                }
                catch (Exception e)
                {
                    // failed to open serial port
                    _readThread = null;
                    Norvinia.Diagnostics.Trace.Error("MediaSerial.OpenImpl:  Failed to open " + _serialPort.PortName.ToString() + " Msg: " + e.Message);
                    // forward exception to higher level
                    throw e;
                }
                if (_serialPort.IsOpen)
                {
                    Norvinia.Diagnostics.Trace.Info("MediaSerial.OpenImpl: Success opening " + _serialPort.PortName.ToString());
                    // indicate thread is running
                    _connThreadDead.Reset();
                    _readThread = new Thread(new ThreadStart(this.ReadingThread));
                    // Set before Start because the do-while loop checks it after its first pass;
                    // left false, the thread would end after one iteration.
                    _threadRunning = true;
                    _readThread.Start();
                    // Handlers see CONNECTED only after the reading thread is running.
                    MakeDelegateCall(IMediaInterface.eventCode.CONNECTED);
                }
            }
        }

        /// <summary>
        /// If reading IsOpen throws, the exception is counted through ReportException and the
        /// result stays true.
        /// </summary>
        public override bool IsOpen()
        {
            bool res = true;
            try
            {
                res = _serialPort.IsOpen;
            }
            catch (Exception)
            {
                this.ReportException();
            }
            return res;
        }

        /// <summary>
        /// Runs on _readThread and never reads data itself: while a handler is hooked it checks
        /// BytesToRead and raises RX_BYTES, and the bytes stay in the port until something calls
        /// ReadImpl. After the first exception from BytesToRead it raises EXCEPTION once and stops
        /// reporting, but keeps looping until CloseImpl clears _threadRunning. On exit it closes
        /// the port and signals _connThreadDead.
        /// </summary>
        private void ReadingThread()
        {
            _connThreadDead.Reset();

            Trace.Debug("MediaSerial.RdThrd: " + base.GetUniqueMediaConnectionId() + " Thread start");

            bool dataAvailable = false;
            bool threadReportBytes = true;
            do
            {
                dataAvailable = false;
                // check if we have some room for the data
                if (base.IsEventHandlerHooked)
                {
                    if (threadReportBytes)
                    {
                        try
                        {
                            if (_serialPort.BytesToRead > 0)
                            {
                                dataAvailable = true;
                            }
                        }
                        catch (Exception)
                        {
                            Trace.Error("MediaSerial.RdThrd: " + base.GetUniqueMediaConnectionId() + " Exception. Stopped, waiting to be Closed");
                            MakeDelegateCall(IMediaInterface.eventCode.EXCEPTION);
                            this.ReportException();
                            // From here the loop only sleeps, so EXCEPTION is raised once per open
                            // rather than on every pass.
                            threadReportBytes = false;
                            dataAvailable = false;
                        }
                        if (dataAvailable)
                        {
                            MakeDelegateCall(IMediaInterface.eventCode.RX_BYTES);
                        }
                    }
                }

                if (!dataAvailable)
                {
                    // Sleeps only when nothing was reported; while bytes stay unread, RX_BYTES is
                    // raised again on the next pass without delay.
                    Thread.Sleep(1);
                }
            } while (_threadRunning);
            Thread.Sleep(5);
            Trace.Debug("MediaSerial.RdThrd:    " + base.GetUniqueMediaConnectionId() + " Thread terminating");

            // close serial port inside of _readThread ...
            try
            {
                // Closing here, after the loop, means Close never runs while this thread is inside
                // BytesToRead.
                _serialPort.Close();
            }
            catch (Exception)
            {
                Trace.Error("MediaSerial.RdThrd:    " + base.GetUniqueMediaConnectionId() + " Exception while closing (removed USB serial port etc?) ");
                this.ReportException();
            }
            Trace.Debug("MediaSerial.RdThrd:    " + base.GetUniqueMediaConnectionId() + " Port is closed");
            // signal thread is dead
            _connThreadDead.Set();
            // Cleared so a later CloseImpl finds no thread to wait for.
            _readThread = null;
            Norvinia.Diagnostics.Trace.Debug("MediaSerial.RdThrd EXIT" + base.GetUniqueMediaConnectionId());
        }


        /// <summary>
        /// Writes only while the port reports open. A failure is reported as TX_EXCEPTION and not
        /// rethrown, so the caller sees nothing through the call itself.
        /// </summary>
        protected override void WriteImpl(byte[] buffer, int offset, int count)
        {
            if (this.IsOpen())
            {
                try
                {
                    _serialPort.Write(buffer, offset, count);
                }
                catch (Exception e)
                {
                    Norvinia.Diagnostics.Trace.Error("MediaSerial.WriteImpl: Exception " + base.GetUniqueMediaConnectionId());
                    ReportException(IMediaInterface.eventCode.TX_EXCEPTION, 
                        "MediaSerial.WriteImpl: Exception " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns 0 without touching the port once any exception has been counted since the last
        /// OpenImpl. A read timeout is logged and also gives 0; other exceptions from Read reach
        /// the caller.
        /// </summary>
        protected override int ReadImpl(byte[] buffer, int offset, int maxcount)
        {
            int count = 0;
            if (this.GetExceptionCount() == 0)
            {
                try
                {
                    count = _serialPort.Read(buffer, offset, maxcount);
                }
                catch (TimeoutException)
                {
                    Norvinia.Diagnostics.Trace.Warn("MediaSerial.ReadImpl: timeout " + base.GetUniqueMediaConnectionId());
                }
            }

            return (count);
        }

        /// <summary>
        /// Acts only when the port is open and no close is already running. It asks the reading
        /// thread to stop and waits up to 1000 ms; DISCONNECTED is raised whether or not the signal
        /// came in time.
        /// </summary>
        protected override void CloseImpl()
        {
            bool killedNicelyOK = true;
            Trace.Debug("MediaSerial.CloseImpl: " + base.GetUniqueMediaConnectionId() + " Enter");
            if (this.IsOpen() && !_closing)
            {
                _closing = true;
                if (_readThread != null)
                {
                    Trace.Debug("MediaSerial.CloseImpl: " + base.GetUniqueMediaConnectionId() + " Kill the conn thread ");
                    // make shutdown if thread is running
                    _threadRunning = false;
                    // WaitOne returns false when 1000 ms pass without the thread setting
                    // _connThreadDead.
                    killedNicelyOK = _connThreadDead.WaitOne(1000, false);
                    if (!killedNicelyOK)
                    {
                        Trace.Warn("MediaSerial.CloseImpl: WARNING !!!!! No sig rcvd " + base.GetUniqueMediaConnectionId());
                    }
                }
                Trace.Debug("MediaSerial.CloseImpl: " + base.GetUniqueMediaConnectionId() + " Close serial port. CloseOk=" + killedNicelyOK.ToString());
                _closing = false;
                // inform the owner that port has closed
                MakeDelegateCall(IMediaInterface.eventCode.DISCONNECTED);
            }
        }

        /// <summary>
        /// Values in milliseconds go straight to the port, as the constructor's timeouts do.
        /// </summary>
        protected override void SetReadingTimeoutImpl(int timeOutMs)
        {
            _serialPort.ReadTimeout = timeOutMs;
        }

        protected override void SetWritingTimeoutImpl(int timeOutMs)
        {
            _serialPort.WriteTimeout = timeOutMs;
        }

        public override bool IsDataToReadAvailable()
        {
            return (_serialPort.BytesToRead > 0);
        }

        /// <summary>
        /// Appends the system's current serial port names after any entries already in lst. An
        /// exception is swallowed, and lst keeps whatever was added before it.
        /// </summary>
        public static void GetInterfaceList(ref  List<String> lst)
        {
            // fill list with interfaces for this media
            try
            {
                String[] intarray = SerialPort.GetPortNames();
                foreach (string s in intarray)
                {
                    lst.Add(s);
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Gives the same form that GetMedia builds from a bare "COM3"; the port key is required.
        /// </summary>
        public static String GetUniqConnIdFromSettings(Dictionary<string, string> parameters)
        {
            string conn = "serial:port=" + FlexSettings.GetRequiredKey(parameters, SPort);
            return conn;
        }

    }
}
