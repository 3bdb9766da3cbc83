using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using System.Text;

namespace Norvinia.Diagnostics
{

	/*
	 * TraceListenerMemoryBuffer
	 * memory buffer listener for application tracing
	 * 
	Summary:
	Keeps the last written messages in memory.
	*/
	public class TraceListenerMemoryBuffer : System.Diagnostics.TraceListener, IContextAwareTraceListener
	{ // class TraceListenerMemoryBuffer

		Mutex mutexCollectionLock;
		List< LogEntry > messagesBuffer;
		/// <summary>
		/// Trimming starts only once Count exceeds this, so the list holds up to 1201 entries.
		/// </summary>
		int memoryBufferMessagesCount = 1200; // Buffer: ~ 1200 messages

		public TraceListenerMemoryBuffer()
		{ // constructor
			// Created unowned; ReleaseMutex must run on the same thread that waited.
			mutexCollectionLock = new Mutex( false );
			messagesBuffer = new List< LogEntry >();
		} // constructor


		public override void Write(string message)
		{ // func Write
			LogEntry le = new LogEntry( fn.O() , message );
			StoreLogEntry( le );
		} // func Write

		public override void WriteLine(string message)
		{ // func WriteLine
			LogEntry le = new LogEntry( fn.O() , message );
			StoreLogEntry( le );
		} // func WriteLine


		public void WriteLE(LogEntry le)
		{
			StoreLogEntry( le );
		}

		public void WriteLineLE( LogEntry le )
		{
			StoreLogEntry( le );
		}





		public override void Close()
		{ // func Close
			if ( messagesBuffer != null )
			{ // if
				messagesBuffer.Clear();
			} // if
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


		// Store
		//  internal (store to buffer)
		void StoreLogEntry( LogEntry aLogEntry )
		{ // action StoreMessage
			// If the lock is not taken within 2 seconds, the entry is dropped without an error.
			bool lockSucc = mutexCollectionLock.WaitOne( 2000 , false );
			if ( lockSucc )
			{ // if lock success
				if ( messagesBuffer.Count > memoryBufferMessagesCount )
				{ // if
					// The oldest entry goes first; removing index 0 shifts the whole list.
					messagesBuffer.RemoveAt( 0 );
				} // if
				messagesBuffer.Add( aLogEntry );

				mutexCollectionLock.ReleaseMutex();
			} // if lock success
		} // action StoreMessage


		/// <summary>
		/// Возвращает пересчитанные в строки накопившиеся в памяти сообщения.
		/// </summary>
		public string GetStoredTrace( int depthBytes )
		{ // func GetStoredTrace
			string resultText = string.Empty;
			// Sized for about 140 characters per message: 1200 * 140 = 168000.
			StringBuilder tsb = new StringBuilder( memoryBufferMessagesCount * 140 );

			// On timeout nothing is appended, and an empty string is returned.
			bool lockSucc = mutexCollectionLock.WaitOne( 2000 , false );
			if ( lockSucc )
			{ // if lock success
				foreach ( LogEntry le in messagesBuffer )
				{ // foreach queued
					tsb.Append( le.message );
					tsb.Append( fn.aaa() );
				} // foreach queued

				mutexCollectionLock.ReleaseMutex();
			} // if lock success

			resultText = tsb.ToString();

			// Shrinks the builder's storage once the text has been copied out.
			tsb.Length = 0;
			tsb.Capacity = 1;

			return resultText;
		} // func GetStoredTrace
	} // class TraceListenerMemoryBuffer

}
