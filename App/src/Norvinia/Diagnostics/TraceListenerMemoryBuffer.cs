using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

using System.Threading;

namespace Norvinia.Diagnostics
{
   
    /// <summary>
    /// Provides a simple {@link System.Diagnostics.TraceListener} that
    /// redirects tracing output memory buffer
    /// </summary>
    public class TraceListenerMemoryBuffer : System.Diagnostics.TraceListener
    {
        Mutex _memTraceMutex;
        System.Collections.Generic.List<string> _traceBufList;
        /// <summary>
        /// The count is checked before adding, so the buffer holds at most 1201 lines. At 1201
        /// lines, one is removed and one is added.
        /// </summary>
        int _traceBufLineCount = 2 * 600;
        
        public TraceListenerMemoryBuffer()
        {
            // The mutex is not owned at creation. A Mutex must be released on the thread that
            // acquired it, which StoreLine and GetStoredTrace both do within one call.
            _memTraceMutex = new Mutex(false);
            _traceBufList = new List<string>();
        }

     
        public override void Write(string message)
        {
            // Write and WriteLine both store a separate entry. Fragments from Write become lines
            // of their own.
            StoreLine(message);
        }


        public override void WriteLine(string message)
        {
            StoreLine(message);
        }

        public override void Close()
        {
            // Clearing leaves the listener usable. Later writes refill the buffer.
            if (_traceBufList != null) {
                _traceBufList.Clear();
            }
        }

        /// NOP for console.. might be needed worth of the file-logging.
        /// <PermissionSet>
        /// 	<IPermission class="System.Diagnostics.PerformanceCounterPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true"/>
        /// </PermissionSet>
        public override void Flush()
        {
        }

        /// <summary>
        /// NOP for console.. might be needed worth of the file-logging.
        /// </summary>
        protected override void WriteIndent()
        {

        }

        /// NOP for console.. might be needed worth of the file-logging.
        /// <PermissionSet>
        /// 	<IPermission class="System.Diagnostics.PerformanceCounterPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true"/>
        /// </PermissionSet>
        private bool EnsureWriter()
        {

            return true;
        }

        private void StoreLine(string s)
        {
            // The wait is at most 2 seconds. On timeout, the message is dropped without notice.
            bool lockResult = _memTraceMutex.WaitOne(2 * 1000, false);
            if (lockResult) {
                // Delete top..
                if ( _traceBufList.Count > _traceBufLineCount ) {
                     // Removing index 0 shifts every remaining entry, so each store at the cap
                     // costs about 1200 moves.
                     _traceBufList.RemoveAt( 0 );
                }
                _traceBufList.Add(s);
                _memTraceMutex.ReleaseMutex();
            }
        }


        /// <summary>
        /// Obtain the buffer data - obvioulsy thread safe to be used while
        /// such code is running, that keeps updateing.
        /// </summary>
        public string GetStoredTrace(int depthBytes)
        {
            // On a lock timeout this returns an empty string rather than partial data.
            string s = String.Empty;

            // The starting capacity assumes about 140 characters per line: 1200 * 140 = 168000
            // characters.
            StringBuilder sb = new StringBuilder( _traceBufLineCount * 140 );
            bool lockResult = _memTraceMutex.WaitOne(2000, false);
            if (lockResult) {
                foreach (string i in _traceBufList) {
                    sb.Append(i);
                    // Every entry ends with CRLF, whether it came from Write or WriteLine.
                    sb.Append("\r\n");
                }
                _memTraceMutex.ReleaseMutex();
            }
            s = sb.ToString();
            sb.Length = 0;
            sb.Capacity = 1;
            return s;
        }
    }
}
