using System;
using System.Diagnostics;

namespace Norvinia.Diagnostics
{

	/*
	 * TraceListenerConsole
	 * console output listener for application tracing
	 * 
	Summary:
	Listens write output to console.
	*/

	public static class TraceContext
	{ // class TraceContext
		/// <summary>
		/// Each thread sees its own value; a thread that never set it reads null.
		/// </summary>
		public static System.Threading.ThreadLocal<string> TraceCtx = new System.Threading.ThreadLocal<string>();
	} // class TraceContext

	public class LogEntry
	{ // class TraceLogEntry
		public string ctx;
		public string message;
		/// <summary>
		/// Either field may be null; the console writer tests ctx with IsNullOrEmpty.
		/// </summary>
		public LogEntry( string _ctx , string _message )
		{ // constructor
			ctx = _ctx;
			message = _message;
		} // constructor
	} // class TraceLogEntry

	public class TraceListenerConsole : System.Diagnostics.TraceListener, IContextAwareTraceListener
	{ // class TraceListenerConsole
		public TraceListenerConsole()
		{ // constructor
		} // constructor


		public override void Write(string message)
		{ // func Write
			Console.Write(message);
		} // func Write

		public override void WriteLine(string message)
		{ // func WriteLine
			Console.WriteLine(message);
		} // func WriteLine




		public void WriteLE(LogEntry le)
		{ // func WriteLE
			Console.Write(( string.IsNullOrEmpty( le.ctx ) ? fn.O() : fn.O() )+ le.message);
		} // func WriteLE

		public void WriteLineLE(LogEntry le)
		{ // func WriteLineLE
			// The context and its delimiters are written only when ctx is non-empty; otherwise a
			// fixed prefix comes before the message.
			Console.WriteLine(( string.IsNullOrEmpty( le.ctx ) ? fn.aao() : fn.aal() + le.ctx + fn.aan()) + le.message);
		} // func WriteLineLE





		/// <summary>
		/// Nothing is buffered here, so Close and Flush have nothing to release.
		/// </summary>
		public override void Close()
		{ // func Close
		  // action not supported; just for interface
		} // func Close
		public override void Flush()
		{ // func Flush
		  // action not supported; just for interface
		} // func Flush
		protected override void WriteIndent()
		{ // action WriteIndent
		  // when TraceOutputOptions fields not is supported, this delegator not necessary
		} // action WriteIndent





		bool CheckAutoFlush()
		{ // func CheckAutoFlush
			return true;
		} // func CheckAutoFlush
	} // class TraceListenerConsole

}
