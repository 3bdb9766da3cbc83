using System;
using System.Collections.Generic;
using System.Threading;

using Norvinia.Conversions;
using Norvinia.Diagnostics;

namespace Norvinia.Media
{
	/// <summary>
	/// Base interface for Media classes. Gives a standard API for using any communications interface,
	/// serial port, socket, TCP listen, UDP, whatever. A media driver class derives from this class
	/// and implements the abstract *Impl functions. The media is configured with a Media Connection String,
	/// which MediaFactory splits into the media type and its parameters.
	/// </summary>
	/// <example><code>
	/// // Perform all call-backs to this class that carries the new events
	/// myMedia.SetEventHandler(new IMediaInterface.eventHandler(this.MediaCallback));
	/// myMedia.ApplyMedia(connectionString);
	/// myMedia.Open();
	/// byte[] buffer=new byte[255];
	/// myMedia.Write(buffer, 0, buffer.Length);
	/// int numcharsread=myMedia.Read(buffer, 0, buffer.Length);
	/// </code></example>
	public abstract class IMediaInterface
	{
		#region Utilities
		/// <summary>
		/// ReportException writes the numeric value of the code to the trace, so reordering these
		/// members changes the trace output.
		/// </summary>
		public enum eventCode {CONNECTED, RX_BYTES, TX_BYTES, DISCONNECTED, EXCEPTION, RX_EXCEPTION, TX_EXCEPTION};
		public delegate void eventHandler(object o, eventCode mediaEventCode);
		protected eventHandler eventH;

		/// <summary>
		/// Exception count. Incremented by ReportException, reset by Open and ResetExceptionCount.
		/// </summary>
		protected int _exceptionCount; // Unit: pieces counted
		#endregion

		#region Media Interface
		// Access media properties
		public abstract string GetMediaName();
		public abstract string GetUniqueConnectionId();
		public abstract bool IsTextHandshakeSelected();
		public abstract bool IsDataToReadAvailable();
		public abstract bool IsOpen();
		protected string _connectionString = string.Empty;
		
		/// <summary>
		/// Ensures thread safety of counters
		/// </summary>
		protected Mutex _safeAddToSumMutex = new Mutex(false);
		
		/// <summary>
		/// This must be unique throughout all media instances within the application. Preferably globally. 
		/// Automatically calculated from GetUniqueConnectionId() function.
		/// </summary>
		public string UniqueMCI="";
		public DateTime DtOpened = DateTime.MinValue; // Report medium opening time
		#endregion
		#region easymethods
		/// <summary>
		/// Get the unique media instance (connection) identifier
        /// This is constructed from combination GetMediaName+":"+GetUniqueConnectionId.
		/// </summary>
		/// <returns>Media type and connection unique name as a string</returns>
		public string GetUniqueMediaConnectionId()
		{
			// Computed once and cached. An empty result, when both parts are null, is recomputed
			// on every call. A media name "Serial Port" and id "COM 3" give "serial_port:COM_3";
			// only the media name is lowercased.
			if(string.IsNullOrEmpty(UniqueMCI))
			{
				UniqueMCI="";
				if(GetMediaName()!=null)
				{
					UniqueMCI+=GetMediaName().ToLower().Replace(" ", "_");
				}
				if(GetUniqueConnectionId()!=null)
				{
					// The colon is added only after a non-empty media name, so a null name yields
					// the bare id.
					if(!string.IsNullOrEmpty(UniqueMCI))
						UniqueMCI+=":";
					UniqueMCI+=GetUniqueConnectionId().Replace(" ", "_");
				}
			}
			return UniqueMCI;
		}
		
		
		/// <summary>
		/// Ensures thread safety when incrementing a counter ...besides adding it by method 
		/// allows to calculate average on the fly. Adding 0 with a count above 99000 resets the counter.
		/// </summary>
		/// <param name="sum">The counter to addeded</param>
		/// <param name="addAmount">The ingredient to the sum</param>
		/// <param name="count">The 'divider' used to calculate a new average - which is also returned by the call.</param>
		/// <returns>The new average from the increased counter</returns>
		public int SafeAddToSum(ref int sum, int addAmount, int count)
		{
			// Waits at most 10 s; on timeout the sum is left untouched and 0 is returned.
			bool success=_safeAddToSumMutex.WaitOne(10000,false);
			int returnValue=0;
			if(success)
			{
				sum+=addAmount;
				// Adding 0 with a count above 99000 is the reset path, which ResetExceptionCount
				// uses with 999999. Otherwise the result is sum/count in integer division: sum 10,
				// count 4 returns 2. A count of 0 adds without dividing and returns 0.
				if(addAmount==0 && count>99000) { sum=0; } 
				else
				{
					if(count>0) returnValue=sum/count;
				}
				_safeAddToSumMutex.ReleaseMutex();
			}
			else
			{
				Norvinia.Diagnostics.Trace.Fatal("IMedia.SafeAddToSum *** FATAL ERROR: Mutex wait failed ***");
			}
				
			return returnValue;
		}
		#endregion

