using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;

using System.Security;
using System.Security.Permissions;

namespace Norvinia.Diagnostics
{
    /// <summary>
    /// Provides a simple {@link System.Diagnostics.TraceListener} that
    /// redirects tracing output to a file
    /// </summary>
    public class TextWriterTraceListener : System.Diagnostics.TraceListener
    {
        /// <summary>
        /// Gets or sets the text writer that receives the tracing or debugging output.
        /// </summary>
        /// <returns>A <see cref="System.IO.TextWriter"/> that receives the tracing or debugging output.</returns>
        internal System.IO.TextWriter writer;
        /// <summary>
        /// Reading Writer may close, roll over or open the file through EnsureWriter. It returns
        /// null when no file could be opened.
        /// </summary>
        public System.IO.TextWriter Writer
        {
            get {
                EnsureWriter();
                return writer;
            }
            // A writer assigned here is kept only while the expanded file name stays the same.
            // EnsureWriter closes it when the name changes.
            set { writer = value; }
        }


        string _Filename_in = String.Empty;

        DateTime _lastFilenameCheck = DateTime.Now;
        string _FileName = String.Empty;

        bool _append = true;

        /// <summary>
        /// Interval in whole seconds between automatic flushes. The check only runs on Write and
        /// WriteLine.
        /// </summary>
        int _autoFlushIntervalSec = 10;
        DateTime _lastFlushDt = DateTime.Now;


        string _NewFilename = String.Empty;

        public TextWriterTraceListener()
        {
        }

        public TextWriterTraceListener(System.IO.Stream stream)
            : this(stream, String.Empty)
        {
        }

        public TextWriterTraceListener(System.IO.TextWriter writer)
            : this(writer, String.Empty)
        {
        }

        public TextWriterTraceListener(string fileName)
        {
            _Filename_in = fileName;
            _lastFilenameCheck = DateTime.Now;
            // Tokens are expanded against the construction time. A null fileName throws
            // NullReferenceException inside getCurrentFilename.
            _FileName = getCurrentFilename(DateTime.Now);
        }


        public TextWriterTraceListener(string fileName, bool append)
        {
            _Filename_in = fileName;
            _lastFilenameCheck = DateTime.Now;
            _FileName = getCurrentFilename(DateTime.Now);
            _append = append;
        }

        public TextWriterTraceListener(string fileName, bool append, int autoFlushIntervalSec)
        {
            _Filename_in = fileName;
            _lastFilenameCheck = DateTime.Now;
            _FileName = getCurrentFilename(DateTime.Now);
            _append = append;
            _autoFlushIntervalSec = autoFlushIntervalSec;
        }

        public void SetFilename(string fileName, bool append)
        {
            _Filename_in = fileName;
            _append = append;
            // MinValue forces EnsureWriter to recompute the name on the next write. The open
            // writer is kept unless the expanded name differs, and _append only applies to files
            // opened afterwards.
            _lastFilenameCheck = DateTime.MinValue;
        }

