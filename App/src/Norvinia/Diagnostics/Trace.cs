using System;
using System.Text;

namespace Norvinia.Diagnostics
{
	/// <summary>
	/// The Trace class is used to easily generate run-trace strings which can be seen either 
	/// in the console window or in  a log file. The traces are wrapped with current date and time.
	/// All members are static: the same trace is used in all classes within the same application.
	/// </summary>
    public class Trace
    {
		public const string cFlushImmediately="<:fsh:>";
		public enum Type { Fatal, Error, Warn, App, Info, Debug, Msg, Gen, Bytes };	// Don't even think about changing the order here, there are dependencies in the code. Examines LogSymbols.

		public static bool SynchConsoleMode = false;		// If true, no background thread is created for writing, the -ve impact on performance is presumed!
		public const int ciStartUpPeriodMs=2500;			// Within 2.5 secs after startup all types but Debug are written, even if not enabled

		#region InternalMembers
		public const int _cNormalFlushRateMs = 500;			// Normally it is imposed that writes cannot come faster to the trace file than this
		static string _timestampFormat="yyyy-MM-dd HH:mm:ss.fff ";
		static string[] LogSymbols={"F-ERROR ", "E-ERROR ", "W ", "A ","I ", "D ", "M ", "_ ","B "};		// WARNING! These symbols must follow the strict order of Trace.Type
		public delegate void LineMonitorCb(string traceLine);
		static LineMonitorCb _monitorCb=null;
		static string ImmediateFlushTypes=",W ,E-ERROR ,F-ERROR ,"; // Types which ignore the "continuous flush" flag
		#endregion
		#region StaticMembers
		static bool[] _typeEnabled=new bool[13];
        static int[] _diagCounters = new int[13];
		static int _EnableCount=0;
		static int _lineCount=0;
		static int _lineCountAbsTimeStampPrinted=0;
		static bool _enabled=false;
		static bool _deltaMs=false;
		static bool _continous_flush=false;
		static DateTime _dtLastFlush = DateTime.MinValue;
		static DepratecatedTraceCompatibilityAdapter _deprecatedAdapter = new DepratecatedTraceCompatibilityAdapter();
		static DateTime _dtStart=DateTime.Now;
		static bool _startup=true;
		static DateTime _dtLastWrite=DateTime.Now;
		static System.Collections.Generic.List<System.Diagnostics.TraceListener> _listeners=null;
		static System.Collections.Generic.List<string> _queue=new System.Collections.Generic.List<string>();
		static System.Collections.Generic.List<string> _writequeue=new System.Collections.Generic.List<string>();
		static System.Threading.Mutex _listenerListMutex=new System.Threading.Mutex();
		static System.Threading.Mutex _queueMutex=new System.Threading.Mutex();
		static System.Threading.Thread _writerTh=null;
		static System.Threading.AutoResetEvent _tracesToWrite=new System.Threading.AutoResetEvent(false);
		static StringBuilder _builder=new StringBuilder(2048);

		static bool _tlConsoleAdded=false;
		static bool _tlMemBufferAdded = false;
		static TraceListenerMemoryBuffer _tlMb = null;
		#endregion

		static string _traceFilter="";
		static string _appName="";
		static bool _fileTraceEnabled=false;

        static Trace()
        {
			_listeners = new System.Collections.Generic.List<System.Diagnostics.TraceListener>();
			_listeners.Add(new System.Diagnostics.DefaultTraceListener());
        }
		
		/// <summary>
		/// When set to true, every listener is flushed after each line written to it. 
		/// When set to false, the listeners are flushed once per batch, written at most every 500ms unless an error or warning arrives.
		/// </summary>
		public static bool FlushContinuously {get{return _continous_flush;}set{_continous_flush=value;}}
		