		//
		#region Transaction count incrementors and getters
		/// <summary>
		/// Exception counted, but no indication of the exception. Does not report the bytes that were part of the exception.
		/// </summary>
		public void ReportException()
		{
			ReportException(eventCode.EXCEPTION, "");
		}
		
		/// <summary>
		/// Counts an exception, writes it to the trace and passes the event code to the event handler.
		/// </summary>
		/// <param name="evCode">The event code passed to the event handler</param>
		/// <param name="errorText">Text written to the trace</param>
		public void ReportException(eventCode evCode, string errorText)
		{
			// Adding 0 with count 1 returns the sum unchanged, so the trace shows the value before
			// this exception. The increment passes count 0, which skips the division.
			int tmp = SafeAddToSum(ref _exceptionCount, 0, 1);
			Norvinia.Diagnostics.Trace.Error("IMedia.RepExC * "+GetUniqueMediaConnectionId()+" PrevCnt: "+tmp+" " +(int)evCode+" "+errorText);
			SafeAddToSum(ref _exceptionCount, 1, 0);
			MakeDelegateCall(evCode);
		}

		/// <summary>
		/// Get the number of exceptions from counter 
		/// </summary>
		/// <returns>Number of times an Exception is counted since the last call of ::ResetExceptionCount()</returns>
		public int GetExceptionCount()
		{
			int tmp = SafeAddToSum(ref _exceptionCount, 0, 1);
			return tmp;
		}
		
		/// <summary>
		/// Resets the counter.
		/// </summary>
		public void ResetExceptionCount()
		{
			Norvinia.Diagnostics.Trace.Debug("IMedia.RstExC * "+GetUniqueMediaConnectionId()+" reset exc cnt");
			SafeAddToSum(ref _exceptionCount, 0, 999999);
		}
		#endregion
		#region EventPropag
		/// <summary>
		/// Passes the event code to the registered event handler, or writes a warning if there is none.
		/// </summary>
		/// <param name="evCode">The event code</param>
		public void MakeDelegateCall(eventCode evCode)
		{
			// The handler runs synchronously on the calling thread. Without one, the event is only
			// traced as a warning.
			if (eventH != null) 
				eventH(this, evCode);
			else
				Norvinia.Diagnostics.Trace.Warn("IMedia.MakeDelegateCall: WARNING no handler. Evcode = "+evCode+" @ "+GetMediaName()+" "+GetUniqueConnectionId());
		}
		/// <summary>
		/// Register a protocol stack or other user level event handler.
		/// </summary>
		/// <param name="handler">Pointer to a function to call when event occurs on the medium</param>
		public void SetEventHandler(eventHandler handler)
		{
			eventH = handler;
		}
		public bool IsEventHandlerHooked { get { return (eventH==null)?false:true;} }
		#endregion
		#region API functions
		#region setparam
		/// <summary>
		/// Set the connection string of the medium.
		/// </summary>
		/// <param name="s">The connection string: media[!:][specialization][:param1,param2..]</param>
		public void SetConnectionString(string s)
		{
			_connectionString=s;
		}
		public string GetConnectionString()
		{
			return _connectionString;
		}

