/*
 * Bridges a script engine to standard input and output. Start launches a background reader that
 * takes its input from a boot text file, from a script built out of settings, or else from stdin
 * in chunks, and passes each to the ScriptRunner. The runner calls OnScript once per request, and
 * EnqueueRequest wraps the post body in a RequestContext queued for NextJob. Responses come back
 * through OnResponse, which formats them with the engine and writes them under a lock shared with
 * an optional life-sign thread. The continueRunning and started flags coordinate all threads, and
 * SetSettings must be called before Start.
 */
using System;

using System.Collections.Specialized;

using System.Text;

using App.Contracts;

using App.Resources;

namespace App.Pipes
{
	public class StdioBridge : IPipeService
	{
		/// <summary>
		/// Runs ReadInputLoop, and is the only thread Stop aborts.
		/// </summary>
		protected System.Threading.Thread processThread;
	
		/// <summary>
		/// Set by ReadInputLoop once the engine exists, and NextJob spins until it is true.
		/// </summary>
		protected bool started = false;

		/// <summary>
		/// Hands contexts from the reader thread to whichever thread calls NextJob.
		/// </summary>
		global::Messaging.JobQueue<RequestContext> _pJobQueue = new global::Messaging.JobQueue<RequestContext>();

		/// <summary>
		/// Volatile because the reader, life-sign and job threads all poll it, and clearing it ends
		/// all three loops.
		/// </summary>
		protected volatile bool continueRunning = true;

		/// <summary>
		/// Serializes writes to the output so life-sign and response text never interleave.
		/// </summary>
		protected object stdPipeProtection = new object();

		protected PreferenceCollection _prefCol;

		protected RequestContext _context;

		protected System.IO.Stream inputStream;

		protected System.IO.Stream outputStream;

		protected ScriptRunner Engine;

		//配置
		protected ConfigStore _settings;

		protected bool _interactive_deny_lifesign = false;

		protected System.Threading.Thread lifeThread;

		public StdioBridge()
		{
			_prefCol = new PreferenceCollection();
		}

		public override IPreferenceSet GetPreferences()
		{
			return (_prefCol);
		}

		public override void SetSettings(ConfigStore settings)
		{
			_settings = settings;
		}

		public override void Start()
		{
			global::Messaging.Logger.H("netcom:start main loop");

			//input readln thread

			processThread = new System.Threading.Thread(new System.Threading.ThreadStart(ReadInputLoop));

			processThread.IsBackground = true;

			processThread.Start();

			//check life output

			bool do_life = true;

			// Life-sign output stays on unless any one of these three settings switches it off.
			if (!_settings.afg("_show_life_check", true)) do_life = false;

			if (_settings.afg("_quiet", false)) do_life = false;

			if (_settings.b("_life_none")) do_life = false;
			
			if (do_life)
			{
				lifeThread = new System.Threading.Thread(new System.Threading.ThreadStart(LifeSignLoop));

				lifeThread.IsBackground = true;

				lifeThread.Start();
			}
		}

		public override void Stop()
		{
			// The life thread is not aborted; it exits at its next check of this flag, within
			// about one 333 ms sleep.
			continueRunning = false;

			if (processThread != null)
			{
				try { processThread.Abort(); }

				catch (Exception) { }

				System.Threading.Thread.Sleep(30);

				processThread = null;
			}
		}

		/// <summary>
		/// Callback from the engine for each parsed request. If state is null, pm keeps no streams,
		/// and OnResponse then falls back to the shared output stream.
		/// </summary>
		private void OnScript(object state, ScriptRunner engine, string idx, string test)
		{
			global::Messaging.Logger.H("netcom:start");
			
			PipeRequest p = (PipeRequest)state;

			PipeRequest pm = new PipeRequest();

			if (p != null)
			{
				pm.InputStream = p.InputStream;

				pm.OutputStream = p.OutputStream;

				pm.reqCounter = p.reqCounter++;
			}

			NameValueCollection nv = engine.A(ref test);

			pm.nv = nv;

			global::Messaging.Logger.H("request path:" + nv["url"] + ",Referer:" + nv["Referer"] + ",a:" + nv["a"] + ",c:" + nv["c"]);

			this.EnqueueRequest(pm, nv);		
		}

