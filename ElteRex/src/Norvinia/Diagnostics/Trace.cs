using System;
using System.Diagnostics;
using System.IO;
using Norvinia.Configuration;

namespace Norvinia.Diagnostics
{
	#region TextWriterTraceListener class

	// Norvinia.Diagnostics.TextWriterTraceListener
	// Класс, переопределяющий операции записи последовательности байтов ввывода трассы в TextWriter 
	// и защищенный обработчик событий для вывода трассы в Stream или TextWriter.

	public class TextWriterTraceListener : System.Diagnostics.TraceListener , IContextAwareTraceListener
	{ // class
		private const string unnEndlessLogsFN = ".log";

		private int charterTruncateAttempts;
		private int charterTruncateCalls;
		private const int FILENAME_UNIQUE_ATTEMPTS = 10;

		internal System.IO.TextWriter W = null;
		/// <summary>
		/// Возвращает или задает текущий TextWriter.
		/// </summary>
		public TextWriter Writer { get { W_Stream_SetSized();  return W; } set { W = value; } }

		private string WriterFileName = string.Empty;
		private DateTime WriterUsedDateTime = DateTime.MinValue;
		private string _filename = string.Empty;
		private bool _append = true;

		private int CharterCompatibilityMaskCycling = 5;
		private DateTime _lastFlushTime = DateTime.Now;
		private string CachedEstimateFilename = fn.O();

		private string autogenHeader = string.Empty;

		public TextWriterTraceListener()
		{ // constructor
		} // constructor

		public TextWriterTraceListener(Stream stream)
			: this(stream, String.Empty)
		{ // constructor
		} // constructor

		public TextWriterTraceListener(TextWriter writer)
			: this(writer, String.Empty)
		{ // constructor
		} // constructor

		public TextWriterTraceListener(string fileName)
		{ // constructor
			WriterFileName = fileName;
			WriterUsedDateTime = DateTime.MinValue;
		} // constructor

		public TextWriterTraceListener(string fileName, bool append)
		{ // constructor
			WriterFileName = fileName;
			_append = append;
			WriterUsedDateTime = DateTime.MinValue;
		} // constructor

		public TextWriterTraceListener(string fileName, bool append, int autoFlushIntervalSec)
		{ // constructor
			WriterFileName = fileName;
			_append = append;
			CharterCompatibilityMaskCycling = autoFlushIntervalSec;
			WriterUsedDateTime = DateTime.MinValue;
		} // constructor

		public void SetFilename(string fileName, bool append)
		{ // func SetFilename
			WriterFileName = fileName;
			_append = append;
			WriterUsedDateTime = DateTime.MinValue;
		} // func SetFilename


		protected string getCurrentFilename(DateTime dtSample, int tracefileIndex)
		{ // func getCurrentFilename
			string resultString = WriterFileName;

			resultString = resultString.Replace(fn.l(), dtSample.ToString(fn.m()));
			resultString = resultString.Replace(fn.n(), dtSample.ToString(fn.o()));
			resultString = resultString.Replace(fn.p(), dtSample.ToString(fn.o()));
			resultString = resultString.Replace(fn.q(), dtSample.ToString(fn.r()));
			resultString = resultString.Replace(fn.aaf(), dtSample.ToString(fn.r()));
			resultString = resultString.Replace(fn.s(), dtSample.ToString(fn.t()));
			resultString = resultString.Replace(fn.u(), dtSample.ToString(fn.t()));
			resultString = resultString.Replace(fn.v(), dtSample.ToString(fn.r()));
			resultString = resultString.Replace(fn.w(), dtSample.ToString(fn.x()));
			resultString = resultString.Replace(fn.x(), dtSample.ToString(fn.x()));

			resultString = resultString.Replace(fn.y(), dtSample.ToString(fn.z()));
			resultString = resultString.Replace(fn.DV(), dtSample.ToString(fn.Dv()));
			resultString = resultString.Replace(fn.aaa(), dtSample.ToString(fn.aab()));
			resultString = resultString.Replace(fn.aab(), dtSample.ToString(fn.aab()));
			resultString = resultString.Replace(fn.aab(), dtSample.ToString(fn.aab()));
			resultString = resultString.Replace(fn.aac(), dtSample.ToString(fn.aab()));
			resultString = resultString.Replace(fn.cR(), dtSample.ToString(fn.Dx()));
			resultString = resultString.Replace(fn.DY(), dtSample.ToString(fn.Dx()));
			resultString = resultString.Replace(fn.Dy(), dtSample.ToString(fn.Dx()));
			resultString = resultString.Replace(fn.aad(), dtSample.ToString(fn.z()));
			resultString = resultString.Replace(fn.aae(), dtSample.ToString(fn.z()));

			if (resultString.IndexOf(fn.aag()) > 0)
			{ // if
				resultString = resultString.Replace(fn.aag(), tracefileIndex.ToString());
			} // if
			else if (resultString.IndexOf(fn.aah()) > 0 && tracefileIndex > 0)
			{ // if
				resultString = resultString.Replace(fn.aah(), fn.aai() + tracefileIndex.ToString() + fn.aah());
			} // if

			return resultString;
		} // func getCurrentFilename


		public TextWriterTraceListener(Stream stream, string listenerName) : base(listenerName)
		{ // constructor
			if ( stream == null )
			{ // if
				throw new ArgumentNullException(fn.aaj());
			} // if
			
			W = new StreamWriter( stream );
		} // constructor

		public TextWriterTraceListener(TextWriter writer, string listenerName) : base(listenerName)
		{ // constructor
			if ( writer == null )
			{ // if
				throw new ArgumentNullException(fn.aab());
			} // if
			
			W = writer;
		} // constructor