        /// <summary>
        /// Expands '#' date tokens in the name pattern. For example, #HH at 14:05 gives "14".
        /// </summary>
        protected string getCurrentFilename(DateTime dtSample)
        {
            // Replacement order matters. A longer token must be replaced before any token that is
            // its prefix (#YMD before #YM, #MMMM before #MMM before #MM, #ddd before #dd), or the
            // prefix would eat part of it.
            string fname = _Filename_in;

            fname = fname.Replace("#YMD", dtSample.ToString("yyyy-MM-dd"));
            fname = fname.Replace("#YM", dtSample.ToString("yyyy-MM"));
            fname = fname.Replace("#YYYY", dtSample.ToString("yyyy"));
            fname = fname.Replace("#yyyy", dtSample.ToString("yyyy"));
            fname = fname.Replace("#yy", dtSample.ToString("yy"));
            fname = fname.Replace("#YY", dtSample.ToString("yy"));
            // Day and month names come from the current culture. #mm means month, not minutes.
            fname = fname.Replace("#ddd", dtSample.ToString("ddd"));
            fname = fname.Replace("#DDD", dtSample.ToString("ddd"));
            fname = fname.Replace("#MMMM", dtSample.ToString("MMMM"));
            fname = fname.Replace("#MMM", dtSample.ToString("MMM"));
            fname = fname.Replace("#mm", dtSample.ToString("MM"));
            fname = fname.Replace("#MM", dtSample.ToString("MM"));
            fname = fname.Replace("#dd", dtSample.ToString("dd"));
            fname = fname.Replace("#DD", dtSample.ToString("dd"));
            fname = fname.Replace("#HH", dtSample.ToString("HH"));
            
            return fname;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="TextWriterTraceListener"/> class with the specified name
        /// and using the stream as the recipient of the tracing or debugging output.
        /// </summary>
        /// <param name="stream">A <see cref="System.IO.Stream"/> that represents the stream the writes to.</param>
        /// <param name="listenerName">The name of the new instance.</param>
        public TextWriterTraceListener(System.IO.Stream stream, string listenerName) : base(listenerName)
        {
            if (stream == null) {
                throw new ArgumentNullException("stream");
            }
            // The StreamWriter takes over the stream, so Close also closes the stream.
            writer = new StreamWriter(stream);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextWriterTraceListener"/> class with the specified name
        /// and using the writer as the recipient of the tracing or debugging output.
        /// </summary>
        /// <param name="writer">A <see cref="System.IO.TextWriter"/> that receives the output from the <see cref="System.Diagnostics.TextWriterTraceListener"/>.</param>
        /// <param name="listenerName">The name of the new instance.</param>
        public TextWriterTraceListener(System.IO.TextWriter writer, string listenerName) : base(listenerName)
        {
            if (writer == null) {
                throw new ArgumentNullException("writer");
            }
            this.writer = writer;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextWriterTraceListener"/> class with the specified name
        /// and using the file as the recipient of the tracing or debugging output.
        /// </summary>
        /// <param name="fileName">The name of the file to write to.</param>
        /// <param name="listenerName">The name of the new instance.</param>
        public TextWriterTraceListener(string fileName, string listenerName) : base(listenerName)
        {
            _Filename_in = fileName;
            _FileName = fileName;
        }

        public override void Write(string message)
        {
            if (!EnsureWriter()) {
                return;
            }
            // After a WriteLine, the base WriteIndent writes IndentLevel * IndentSize spaces
            // through Write before the next text.
            if (NeedIndent) WriteIndent();
            writer.Write(message);
            // Flushing is driven by writes. Text written before a quiet period stays buffered
            // until the next write, Flush or Close.
            CheckAutoFlush();
        }

        public override void WriteLine(string message)
        {

            if (!EnsureWriter()) {
                return;
            }
            if (NeedIndent) WriteIndent();
            writer.WriteLine(message);
            NeedIndent = true;
            CheckAutoFlush();
        }


        protected void CheckAutoFlush()
        {

            TimeSpan ts = DateTime.Now.Subtract(_lastFlushDt);
            // The seconds are truncated before comparing. With 10, an elapsed 10.9 s does not
            // flush, but 11.0 s does.
            if ((int)ts.TotalSeconds > _autoFlushIntervalSec) {
                Flush();
            }
        }

        /// <summary>
        /// When overridden in a derived class, closes the output stream so it no longer 
        /// receives tracing or debugging output.
        /// </summary>
        /// <filterpriority>1</filterpriority>
        /// <PermissionSet>
        /// 	<IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Write="demand"/>
        /// </PermissionSet>
        public override void Close()
        {
            // Close is not final. _FileName is kept, so the next Write reopens the file through
            // EnsureWriter.
            if (writer != null) {
                writer.Close();
            }
            writer = null;
        }


        /// <summary>
        /// When overridden in a derived class, flushes the output buffer.
        /// </summary>
        /// <filterpriority>1</filterpriority>
        /// <PermissionSet>
        /// 	<IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Write="demand"/>
        /// </PermissionSet>
        public override void Flush()
        {
            if (!EnsureWriter()) {
                return;
            }
            // The timestamp is taken before flushing, so a throwing Flush still resets the
            // interval.
            _lastFlushDt = DateTime.Now;
            writer.Flush();
        }

        /// <summary>
        /// Makes sure the 'writer' field points to a real writer
        /// </summary>
        /// <PermissionSet>
        /// 	<IPermission class="System.Diagnostics.PerformanceCounterPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true"/>
        /// </PermissionSet>
        internal bool EnsureWriter()
        {
            bool status = true;

            DateTime now = DateTime.Now;
            // The name is rechecked when the hour, day or month changes, or more than an hour has
            // passed. The elapsed-time test also catches the same clock hour on a later date and
            // the MinValue set by SetFilename.
            if (now.Hour != _lastFilenameCheck.Hour ||
                now.Day != _lastFilenameCheck.Day ||
                now.Month != _lastFilenameCheck.Month ||
                now.Subtract(_lastFilenameCheck).TotalHours > 1) {

                _lastFilenameCheck = now;

                string filenamecheck = getCurrentFilename(now);
                
                // The file is switched only when the expanded name changes. A pattern without #HH
                // keeps one file across hours.
                if (filenamecheck != _FileName) {

                    // OK - we need new file here. So close if open
                    // also need return if for some reason opening file fails.
                    if (writer != null) {
                        // The old file is closed before the new one is tried. If opening fails,
                        // output is dropped.
                        writer.Close();
                        writer = null;
                    }
                    _FileName = filenamecheck;

                }
            }

            // Check if still open and running
            if (writer != null) {
                return status;
            }
            status = false;
            // A null name is the marker left after a failed open. Writes return here until a name
            // check recomputes it, at the next hour change or after SetFilename.
            if (_FileName == null) {
                return status;
            }

            // If there is a failure, fall back by setting existing dir as name-hint
            for (int i = 0; i < 2; ++i) {

                try {
                    writer = new StreamWriter(_FileName, _append);
                    status = true;
                }
                catch (System.IO.IOException) {
                    AssemblyName me = System.Reflection.Assembly.GetCallingAssembly().GetName();
                    string dir = Path.GetDirectoryName(me.CodeBase);
                    _FileName = Path.Combine(dir, getCurrentFilename(now));
                    continue;
                }
                catch (System.UnauthorizedAccessException) {
                }
                catch (System.Exception) {
                }
                // Reached after a successful open or a non-IO failure.
                break;
            }

            if (!status) {
                // Clearing the name stops every write from retrying the open.
                _FileName = null; // as no writer is available..
            }
            return status;
        }
    }
}