		public void EnqueueRequest(PipeRequest dataBlock, NameValueCollection nv)
		{
			// nv must hold a "post" entry. Its UTF-8 bytes can outnumber its chars, e.g. "héllo"
			// is 5 chars but 6 bytes, and the memory stream grows past its 133-byte initial
			// capacity when needed.
			byte[] bytesSrc = Encoding.UTF8.GetBytes(nv["post"]);

			global::Messaging.Logger.H("request post:" + nv["post"]);

			System.IO.Stream memoryStream = new System.IO.MemoryStream(nv["post"].Length + 128);

			memoryStream.Write(bytesSrc, 0, bytesSrc.Length);

			global::Messaging.Logger.H("write post data length,write=" + bytesSrc.Length.ToString() + " at=0");
			
			//reset position to 0
			memoryStream.Flush();

			// Rewinds the stream so the request consumer reads the body from its start.
			memoryStream.Position = 0;

			// _context is overwritten per request, but each instance stays alive in the queue.
			_context = new RequestContext(memoryStream, dataBlock, new ResponseDelegate(this.OnResponse), "netcom");
			_context.A().A("c");

			_context.A().B().Add("h", nv["a"]);
			_context.A().B().Add("s", nv["c"]); 
			_context.A().B().Add("a", "A");
			_context.A().B().Add("a2", "A");
			_context.A().B().Add("local", "");

			_pJobQueue.A(_context);
		}
		
		private void LifeSignLoop()
		{
			// $_ver becomes the current two-digit year and month, a plus sign and the day name.
			string strTxt = ("_<#version $_ver $_plaformLables>");

			// Three guarded sleeps make a roughly one-second beat, but a stop is noticed after at
			// most one of them.
			do
			{
				if (continueRunning) System.Threading.Thread.Sleep(333);

				if (continueRunning) System.Threading.Thread.Sleep(333);

				if (continueRunning) System.Threading.Thread.Sleep(333);	
				
				if (continueRunning)
				{
					global::Messaging.Logger.H("life thread write life start");

					string strOut = Engine.A("//<!-- life -->", "netcom", "A", "<0>", "<0>", strTxt.Replace("$_ver", DateTime.Now.ToString("yyMM+dddd")));
					
					this.WriteToOutput(strOut);
					
					global::Messaging.Logger.H("life thread write life end");

					strOut = null;
				}
			} while (continueRunning);
		}
		