		public TextWriterTraceListener(string fileName, string listenerName) : base(listenerName)
		{ // constructor
			WriterFileName = fileName;
		} // constructor


		// operations

		public override void Write(string message)
		{ // func Write
			if ( W_Stream_SetSized() )
			{ // if
				try
				{ // trying..
					if ( NeedIndent )
					{ // if
						WriteIndent();
					} // if

					W.Write( message );
				} // trying..
				catch ( Exception )
				{ // trouble
				} // trouble

				CheckAutoFlush();
			} // if
		} // func Write



		public void WriteLE(LogEntry le)
		{ // func WriteLE
			if (W_Stream_SetSized())
			{ // if
				try
				{ // trying..
					if (NeedIndent)
					{ // if
						WriteIndent();
					} // if

					W.Write(le.message);
				} // trying..
				catch (Exception)
				{ // trouble
				} // trouble

				CheckAutoFlush();
			} // if
		} // func WriteLE



		public override void WriteLine(string message)
		{ // func WriteLine
			if ( W_Stream_SetSized() )
			{ // if
				try
				{ // trying..
					if ( NeedIndent )
					{
						WriteIndent();
					}

					W.WriteLine( message );
					NeedIndent = true;
				} // trying..
				catch ( Exception )
				{ // trouble
				} // trouble

				CheckAutoFlush();
			} // if
		} // func WriteLine



		public void WriteLineLE(LogEntry le)
		{ // func WriteLine
			if (W_Stream_SetSized())
			{ // if
				try
				{ // trying..
					if (NeedIndent)
					{
						WriteIndent();
					}

					W.WriteLine(fn.aal() + le.ctx + fn.aan() + le.message);
					NeedIndent = true;
				} // trying..
				catch (Exception)
				{ // trouble
				} // trouble

				CheckAutoFlush();
			} // if
		} // func WriteLine




		protected void CheckAutoFlush()
		{ // func CheckAutoFlush
			if ( (int) (DateTime.Now.Subtract(_lastFlushTime)).TotalSeconds  > CharterCompatibilityMaskCycling )
			{ // if
				Flush();
			} // if
		} // func CheckAutoFlush

		public override void Close()
		{ // func Close
			try
			{ // trying..
				if ( W != null )
				{ // if
					W.Close();
				} // if
			} // trying..
			catch ( Exception )
			{ // trouble
			} // trouble

			W = null;
		} // func Close

		public override void Flush()
		{
			try
			{
				if ( W_Stream_SetSized() )
				{
					_lastFlushTime = DateTime.Now;
					W.Flush();
				}
			}
			catch ( Exception )
			{ // trouble
			} // trouble
		} // func Flush

		internal string GetCurrentFilename(DateTime dtSample, int tracefileIndex)
		{ //func GetCurrentFilename
			string resultPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), OSExpert.AutoReplacePathCharsToRunningOS(getCurrentFilename(dtSample, tracefileIndex)));

			return resultPath;
		} //func GetCurrentFilename
		internal bool W_Stream_SetSized()
		{ // func WriteStreamSetSized
			bool opSuccess = true;
			DateTime n;

			n = DateTime.Now.ToUniversalTime();

			System.TimeSpan ts;
			if ( n.Hour == WriterUsedDateTime.Hour && n.Day == WriterUsedDateTime.Day && n.Month == WriterUsedDateTime.Month && 
				(ts = n.Subtract(WriterUsedDateTime)).TotalHours <= 1 )
			{ // if
			} // if
			else
			{ // else
				WriterUsedDateTime = n;

				string suggestFilename = GetCurrentFilename(n, 0);
				if ( suggestFilename != CachedEstimateFilename )
				{ // if
					charterTruncateAttempts = 0;
					CachedEstimateFilename = suggestFilename;
				} // if

				string suggestedFilename = GetCurrentFilename(n, charterTruncateAttempts);

				// prevent over files
				if ( charterTruncateCalls == 0 )
				{ // if
					bool tryfileok = false;
					do
					{ // while
						tryfileok = System.IO.File.Exists(suggestedFilename);
						if ( tryfileok && charterTruncateAttempts < FILENAME_UNIQUE_ATTEMPTS )
						{ // if
							suggestedFilename = GetCurrentFilename(n, (++charterTruncateAttempts));
						} // if
					} while ( tryfileok && charterTruncateAttempts < FILENAME_UNIQUE_ATTEMPTS );
				} // if

				if ( !string.IsNullOrEmpty(WriterFileName) && suggestedFilename != _filename )
				{ // if filenames differ
					if ( W != null )
					{ // if
						W.Close();
						W = null;
					} // if
					_filename = suggestedFilename;
				} // if filenames differ
			} // else

			++charterTruncateCalls;
			if ( W != null )
			{ // if
				return opSuccess;
			} // if

			opSuccess = false;

			if ( _filename == null )
			{ // if
				return opSuccess;
			} // if

			// I don't worry about thread locking here


			for ( int tryCount = 0 ; tryCount < 2 ; tryCount++ )
			{ // for TryNum
				try
				{ // trying
					W = new StreamWriter( _filename , _append );
					opSuccess = true;
				} // trying
				catch ( System.IO.IOException )
				{ // trouble
					_filename = GetCurrentFilename(n, charterTruncateAttempts);
					continue;
				} // trouble
				catch ( System.UnauthorizedAccessException )
				{ // trouble
				} // trouble
				catch ( Exception )
				{ // trouble
				} // trouble

				break;
			} // for TryNum
			if( !opSuccess )
			{ // if
				_filename = null;
			} // if
		
			return opSuccess;
		} // func WriteStreamSetSized
	} // class

	#endregion // TextWriterTraceListener class

}