		/// <summary>
		/// Give your application a user defined, invariable name. This name will appear 
		/// for every line in the trace
		/// </summary>
		public static string AppName
		{
			get{return _appName;}
			set{_appName=value;} 
		}
		// Use this to temporarily disable traces or to enable them back again.
		// Disabling closes the trace.
		public static bool Enabled 
		{
            get
            {
                return _enabled;
            }
            set
            {
                if (!value)
                {
                    if (_enabled) Close();
                }
                else
                {
                    _EnableCount++;
                }
                _enabled = value;
            }
		}
		/// <summary>
		/// This is a string representation of traceFilter
		/// </summary>
		public static string Filter{get{return _traceFilter;}}
		/// <summary>
		/// Enable a trace of a specific Trace.Type
		/// </summary>
		/// <param name="type">The type required to be enabled</param>
		public static void Enable(Type type)
		{
            if (((int)type) < _typeEnabled.Length)
            {
                _typeEnabled[(int)type] = true;
            }
		}
        /// <summary>
        /// Reset all event type counters (GetDiagCounter) to zero
        /// </summary>
		public static void ResetDiags()
		{
			for(int i=0; i<_diagCounters.Length; i++)
			{
				_diagCounters[i]=0;
			}
		}
        /// <summary>
        /// Get the diag counter for a specific type
        /// </summary>
        /// <param name="type">The trace of which the counter is required</param>
		public static int GetDiagCounter(Type type)
		{
			return _diagCounters[(int)type];
		}
        /// <summary>
        /// Determine if a specific type of trace is enabled
        /// </summary>
        /// <param name="type">The trace to check</param>
		public static bool IsEnabled(Type type)
		{
			return ((int)type<_typeEnabled.Length) ? _typeEnabled[(int)type] : false; 
		}

        /// <summary>
		/// Adds a trace listener to the list of listeners.
        /// Typically allows to copy the same trace output to console and file.
        /// There is a default listener which dumps the trace to the diagnostic system (listening, for eg. DbgView).
        /// </summary>
		/// <param name="tlis">The listener - a class based on TraceListener.</param>
		public static void AddListener(System.Diagnostics.TraceListener tlis)
		{
			_listenerListMutex.WaitOne();
			_listeners.Add(tlis);
			_listenerListMutex.ReleaseMutex();
		}
		/// <summary>
		/// Adds a console listener to the list of listeners.
		/// Typically allows to copy the same trace output to console and file.
		/// </summary>
		public static void AddListenerConsole()
		{
			if(!_tlConsoleAdded)
			{
				_tlConsoleAdded=true;
				AddListener(new TraceListenerConsole());
			}
		}
		/// <summary>
		/// Adds a memory buffer listener to the list of listeners.
		/// It keeps the "last n characters" of output in a memory buffer.
		/// </summary>
		public static void AddListenerMemoryBuffer()
		{
			if (!_tlMemBufferAdded)
			{
				_tlMemBufferAdded=true;
				_tlMb=new TraceListenerMemoryBuffer();
				AddListener(_tlMb);
			}
		}
		