		/// <summary>
		/// The sources are tried in order: _boot_txt_file, _boot_txt_file2, _ui_type, then stdin.
		/// Each of the first three runs once and returns without ever reading stdin.
		/// </summary>
		public void ReadInputLoop()
		{
			global::Messaging.Logger.H("netcom:c start");

			Engine = new ScriptRunner();

			Engine.A();//init

			int bufferSize = 4096;

			char[] inputBuffer = new char[bufferSize];

			// Set before any input is read so NextJob can start polling the queue.
			started = true;

			_settings.C("out_tags", "");

			outputStream = System.Console.OpenStandardOutput();

			string fn1 = _settings.C("_boot_txt_file", "");

			if (fn1.Length > 0)
			{
				string txt = System.IO.File.ReadAllText(fn1);

				global::Messaging.Logger.H("_boot_txt_file loaded from file:" + fn1 + ",content-length=" + txt.Length.ToString() + " written");

				//直接执行txt
				Engine.A(null, txt, new ScriptRunner.ScriptCallback(this.OnScript));

				return;
			}

			fn1 = _settings.C("_boot_txt_file2", "");

			if (fn1.Length > 0)
			{
				string txt = System.IO.File.ReadAllText(fn1);

				global::Messaging.Logger.H("_boot_txt_file2 loaded from file:" + fn1 + ",content-length=" + txt.Length.ToString() + " written");

				//直接执行txt
				Engine.A(null, ("Pa;<!-- start !--><%" + txt + "%>"), new ScriptRunner.ScriptCallback(this.OnScript));

				return;
			}

			string uiType = _settings.C("_ui_type", "");

			if (uiType.Length > 0)
			{
				_settings.a("_whether_netcom_for_meteor", "e");

				// The value is normalized before the comparisons. Each branch that matches sets
				// out_tags and maps it to one shared value, which the next block expands.
				uiType = uiType.Replace(StringTable.GetString21(), StringTable.GetString166());

				if (uiType == StringTable.CachedString754())
				{
					_settings.a("out_tags", StringTable.CachedString762());

					uiType = StringTable.CachedString2697();
				}

				if (uiType == StringTable.StringAt724())
				{
					_settings.a("out_tags", StringTable.StringAt705());

					uiType = StringTable.CachedString2697();
				}

				if (uiType == StringTable.StringAt723())
				{
					_settings.a("out_tags", StringTable.StringAt706());

					uiType = StringTable.CachedString2697();
				}

				if (uiType == StringTable.GetString110() || uiType == StringTable.CachedString2290() || uiType == StringTable.CachedString2698())
				{
					_settings.a("out_tags", StringTable.GetString110());

					uiType = StringTable.CachedString2697();
				}

				// Builds a script from settings, adding one segment per flag that is on, each with
				// its own default value.
				if (uiType == StringTable.CachedString2697())
				{
					uiType = StringTable.CachedString2699();

					uiType = uiType + StringTable.CachedString1973() + _settings.c(StringTable.CachedString2700(), StringTable.StringAt705()) + StringTable.GetString166();

					if (_settings.afg(StringTable.CachedString2334()))
					{
						uiType += StringTable.CachedString1857();

						uiType = uiType + StringTable.CachedString2701() + _settings.c(StringTable.CachedString2702(), StringTable.CachedString778()) + StringTable.GetString166();
					}

					if (_settings.afg(StringTable.CachedString867()))
					{
						uiType += StringTable.CachedString1857();

						uiType = uiType + StringTable.CachedString2703() + _settings.c(StringTable.CachedString2704(), StringTable.CachedString778()) + StringTable.GetString166();
					}

					if (_settings.afg(StringTable.CachedString756()))
					{
						uiType += StringTable.CachedString1857();

						uiType = uiType + StringTable.CachedString2705() + _settings.c(StringTable.CachedString2706(), StringTable.StringAt596()) + StringTable.GetString166();
					}

					if (_settings.afg(StringTable.CachedString757()))
					{
						uiType += StringTable.CachedString1857();

						uiType = uiType + StringTable.CachedString2707() + _settings.c(StringTable.CachedString2708(), StringTable.StringAt596()) + StringTable.GetString166();
					}

					if (_settings.afg(StringTable.CachedString758()))
					{
						uiType += StringTable.CachedString1857();

						uiType = uiType + StringTable.CachedString2709() + _settings.c(StringTable.CachedString758(), "").Replace(StringTable.GetString21(), StringTable.GetString166()) + StringTable.GetString212();
					}

					uiType += StringTable.CachedString1854();
				}

				global::Messaging.Logger.H(StringTable.CachedString2710() + uiType.Length.ToString() + " written");

				Engine.A(null, ("Pa;<!-- start !--><%" + uiType + "%>"), new ScriptRunner.ScriptCallback(this.OnScript));

				return;
			}

			System.IO.Stream s1 = System.Console.OpenStandardInput();

			System.IO.Stream s2 = System.Console.OpenStandardOutput();			

			inputStream = s1;

			outputStream = s2;

			int readBytes = 0;

			var p1 = new PipeRequest();

			p1.InputStream = s1;

			p1.OutputStream = outputStream;

			global::Messaging.Logger.H("start read stdin loop... ");

			try
			{
				using (System.IO.StreamReader reader =
					new System.IO.StreamReader(s1, Encoding.UTF8))
				{
					global::Messaging.Logger.H("br.created");

					// Each Read returns at most 4096 chars, and chunks are not aligned to request
					// boundaries. The same p1 serves every chunk, so its reqCounter advances
					// across them.
					do
					{
						reader.Peek();	

						readBytes = reader.Read(inputBuffer, 0, bufferSize);

						if (readBytes > 0)
						{
							string readLine2 = new string(inputBuffer, 0, readBytes);

							global::Messaging.Logger.H("read byte:" + readLine2.Length.ToString() + " chars,process start");
							
							try
							{
								Engine.A(p1, readLine2,new  ScriptRunner.ScriptCallback(this.OnScript));
							}
							catch (System.Threading.ThreadAbortException) { throw; }
							catch (Exception ex)
							{
								global::Messaging.Logger.H("process error:" + ex.Message);
							}
						}
					} while (continueRunning);
				}
			} 
			catch (Exception ex)
			{
				// Any failure of the reader clears continueRunning, which also ends NextJob's wait
				// and the life-sign loop.
				global::Messaging.Logger.H("read stdin loop ended:" + ex.Message);

				continueRunning = false;
			}
		}
		