		#endregion
		#region basicops
		public void Open()
		{
			Norvinia.Diagnostics.Trace.Debug("IMedia.Open "+GetMediaName()+":"+GetUniqueConnectionId());
			// The count is zeroed before OpenImpl, so exceptions reported while opening count
			// toward this session.
			_exceptionCount = 0;
			OpenImpl();
			// DtOpened is set only when OpenImpl leaves the medium open; otherwise it stays
			// MinValue, as after Close.
			if(IsOpen())
				DtOpened = DateTime.Now;
			else
				DtOpened = DateTime.MinValue;
		}
		
		public void WriteList(List<byte> data)
		{
			if (IsOpen())
				Write(data.ToArray(), 0, data.Count);
		}
		public void ReadList(List<byte> data)
		{
			if (IsOpen())
			{
				try
				{
					byte[] buffer = new byte[255];
					// At most 255 bytes are taken per call, and only the bytes actually read are
					// appended. A TimeoutException is traced and leaves the list unchanged.
					int numread = Read(buffer, 0, buffer.Length);
					byte[] arr = new byte[numread];
					Array.Copy(buffer, arr, numread);
					data.AddRange(arr);
				}
				catch (TimeoutException)
				{
					Norvinia.Diagnostics.Trace.Warn("IMedia.ReadList timeout @ "+GetUniqueConnectionId());
				}
			}
		}

		public void Write(byte[] buffer, int offset, int count)
		{
// The trace shows at most 1000 bytes, while the full count is passed to WriteImpl.
Norvinia.Diagnostics.Trace.Bytes("Media.Wr     v "
+GetUniqueMediaConnectionId()+".TX len="+count.ToString("D3")+" Data= "
+Norvinia.Conversions.TypeConverter.BytesToSpacedHexStringByLen(buffer, Math.Min(1000,count)," ")); 
      WriteImpl(buffer, offset, count);
		}
		
		public int Read(byte[] buffer, int offset, int maxcount)
		{
			int numread = ReadImpl(buffer, offset, maxcount);
      		// Zero-byte reads are not traced.
      		if(numread>0)
      		{
Norvinia.Diagnostics.Trace.Bytes("Media.Rd     ^ "
+GetUniqueMediaConnectionId()+".RX len="+numread.ToString("D3")+" Data= "
+Norvinia.Conversions.TypeConverter.BytesToSpacedHexStringByLen(buffer, numread," ")); 
      		}
			return numread;
		}
		
		public void Close()
		{
			Norvinia.Diagnostics.Trace.Debug("IMedia.Close "+GetMediaName()+":"+GetUniqueConnectionId());
			CloseImpl();
			DtOpened= System.DateTime.MinValue;
		}
		#endregion
		public void SetReadingTimeout(int timeOutMs) { SetReadingTimeoutImpl(timeOutMs); }
		public void SetWritingTimeout(int timeOutMs) { SetWritingTimeoutImpl(timeOutMs); }
		public void ApplyMedia(string connectionString)
		{
			_connectionString=connectionString;
			string type=MediaFactory.getMediaType(connectionString);
			string parms=MediaFactory.getMediaParameterString(connectionString);
			// Both the media type and the parameter string must be non-empty. Otherwise the error
			// is traced and an exception is thrown, after the connection string has already been
			// stored.
			if(!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(parms))
			{
				Dictionary<string, string> p=MediaFactory.getParameters(parms);
				ApplyMediaImpl(type, p);
			}
			else
			{
				Norvinia.Diagnostics.Trace.Error("IMedia.ApplyMedia Invalid media connection string: '"+connectionString+"'");
				throw new Exception("Invalid media connection string: '"+connectionString+"'");
			}
		}
		#endregion

		// Interface/abstract/pure functions to be implemented by each media driver
		protected abstract void OpenImpl();
		protected abstract void WriteImpl(byte[] buffer, int offset, int count);
		protected abstract int ReadImpl(byte[] buffer, int offset, int maxcount);
		protected abstract void CloseImpl();
		protected abstract void SetReadingTimeoutImpl(int timeOutMs);
		protected abstract void SetWritingTimeoutImpl(int timeOutMs);
		protected abstract void ApplyMediaImpl(string mediaName, Dictionary<string, string> parameters);
		
	}
}