		/// <summary>
		/// Adds a file listener to the list of listeners and enables the trace.
		/// Typically allows to copy the same trace output to console and file.
		/// </summary>
		/// <param name="fileName">Where to write the trace</param>
		/// <param name="append">Should a new trace file take over where the old one left, or will the previous trace just replaced</param>
		public static void AddListenerFileOutput(string fileName, bool append)
		{
			if(!_fileTraceEnabled)
			{
				_enabled=true;
				_fileTraceEnabled=true;			
				System.Diagnostics.TextWriterTraceListener fileOutput=new System.Diagnostics.TextWriterTraceListener(new System.IO.StreamWriter(fileName,append));
				AddListener(fileOutput);
				// Write a line to tell the creation time: useful when Trace takes over an existing trace log
				NMIWrite(" - - - ");
				NMIWrite(" - - -  System START with a log file at local time "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			}
		}
		/// <summary>
		/// Gets the memory buffer trace contents, if the listener has been previously added using AddListenerMemoryBuffer 
		/// </summary>
		/// <param name="depthBytes">The maximum number of characters to return, probably less characters are available.</param>
		/// <returns>Textform of the trace contents in the buffer.</returns>
		public static string GetMemoryBufferTrace(int depthBytes)
		{
			if(_tlMemBufferAdded && _tlMb!=null)
			{
				return _tlMb.GetStoredTrace(depthBytes);
			}
			else
				return string.Empty; // Not initialized. The return can be empty also if the buffer really is empty, please remember
		}
		
		/// <summary>
		/// Sets a callback which receives every line of output written toward the Trace sinks.
		/// </summary>
		/// <param name="monitorCallback">Delegate callback for root monitoring of the every line of output toward Trace sinks. The call is synchronous</param>
		public static void Configure(LineMonitorCb monitorCallback)
		{
			_monitorCb=monitorCallback;
		}
		/// <summary>
		/// Sets the line monitor callback and configures the trace, see Configure(string).
		/// </summary>
		/// <param name="s">Configure trace behaviour using a configure string.</param>
		/// <param name="monitorCallback">Delegate callback for root monitoring of the every line of output toward Trace sinks. The call is synchronous</param>
		public static void Configure(string s, LineMonitorCb monitorCallback)
		{ 
			_monitorCb=monitorCallback;
			Configure(s);
		}
		/// <summary>
		/// Sets the application name and configures the trace, see Configure(string).
		/// </summary>
		/// <param name="config">Configure trace behaviour using a configure string.</param>
		/// <param name="name">Give your application a user defined, invariable name</param>
		public static void Configure(string config, string name)
		{
			_appName=name;
			Configure(config);
		}
		/// <summary>
		/// Sets the application name, configures the trace (see Configure(string)) and,
		/// if a file name is given, appends the trace to that file.
		/// </summary>
		/// <param name="config">Configure trace behaviour using a configure string.</param>
		/// <param name="name">Give your application a user defined, invariable name</param>
		/// <param name="optTraceFileName">Optional trace file name, may be null or empty</param>
		public static void Configure(string config, string name, string optTraceFileName)
		{
			_appName=name;
			Configure(config);
			if(!string.IsNullOrEmpty(optTraceFileName))
				AddListenerFileOutput(optTraceFileName,true);
		}
		/// <summary>
		/// Configures the trace class: which event types are traced, where the trace goes (console, file) and the timestamp format.
		/// By default trace goes the the Windows "output trace". This is sufficient for development and debugging.
		/// For production environments you may need to configure the console trace listener or a listener writing to a file.
		/// Each call first disables all event types and then applies the string.
		/// </summary>
		/// <param name="s">Configure trace behaviour using a configure string.
		/// <br>Examples:
		/// <br><code>Trace.Configure("CO"); // Send trace to console and file 'trace_#YYYY-#MM-#DD.log'</code>
		/// <br><code>Trace.Configure("all!"); // Enable all types, alias to: Trace.Configure("ABFEWIDMG!"); </code>
		/// <br>
		/// <br><b>Disabling</b>
		/// <br>An empty string, "null", "none", "false" or "off" disables the trace.
		/// <br>
		/// <br><b>Keywords for types of messages. </b>
		/// <br><code>main or messages</code> - alias for <code>CQMWEF</code> - main application trace
		/// <br><code>full or all</code> - alias for <code>ABFEWIDMG</code> - full deep trace - probably too much trace printed
		/// <br>
		/// <br><b>Individual trace event types </b>
		/// <br><code>F</code>fatal errors ("F-ERROR")
		/// <br><code>E</code>errors ("E-ERROR")
		/// <br><code>B</code>to enable trace of data : RX or TX
		/// <br><code>W</code>to enable warning messages
		/// <br><code>A</code>to enable application messages
		/// <br><code>I</code>to enable information messages
		/// <br><code>D</code>to enable debug messages
		/// <br><code>M</code>to enable message traces
		/// <br><code>G</code>to enable general messages
		/// <br><code>-</code>the following types are disabled, <code>+</code>the following types are enabled
		/// <br>
		/// <br><b>Enabling</b>
		/// <br><code>!</code>Enable trace immediately (i.e. same than Trace.Enabled = true)
		/// <br>
		/// <br><b>Time format configuration</b>
		/// <br><code>L</code>yyyy-MM-dd HH:mm:ss.fff
		/// <br><code>S</code>dd HH:mm:ss.fff
		/// <br><code>Q</code>days hh:mm:ss.fff elapsed since start
		/// <br><code>T</code>add the milliseconds since the previous line
		/// <br> 
		/// <br><b>Destinations for text of configured trace event types. </b>
		/// <br><code>C</code>to add a console listener <br><code>O</code>to copy to the file 'trace_#YYYY-#MM-#DD.log'
		/// </param>
		static public void Configure(string s)
		{
			if(string.IsNullOrEmpty(s))
			{
				Enabled=false;
				return;
			}
			if(s=="null" || s=="none" || s=="false" || s=="off")
			{
				Enabled=false;
				return;
			}
			// Backward compatible support: replace 'messages' or 'main' by normal configuration
			if(s.IndexOf("main")==0 || s.ToLower().IndexOf("messages")==0 || s.ToLower().IndexOf("msgs")==0)
			{
				s=s.Replace("messages", "CQMWEF");
				s=s.Replace("main", "CQMWEF");
			}
			// Backward compatible support: replace 'all' or 'full' by normal configuration
			if(s.IndexOf("all")==0 || s.IndexOf("full")==0)
			{
				s=s.Replace("all", "ABFEWIDMG").Replace("full", "ABFEWIDMG");
			}
			if(s!=null)
				_traceFilter=s;
			//
			_EnableCount++;
			//
			// Disable everything and then apply future rules
			for (int i=0; i<_typeEnabled.Length; i++)
			{
				_typeEnabled[i]=false;
			}
			bool on=true;
			char c;
			for(int p=0; p<s.Length;p++)
			{
				c=s[p];
				switch(c.ToString().ToUpper()[0])
				{
					case ',': break; // Filler character to enhance readability that has no particaular significance
					// Unused letters
					case 'H': break;
					case 'J': break;
					case 'K': break;
					case 'N': break;
					case 'P': break;
					case 'R': break;
					case 'U': break;
					case 'V': break;
					//
					case 'B': _typeEnabled[(int)Type.Bytes]=on;	break;
					case 'F': _typeEnabled[(int)Type.Fatal]= on; break;
					case 'E': _typeEnabled[(int)Type.Error]= on;	break;
					case 'W': _typeEnabled[(int)Type.Warn]= on; break;
					case 'A': _typeEnabled[(int)Type.App]= on; break;
					case 'I': _typeEnabled[(int)Type.Info]= on; break;
					case 'D': _typeEnabled[(int)Type.Debug]= on; break;
					case 'M': _typeEnabled[(int)Type.Msg]= on; break;
					case 'G': _typeEnabled[(int)Type.Gen]= on; break;
					case 'C': AddListenerConsole(); break; // Destination: console
					case 'O': AddListenerFileOutput("trace_#YYYY-#MM-#DD.log",false); break; // Destination: log file
					case 'L': _timestampFormat="yyyy-MM-dd HH:mm:ss.fff "; ; break; // T23 char format: 2014-10-29 12:20:23.300 <- timestamp is at characters 0...21, laast character is blank (padding)
					case 'S': _timestampFormat="dd HH:mm:ss.fff "; break; // T15 char format:			   29 12:20:23.300 <- timestamp is at characters 0...13, laast character is blank (padding)
					case 'Q': _timestampFormat=null; break; // Time elapsed since start: days hh:mm:ss.fff
					case 'T': _deltaMs=true; break; // Milliseconds since the previous line
					case '-': on=false; break; // Disable all following
					case '+': on=true; break;  // Enable all following
					case '!': Enabled=true;
						break;		// Enable tracing immediately
					default: break;
				}
			}
		}

		/// <summary>
		/// Disable a trace of certain Type 
		/// </summary>
		/// <param name="type">The trace type of which to disable</param>
		static public void Disable(Type type)
		{
			if(((int)type)<_typeEnabled.Length)
			{
				_typeEnabled[(int)type]=false;
			}
		}

		// Flush. Called from _WriteFlush with the listener list locked.
		static private void FlushToOneListener(System.Diagnostics.TraceListener lis)
		{
			foreach(string s in _writequeue)
				lis.WriteLine(s);
			if(_continous_flush)
				lis.Flush();
		}

		static private void FlushToMonitorCb()
		{
			foreach (string s in _writequeue)
				_monitorCb(s);
		}

		// Be sure this is a locked context
		static private void _WriteFlush()
		{
            // Entire writing is wrapped with listener mutex - so nobody can add new listener or remove one when writing is ongoing
            _listenerListMutex.WaitOne();
            for (int i = 0; i < _listeners.Count; i++)
            {
                FlushToOneListener(_listeners[i]);
            }
            // Call-back version of listeners collection
            if (_monitorCb != null)
                FlushToMonitorCb();

            // Standard cleanup 
            _writequeue.Clear();
            _dtLastFlush = DateTime.Now;

            if (!_continous_flush)
            {
                for (int i = 0; i < _listeners.Count; i++)
                    _listeners[i].Flush();
            }
            _listenerListMutex.ReleaseMutex();
		}

		// The writer thread is created lazily on the first written line - no thread is spawned if tracing is disabled.

		private static void Writer()
		{
			bool fulleventslimitreached = false;
			bool flush=false, flush2=false, stop=false;
			int i1=0,i2=0;
			while (Enabled)
			{
				stop = _tracesToWrite.WaitOne(100,false);
				// First some data - signal has come? Only the counts are taken under the mutex - thus no prolonged mutex locking.
				_queueMutex.WaitOne();
				i1=_queue.Count;
				i2=_writequeue.Count;
				_queueMutex.ReleaseMutex();
				fulleventslimitreached = false;
				if(i1 > 0 || i2 > 0)
				{
					stop = true;
					if (i2 > 255) fulleventslimitreached = true;		// Write essential events to file - cannot wait on flush timers
				}
				if(stop)
				{
					flush=false; flush2=false;
					_queueMutex.WaitOne();

					if (i1>0 || i2>0)
					{
						if (DateTime.Now.Subtract(_dtLastFlush).TotalMilliseconds > _cNormalFlushRateMs)
							flush2=true;							// Flush rate limit has passed
						foreach(string s in _queue)
						{
							if(s.IndexOf(cFlushImmediately) == 0) // flush marker
							{
								fulleventslimitreached = true;
							}
							else
							{
								_writequeue.Add(s); // this accumulates the flushable stuff
							}
						}
						_queue.Clear();

						if ( (flush2 && _writequeue.Count > 0) || fulleventslimitreached)
							flush=true;		// Some flush is still needed?
						
					}
					_queueMutex.ReleaseMutex();
					// Flush! Eventual rate limiting will keep the load even
					if(flush)
					{
						_WriteFlush();							
					}
					System.Threading.Thread.Sleep(1);
				}
			}
			_queueMutex.WaitOne();
			foreach(string s in _queue)
				if(s.IndexOf(cFlushImmediately) != 0)
					_writequeue.Add(s);
			_queue.Clear();
			_queueMutex.ReleaseMutex();
			_WriteFlush();
		}

		private static void CheckThread()
		{
			if(_writerTh ==null)
			{
				_writerTh = new System.Threading.Thread(Writer);
				_writerTh.IsBackground = true;
				_writerTh.Start();
			}
		}
		public static string FormatTime(DateTime dt)
		{
			if(_timestampFormat!=null)
				return dt.ToString(_timestampFormat);
			else
			{
				TimeSpan tsDt=dt.Subtract(_dtStart);
				string ss=string.Format("{0:D2} {1:D2}:{2:D2}:{3:D2}.{4:D3}", tsDt.Days, tsDt.Hours, tsDt.Minutes, tsDt.Seconds, tsDt.Milliseconds);
				return ss;
			}
		}
		
		private static void CoreWriteFormat(DateTime dt, string typetext, string text1)
		{
			// Time stamps.
			if(!SynchConsoleMode)_queueMutex.WaitOne();
			double dtDelta=dt.Subtract(_dtLastWrite).TotalMilliseconds;
			if(dtDelta > 1100)
			{
				if(dtDelta>5000)
				{
					if (dtDelta > 15000)
						_queue.Add("   :::  ");
					_queue.Add("   :::  ");
				}
				_queue.Add("   -:-  "+dtDelta.ToString("F0")+" ms");
				if(dtDelta>5000) { _queue.Add("   :::  "); if (dtDelta > 15000) _queue.Add("   :::  "); }

			}
			_builder.Length=0;
			if(!string.IsNullOrEmpty(_appName))
			{
				_builder.Append("["+_appName+"]");
				_builder.Append(" ");
			}
			_builder.Append(FormatTime(dt)); 
			if(_deltaMs) 
			{
				if(dtDelta>9999.4)
				{
					_builder.Append("     ");
				}
				else
				{
					_builder.Append("-"+((int)dtDelta).ToString("0000"));
				}
			}
			_builder.Append(" ");
			_builder.Append(typetext);
			_builder.Append(text1);
			_lineCount++;
			if(!SynchConsoleMode)
			{
				_queue.Add(_builder.ToString());
				if(ImmediateFlushTypes.IndexOf(typetext) >= 0)
					_queue.Add(cFlushImmediately); // Later on, when the lines are taken out of the queue, 
				// this marker is detected and an immediate flush is done
				CheckThread();
			}
			else
			{
				Console.WriteLine(_builder.ToString());
			}
            _builder.Length = 0;
			_dtLastWrite=dt; // Time stamp for next delta calculation
			if(!SynchConsoleMode)
			{
				_queueMutex.ReleaseMutex();
				_tracesToWrite.Set();
			}
		}

		/// <summary>
		/// Write a line of trace, provided the generic ("G") has been enabled
		/// </summary>
		/// <param name="text">The string to write to trace</param>
		public static void WriteLine(string text)
		{
			if(_enabled)
				WriteLine(Type.Gen, text);
		}

		/// <summary>
		/// Writes a text string to trace if Truth is true and Gen trace is enabled 
		/// </summary>
		/// <param name="truth">Only if this variable is true will the trace be written</param>
		/// <param name="text">The text to be written</param>
		public static void WriteLineIf(bool truth, string text)
		{
			if(truth)
				WriteLine(Type.Gen, text);
		}
		
		/// <summary>
		/// Write text to trace with given type and newline at the end.
		/// </summary>
		/// <param name="type">The type of trace to write</param>
		/// <param name="text">The text to write to trace</param>
		public static void WriteLine(Type type, string text)
		{
			if(_enabled)
			{
				bool tracetype=_typeEnabled[(int)type];
                System.Threading.Interlocked.Increment(ref _diagCounters[(int)type]);
				// During the first 2.5 secs all types but Debug are written, even if not enabled
				
				if(_startup && !tracetype)
				{
					DateTime dts=DateTime.Now;
					if(dts.Subtract(_dtStart).TotalMilliseconds> ciStartUpPeriodMs)
					{
						_startup=false;
					}
					else if(type!=Trace.Type.Debug)
					{
						tracetype=true;
					}
				}
				if(tracetype)
				{
					CoreWriteFormat(DateTime.Now, LogSymbols[(int)type],text);
					if(_lineCount>_lineCountAbsTimeStampPrinted)
					{
						_lineCountAbsTimeStampPrinted+=199; // Absolute UTC and local time is printed every 199 lines
						CoreWriteFormat(DateTime.Now, "D ",">>>>>>>>>>> Timeinfo   UTC "+DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")
							+ "   LOCAL "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")+" >>>>>>>>>>>");
					}
				}
			}
		}
		/// <summary>
		/// Writes with another timestamp than default timestamp
		/// </summary>
		/// <param name="dt">A user defined timestamp, to be used instead of current system time</param>
		/// <param name="type">Which type of subsystem: Info, General, App, Debug</param>
		/// <param name="text">Text to trace</param>
		public static void WriteLineDt(DateTime dt, Type type, string text)
		{
			if(_enabled)
			{
				if(_typeEnabled[(int)type])
					CoreWriteFormat(dt,LogSymbols[(int)type],text);
			}
		}
		/// <summary>
		/// Write a line with the symbol "S ", regardless of the enabled trace types.
		/// </summary>
		/// <param name="text">The text to write.</param>
		public static void NMIWrite(string text)
		{
			if(_enabled)
				CoreWriteFormat(DateTime.Now, "S ", text);
		}

		#region SequenceCode
		/// <summary>
		/// Writes a line of trace using the Data type: ("B")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Bytes(string text)
		{				
			WriteLine(Type.Bytes, text);
		}

		/// <summary>
		/// Write a line of trace of type Fatal: ("F-ERROR")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Fatal(string text)
		{
			WriteLine(Type.Fatal, text);
		}
		/// <summary>
		/// Write a line of trace of type ("E-ERROR")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void TraceError(string text)
		{
			WriteLine(Type.Error, text);
		}
		/// <summary>
		/// Write a line of trace of type ("E-ERROR").
		/// This function has the same functionality as TraceError.
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Error(string text)
		{
			WriteLine(Type.Error, text);
		}
		/// <summary>
		/// Write a line of trace to ("W")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Warn(string text)
		{
			WriteLine(Type.Warn, text);
		}
		/// <summary>
		/// Write a line of trace to ("W").
		/// This function has the same functionality as Warn.
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void TraceWarning(string text)
		{
			WriteLine(Type.Warn, text);
		}
		/// <summary>
		/// Write a line of trace to ("W").
		/// This function has the same functionality as Warn.
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Warning(string text)
		{
			WriteLine(Type.Warn, text);
		}
		/// <summary>
		/// Write a line of trace to ("I")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void TraceInformation(string text)
		{
			WriteLine(Type.Info, text);
		}
		/// <summary>
		/// Write a line of trace to ("I").
		/// This function has the same functionality as TraceInformation.
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Info(string text)
		{
			WriteLine(Type.Info, text);
		}
		/// <summary>
		/// Write a line of trace to ("D")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Debug(string text)
		{
			WriteLine(Type.Debug, text);
		}
		/// <summary>
		/// Write a line of trace to ("M")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Msg(string text)
		{
			WriteLine(Type.Msg, text);
		}
		/// <summary>
		/// Write a line of trace to ("_")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void Gen(string text)
		{
			WriteLine(Type.Gen, text);
		}
		/// <summary>
		/// Write a line of trace to ("A")
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void App(string text)
		{
			WriteLine(Type.App, text);
		}

		/// <summary>
		/// Write a line of trace with generic ("_") as well as write it to console.
		/// </summary>
		/// <param name="text">The string that must be written to traces</param>
		public static void WriteLineToConsoleAlso(string text)
		{
			WriteLine(Type.Gen, text);
			Console.WriteLine(text);
		}
		#endregion
		/// <summary>
		/// Disables the trace, waits for the writer thread to write out the queue, then flushes and closes all attached listeners.
		/// </summary>
		static public void Close()
		{
			_enabled=false;
			if(_writerTh!=null)
			{
				_tracesToWrite.Set(); // Lots of messages may get logged just before the application ends.
				_writerTh.Join();
				_writerTh=null;
			}
			foreach(System.Diagnostics.TraceListener t in _listeners)
			{
				t.Flush();
				t.Close();
			}
		}
    
		// Below this line - some additional functionalities to external classes that wrap the bare-minimum functionality in Trace, but in old, previous form too.
		public static DepratecatedTraceCompatibilityAdapter Listeners {get {return _deprecatedAdapter;}} // Compatibility with System.Diagnostics.Trace

		// Traces with a source name: they pass the filter callback, reach the semantic monitor (the host's own logger) and are written as "[source] text".
		public delegate bool TraceFilterCb(int category, int level, double elapsed, DateTime timestamp, string source, ref string text);
		public delegate void SemanticTraceMonitorCb(string source, int traceType, string message);
		static TraceFilterCb _filterCb=null;
		static SemanticTraceMonitorCb _semanticMonitorCb=null;
		public static void SetTraceFilterCb(TraceFilterCb cb) { _filterCb=cb; }
		public static void SetSemanticTraceMonitor(SemanticTraceMonitorCb cb) { _semanticMonitorCb=cb; }
		public static string GetTraceTypeSymbol(int traceType) { return LogSymbols[traceType]; }
		public static void Info(string source, string text) { WriteSource(Type.Info, source, text); }
		public static void Error(string source, string text) { WriteSource(Type.Error, source, text); }
		public static void Warning(string source, string text) { WriteSource(Type.Warn, source, text); }
		public static void Debug(string source, string text) { WriteSource(Type.Debug, source, text); }
		public static void Msg(string source, string text) { WriteSource(Type.Msg, source, text); }
		static void WriteSource(Type type, string source, string text)
		{
			if(!_enabled)
				return;
			if(_filterCb!=null && !_filterCb((int)type, _lineCount, DateTime.Now.Subtract(_dtLastWrite).TotalMilliseconds, DateTime.Now, source, ref text))
				return;
			if(_semanticMonitorCb!=null)
				_semanticMonitorCb(source, (int)type, text);
			WriteLine(type, "["+source+"] "+text);
		}

    }
}