		/// <summary>
		/// Blocks until the reader has started, then polls for 50 units at a time. It returns null
		/// once stopping.
		/// </summary>
		public override IJob NextJob()
		{
			bool whether = false;

			do
			{
				System.Threading.Thread.Sleep(10);
			} while (started == false);

			do
			{
				whether = _pJobQueue.A(50);
			} while (whether == false && continueRunning);

			RequestContext result;

			if (continueRunning)
			{
				global::Messaging.Logger.H("netcom wait for thread input job");

				whether = _pJobQueue.A(out result);
			}
			else
			{
				result = null;
			}

			return result;
		}

		private void WriteToOutput(string text)
		{
			global::Messaging.Logger.H("p1write started");

			this.WriteToStream(outputStream, text);
		}

		private void WriteToStream(System.IO.Stream out1, string txt)
		{
			global::Messaging.Logger.H("try to lock stdPipeProtection,locked");
			
			//need protect by thread lock
			lock(stdPipeProtection)
			{
				//有重定向开启,写成文件时替换
				string redirectFilename = _settings.C("_redirect_stdout", "");

				if (redirectFilename.Length > 0)
				{
					// The values "1", "11" and "e" send text to the console. Any other value is a
					// file path that each write overwrites.
					if (redirectFilename == "1" || redirectFilename == "11" || redirectFilename == "e")
					{
						System.Console.WriteLine(txt);

						return;
					}
			
					System.IO.File.WriteAllText(redirectFilename, txt);

					return;
				}

				byte[] bytesSrc = Encoding.UTF8.GetBytes(txt);
			
				global::Messaging.Logger.H("write_length:" + bytesSrc.Length.ToString());
			
				// Flushing after every write makes each message reach the reader at once.
				out1.Write(bytesSrc, 0, bytesSrc.Length);

				out1.Flush();
			}
		}

		private void OnResponse(object state, System.IO.Stream txt)
		{
			global::Messaging.Logger.H("started");

			// Locking on Engine keeps concurrent responses from using the engine at the same time.
			lock(Engine)
			{
				PipeRequest p = (PipeRequest)state;

				NameValueCollection nv = p.nv;

				string strIn = "";

				//reset position
				txt.Position = 0;

				// Disposing the reader also closes the response stream, so it is read only once.
				using (System.IO.StreamReader reader = new System.IO.StreamReader(txt, Encoding.UTF8))
				{
					strIn = reader.ReadToEnd();
				}

				string str = Engine.A("//<!-- result -->", "", nv["Referer"], nv["a"], nv["c"], strIn);

				string redirectStdout = _settings.C("_redirect_stdout", "");

				// When redirected, the raw response text is written instead of the
				// engine-formatted str, and the lock-protected WriteToStream is bypassed.
				if (redirectStdout.Length > 0)
				{
					//not write to out pipe while redirect to file
				
					global::Messaging.Logger.H("_redirect_stdout process:" + strIn);

					if (redirectStdout == "1" || redirectStdout == "11" || redirectStdout == "e")
					{
						System.Console.WriteLine(strIn);

						return;
					}
			
					System.IO.File.WriteAllText(redirectStdout, strIn);

					return;
				}

				global::Messaging.Logger.H("wrote" + strIn);

				// The response goes to the request's own stream if it has one, otherwise to the
				// shared stdout stream.
				this.WriteToStream(p.OutputStream ?? outputStream, str);

				p = null;
			}
		}
	}
}
