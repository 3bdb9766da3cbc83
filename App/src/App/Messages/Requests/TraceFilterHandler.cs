/*
 * Filters logged trace lines and serves requests, forwarding parsed client messages to a
 * ConnectionManager and returning its replies through the host context. Start registers
 * FilterTraceLine as the log-writer callback and starts a one-second timer; both work on the trace
 * counters under one lock. Incoming requests flow through IsAllowedRequest, then HandleRootRequest
 * or RoutePage, into ProcessRequest, HandleQueryRequest or HandleSimpleTransport. Each of these
 * hands a NamedQuery to _commManager with a callback (HandleCommManagerResponse,
 * HandleQueryResponse or HandleTransparentResponse) that builds and returns the reply later. The
 * StringTable.aAW setting makes the service stop after its first relayed response.
 */
namespace App.Messages.Requests
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using App.Contracts;
	using App.Resources;
	using CommandArguments;
	using Messaging;

	public class TraceFilterHandler : RequestHandlerBase
	{
		/// <summary>
		/// Read from StringTable.aAw in Start (default true); when false, HandleSimpleTransport
		/// answers with an error page instead of submitting anything.
		/// </summary>
		private bool _cfg_allow_simple_transp_mode;

		/// <summary>
		/// Created in Initialize if still null; every request path submits its NamedQuery here, and
		/// the parameterised constructor starts its server only when it is already non-null.
		/// </summary>
		private ConnectionManager _commManager = null;
		private bool _cfg_allow_async_requests = false;
		private bool _traceDynTraceEnabled;
		private DateTime _dtTraceServiceStart;
		private DateTime _dtTraceLastConfigLine;
		private DateTime _dtTraceLastPassed;
		private DateTime _dtTraceLastRequest;

		/// <summary>
		/// The counters below are read and written by FilterTraceLine and TraceIdleTimer on
		/// different threads, which is why those two methods update them under
		/// _traceFilteringLockObject.
		/// </summary>
		private int _traceTotalLinesIn = 0;
		private int _traceLinesPassed = 0;
		private int _traceLinesBlocked;
		private int _traceTotalCfgLines = 0;
		private int _traceReqsSinceStart = 0;
		private int _traceReqsThisDay = 0;
		/// <summary>
		/// "This" counters grow with each filtered line and are copied into the matching "Last"
		/// counter and reset by TraceIdleTimer when the minute, quarter hour, hour or day rolls
		/// over.
		/// </summary>
		private int _traceReqsThisHour = 0;
		private int _traceReqsThis15Minute = 0;
		private int _traceReqsThisMinute = 0;
		private int _traceReqsLastDay = 0;
		private int _traceReqsLastHour = 0;
		private int _traceReqsLast15Minute = 0;
		private int _traceReqsLastMinute = 0;

		/// <summary>
		/// Kept in a field so the timer stays referenced for the handler's lifetime after Start
		/// creates it.
		/// </summary>
		private Timer _traceTimer = null;
		private bool _traceLastPassState = true;

		/// <summary>
		/// Built once per instance: StringTable.aAK is split on commas and each piece is prefixed
		/// with StringTable.GetString35, so a value with three comma-separated parts yields three
		/// fragments that FilterTraceLine searches for in every line.
		/// </summary>
		string[] _traceConfigDetectFragments = (StringTable.aAK().Split(',')).Select(q => StringTable.GetString35() + q).ToArray();
		/// <summary>
		/// Split on commas without a prefix; FilterTraceLine consults these only in the fallback
		/// branch, once the load-based rule has not passed the line.
		/// </summary>
		string[] _tracePassDetectsInLimitedMode = (StringTable.aAk().Split(','));
		/// <summary>
		/// Both constructors assign it before anything else can call FilterTraceLine, since the
		/// callback is only registered later in Start.
		/// </summary>
		private readonly object _traceFilteringLockObject;

		protected override void Initialize()
		{
			base.Initialize();
			_servicename = StringTable.aAi();
			_processName = StringTable.aAG();

			// The two query names and the info page are mapped to handlers here;
			// HandleQueryRequest later tells the two query names apart by request.sfunc.
			_ReqHandlerList.Add(new RequestHandler(StringTable.aAJ(), HandleQueryRequest));
			_ReqHandlerList.Add(new RequestHandler(StringTable.aAj(), HandleQueryRequest));
			_ReqHandlerList.Add(new RequestHandler(StringTable.Ta(), this.ServeInfoPage));

			if (_commManager == null)
			{
				_commManager = new ConnectionManager();
			}
		}

		public TraceFilterHandler()
		{
			// All four timestamps start at construction time, so the first minute of uptime and
			// the first 180 seconds since a "config line" both count from this instant.
			_dtTraceServiceStart = DateTime.Now;
			_dtTraceLastConfigLine = DateTime.Now;
			_dtTraceLastPassed = DateTime.Now;
			_dtTraceLastRequest = DateTime.Now;

			_traceLastPassState = true;
			_traceFilteringLockObject = new object();

			Initialize();
		}

		public TraceFilterHandler(HostContext ichIf, ConfigStore settings)
			: base(ichIf, settings)
		{
			_dtTraceServiceStart = DateTime.Now;
			_dtTraceLastConfigLine = DateTime.Now;
			_dtTraceLastPassed = DateTime.Now;
			_dtTraceLastRequest = DateTime.Now;

			_traceLastPassState = true;
			_traceFilteringLockObject = new object();

			// The device setting has the form address/timeout/serial separated by '/'; missing
			// parts fall back to StringTable.yr and StringTable.CachedString778.
			string Valid_devicesList = settings.C(StringTable.aAL(), StringTable.GetString5());
			if (Valid_devicesList.Length > 0 && _commManager != null)
			{
				string[] DevConfParams = Valid_devicesList.Trim().Split('/');
				string devIPAddr = DevConfParams[0].Trim();
				string connTimeout = StringTable.yr();
				string devSerialStr = StringTable.CachedString778();
				if (DevConfParams.Length > 1)
				{
					connTimeout = DevConfParams[1].Trim();
				}
				// The serial part is used only when it is longer than two characters before
				// trimming, so "a/5000/xy" keeps the default serial while "a/5000/xyz" uses "xyz".
				if (DevConfParams.Length > 2 && DevConfParams[2].Length > 2)
				{
					devSerialStr = DevConfParams[2].Trim();
				}
				int connTimeoutInt = 0;
				// The TryParse result is ignored, so a non-numeric timeout part leaves
				// connTimeoutInt at 0 and StartServer still runs.
				int.TryParse(connTimeout, out connTimeoutInt);
				_commManager.StartServer(devIPAddr, connTimeoutInt, devSerialStr, false);
			}
		}

		/// <summary>
		/// Decides whether a log line is written and returns true to pass it. Checks run in this
		/// order: a leading StringTable.aAM prefix, the first 60 seconds of uptime, the 180 seconds
		/// after a line containing one of _traceConfigDetectFragments, a first character of
		/// reqStartedValue in A/F/W/E, light recent load, and finally the limited-mode fragments.
		/// Counters and timestamps are updated under the lock. When dynamic tracing is off, every
		/// line still passes, and after 30 minutes of uptime the counting is skipped entirely.
		/// reqStartedValue must be non-empty or indexing [0] throws. The other leading parameters
		/// are not read.
		/// </summary>
		protected bool FilterTraceLine(int traceLinesPassed, int traceLinesBlocked, double dynTraceMinutesSinceStart,
			DateTime dtTraceLastPassed, string reqStartedValue, ref string reqLine)
		{
			bool retval = true;
			bool passReason_traceLinesPassedAKB = false;
			bool passReason_limitedLoadMode = false;
			string passReason = StringTable.GetString5();

			// Only the first character of reqStartedValue decides the A/F/W/E branch below; the
			// rest of the string is not examined.
			char firstLetterOfInitialResource = reqStartedValue[0];
			TimeSpan tsServiceRuntime = DateTime.Now.Subtract(_dtTraceServiceStart);
			TimeSpan tsLastConfigLine = DateTime.Now.Subtract(_dtTraceLastConfigLine);

			_traceTotalLinesIn++;

			// This early return bypasses the lock and every counter except _traceTotalLinesIn, so
			// with tracing disabled the statistics stop growing after 30 minutes.
			if (!_traceDynTraceEnabled && tsServiceRuntime.TotalMinutes > 30)
			{
				return true;    // always pass lines when new features with dyntrace checking are not yet active in 30 minutes
			}

			lock (_traceFilteringLockObject)
			{
				_traceReqsSinceStart++;
				_traceReqsThisDay++;
				_traceReqsThisHour++;
				_traceReqsThis15Minute++;
				_traceReqsThisMinute++;
				_dtTraceLastRequest = DateTime.Now;

				// From here a line is blocked unless one of the rules below sets retval back to
				// true.
				retval = false;

				// The loop stops at the first matching fragment, so passReason records the index
				// of that fragment only, for example aAl followed by "2" for the third fragment.
				for (int irule = 0; irule < _traceConfigDetectFragments.Length && !passReason_traceLinesPassedAKB; irule++)
				{
					if (reqLine.IndexOf(_traceConfigDetectFragments[irule]) > -1)
					{
						passReason_traceLinesPassedAKB = true;
						passReason = StringTable.aAl() + irule.ToString();
						retval = true;
						_dtTraceLastConfigLine = DateTime.Now;
						// Recomputing right after resetting the timestamp makes tsLastConfigLine
						// close to zero, so a config line also opens the 180-second window tested
						// below for this same line.
						tsLastConfigLine = DateTime.Now.Subtract(_dtTraceLastConfigLine);
					}
				}
				if (passReason_traceLinesPassedAKB)
				{
					_traceTotalCfgLines++;
				}

				// The prefix rule is tested first and overrides the uptime and config-window
				// reasons, although all three pass the line.
				if (reqLine.IndexOf(StringTable.aAM()) == 0)
				{
					retval = true;
					passReason = StringTable.aAm();
				}
				else if (tsServiceRuntime.TotalSeconds < 60)
				{
					passReason = StringTable.aAN();
					retval = true;
				}
				else if (tsLastConfigLine.TotalSeconds < 180)
				{
					passReason = StringTable.aAn();
					retval = true;
				}
				else
				{
					// Reached only after 60 seconds of uptime and more than 180 seconds since the
					// last config line.
					switch (firstLetterOfInitialResource)
					{
						case 'A':
						case 'F':
						case 'W':
						case 'E':
						{
							passReason = StringTable.aAO();
							retval = true;
							break;
						}
						default:
						{
							// Light-load rule: with 20 minutes of uptime, 80 requests in the
							// previous quarter hour and 500 so far in the current one, the line
							// passes; with 150 in the previous quarter hour it falls through to
							// the limited-mode fragments instead.
							if (tsServiceRuntime.TotalMinutes > 16 && _traceReqsLast15Minute < 100 && _traceReqsThis15Minute < 2000)
							{
								passReason = StringTable.aAo();
								retval = true;
							}
							else if (retval == false)
							{
								// Any single fragment found anywhere in reqLine is enough to pass
								// the line under limited load.
								for (int irule = 0; irule < _tracePassDetectsInLimitedMode.Length && !passReason_limitedLoadMode; irule++)
								{
									if (reqLine.IndexOf(_tracePassDetectsInLimitedMode[irule]) > -1)
									{
										passReason_limitedLoadMode = true;
									}
								}
								if (passReason_limitedLoadMode)
								{
									passReason = StringTable.aAP();
									retval = true;
								}
							}
							break;
						}
					}
				}

				if (!retval)
				{
					passReason = StringTable.aAp();
				}
				else
				{
					// A passing line that no rule labelled gets the StringTable.aAQ reason as its
					// default.
					if (passReason.Length == 0)
					{
						passReason = StringTable.aAQ();
					}
				}

				if (retval)
				{
					_traceLinesPassed++;
					_dtTraceLastPassed = DateTime.Now;
				}
				else
				{
					_traceLinesBlocked++;
					// Reports on every 1000th blocked line (the 1000th, 2000th and so on), under
					// the same lock that TraceReport's counter reads need.
					if (_traceLinesBlocked % 1000 == 0) // periodically report passed request ratio
					{
						TraceReport();
					}
				}

				// Applied after the counters, so passed and blocked statistics still reflect the
				// rules while every line is written anyway when dynamic tracing is off.
				if (!_traceDynTraceEnabled)
				{
					retval = true;
				}
				_traceLastPassState = retval;
			}
			return retval;
		}

		/// <summary>
		/// Builds one summary line of the totals, the last and current hour and quarter-hour
		/// counts, minutes since the last config line and the config-line count; callers invoke it
		/// while holding _traceFilteringLockObject.
		/// </summary>
		private void TraceReport()
		{
			TimeSpan tsLastConfigLine = DateTime.Now.Subtract(_dtTraceLastConfigLine);

			Logger.h(StringTable.aAq() + _traceTotalLinesIn.ToString() + StringTable.aAR() + _traceLinesPassed.ToString() + StringTable.aAr() + _traceLinesBlocked.ToString() + StringTable.aAS() + _traceReqsLastHour.ToString() + StringTable.aAs() + _traceReqsLast15Minute.ToString() + StringTable.aAT() + _traceReqsThisHour.ToString() + StringTable.aAt() + _traceReqsThis15Minute.ToString() + StringTable.aAU() + tsLastConfigLine.TotalMinutes.ToString(StringTable.Vm()) + StringTable.aAu() + _traceTotalCfgLines.ToString());
		}

		/// <summary>
		/// Runs once a second on a timer thread and acts only on ticks whose Second is 0, shifting
		/// each "This" counter into its "Last" counter as its period ends.
		/// </summary>
		private void TraceIdleTimer(object idc)
		{
			DateTime dtTraceLastTimer = DateTime.Now;
			lock (_traceFilteringLockObject)
			{
				TimeSpan tsServiceRuntime = dtTraceLastTimer.Subtract(_dtTraceServiceStart);
				// Only one tick per minute passes this test, so the minute, quarter-hour, hour and
				// day rollovers each happen at most once per matching wall-clock minute.
				if (dtTraceLastTimer.Second == 0)
				{
					_traceReqsLastMinute = _traceReqsThisMinute; _traceReqsThisMinute = 0;

					// During the first 15 minutes with tracing enabled, a report is produced every
					// even minute in addition to the quarter-hour reports.
					if (tsServiceRuntime.TotalMinutes < 15 && dtTraceLastTimer.Minute % 2 == 0 && _traceDynTraceEnabled)
					{
						TraceReport();
					}

					if (dtTraceLastTimer.Minute == 0 || dtTraceLastTimer.Minute == 15 || dtTraceLastTimer.Minute == 30 || dtTraceLastTimer.Minute == 45)
					{
						_traceReqsLast15Minute = _traceReqsThis15Minute; _traceReqsThis15Minute = 0;
						TraceReport();
					}
					// The hour rolls over at minute 0 and the day only at minute 0 of hour 0, so
					// both are nested inside the minute-0 case.
					if (dtTraceLastTimer.Minute == 0)
					{
						_traceReqsLastHour = _traceReqsThisHour; _traceReqsThisHour = 0;
						if (dtTraceLastTimer.Hour == 0)
						{
							_traceReqsLastDay = _traceReqsThisDay; _traceReqsThisDay = 0;
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the runtime settings and wires the callbacks; the trace flag is set before
		/// FilterTraceLine is registered, so the first filtered line already sees its final value.
		/// </summary>
		public override void Start(HostContext ichIf)
		{
			_ichIf = ichIf;
			_processName = _settings.C(StringTable.nT(), StringTable.aAG());
			_ichIf.A(_processName);

			bool isServiceDeploymentInstance = _settings.afg(StringTable.aAV(), false);
			bool isConsoleMode = AppPaths.b();
			_traceDynTraceEnabled = false;
			// Tracing is enabled either by the StringTable.aAV setting read through afg, or in
			// console mode when the one-argument _settings.C check for the same key is false.
			if(isServiceDeploymentInstance || (isConsoleMode && !_settings.C(StringTable.aAV())))
			{
				_traceDynTraceEnabled = true;
			}

			Logger.h(StringTable.aAv() + _traceDynTraceEnabled.ToString());
			Logger.A(new Logger.LogWriterCallback(this.FilterTraceLine));
			// Due time zero makes the first tick fire at once, then the timer repeats every
			// second.
			_traceTimer = new Timer(new TimerCallback(this.TraceIdleTimer), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));

			// The same aAW setting drives IsRelayMode and the exit handling in SendResponse.
			if (_commManager != null && _settings.afg(StringTable.aAW(), false))
			{
				_commManager.SetStopAfterOne(true);
			}

			_cfg_allow_simple_transp_mode = _settings.a(StringTable.aAw(), true);
			_cfg_allow_async_requests = _settings.a(StringTable.aAX(), false);

			// The request filter must be registered before requests arrive, because
			// IsAllowedRequest decides which headers reach this handler at all.
			_ichIf.A(new HostContext.InboundHandler(this.IsAllowedRequest));
			_ichIf.a(_settings.a(StringTable.Vc(), true));

			if (_commManager != null)
			{
				_commManager.SetAutoCloseTimeout(_settings.A(StringTable.aAx(), 30000));
				_commManager.SetDefaultMedia(_settings.C(StringTable.aAY(), StringTable.GetString5()));
			}

			_ichIf.A(new HostContext.OutboundHandler(this.SendResponse));
		}

		/// <summary>
		/// Check request with pass/block filters
		/// </summary>
		public override bool IsAllowedRequest(ref RequestContext reqPacket, SessionInfo hdr, string hdrSrcLine)
		{
			// The result of the base check a comes first; the three header rules below can only
			// widen it, never reject a request it accepted.
			bool retval = false;
			retval = a(ref reqPacket, hdr, hdrSrcLine);

			if (!retval)
			{
				// Exact match for StringTable.aAy but prefix match for aAZ and aAz, the same
				// values RoutePage uses to select the environment page.
				if (hdrSrcLine == StringTable.aAy())
				{
					retval = true;
				}
				else if (hdrSrcLine.IndexOf(StringTable.aAZ()) == 0)
				{
					retval = true;
				}
				else if (hdrSrcLine.IndexOf(StringTable.aAz()) == 0)
				{
					retval = true;
				}
			}
			return retval;
		}

		/// <summary>
		/// Every direct reply funnels through here; in relay mode it also records an exit value and
		/// clears _bKeepStillRunning after the first response.
		/// </summary>
		private void SendResponse(ref RequestContext reqCtx, string response)
		{
			_ichIf.A(ref reqCtx, response);
			if (_settings.afg(StringTable.aAW(), false))
			{
				// The short sleep happens after the response has been handed to _ichIf.A and
				// before the exit flags are set.
				Thread.Sleep(30);
				// The exit value is 0 unless any of the three markers appears after position 0 of
				// the response; a marker at the very start does not count, and any match sets 2.
				_service_retval = 0;
				if (response.IndexOf(StringTable.aaA()) > 0)
				{
					_service_retval = 2;
				}
				if (response.IndexOf(StringTable.aaa()) > 0)
				{
					_service_retval = 2;
				}
				if (response.IndexOf(StringTable.aaB()) > 0)
				{
					_service_retval = 2;
				}
				_bKeepStillRunning = false;
			}
		}

		/// <summary>
		/// Callback for messages submitted by ProcessRequest and HandleQueryRequest: the original
		/// request context travels in state and the client envelope in query.J(), and the built
		/// response is either returned directly or pushed as a separate asynchronous call.
		/// </summary>
		private void HandleCommManagerResponse(object sender, NamedQuery query, object state)
		{
			RequestContext reqCtx = (RequestContext)state;
			MessageEnvelope clientReq = (MessageEnvelope)query.J();
			string trnInfo = StringTable.aab() + query.k().ToString() + StringTable.StringAt480() + reqCtx.src + StringTable.aaC() + reqCtx.appTrnId.ToString() + StringTable.aac() + reqCtx.ichTrnId.ToString();
			Logger.H(StringTable.aaD() + query.k().ToString());
			Logger.H(StringTable.aad() + reqCtx.g());
			string response = BuildResponse(clientReq, query);
			Logger.h(StringTable.aaE() + response);
			// The direct reply is used whenever the request was synchronous or async replies are
			// disabled in settings; only an async request with async allowed takes the path below.
			if (reqCtx.is_sync || !_cfg_allow_async_requests)
			{
				Logger.h(StringTable.aae() + trnInfo);
				respCount++;
				SendResponse(ref reqCtx, response);
				return;
			}
			Logger.H(StringTable.aaF() + trnInfo);
			respCount++;

			// A new context is built from reqCtx.dst and reqCtx.src so the reply goes out as a
			// separate call rather than answering the original request.
			RequestContext asyncCtx = new RequestContext(this, StringTable.GetString5(), reqCtx.dst, reqCtx.src, StringTable.GetString5(), StringTable.Uj());
			string asyncReply = StringTable.GetString5();
			try
			{
				_ichIf.a(ref asyncCtx, ref response, ref asyncReply);
				// The reply is parsed only to construct a MessageEnvelope; a reply that fails to
				// parse throws into the catch below together with any failure from _ichIf.a.
				new MessageEnvelope(asyncReply);
			}
			catch (Exception ex)
			{
				// Catching here keeps a failed asynchronous reply from escaping the callback; only
				// the message and transaction info are kept.
				Logger.E(StringTable.aaf() + trnInfo + StringTable.aaG() + ex.Message);
			}
		}

		/// <summary>
		/// Replies to requests from HandleQueryRequest; the CallerData value set there picks
		/// query.B(true) for the StringTable.aAJ function and query.n() for the others.
		/// </summary>
		private void HandleQueryResponse(object sender, NamedQuery query, object state)
		{
			RequestContext reqCtx = (RequestContext)state;
			Logger.H(StringTable.aag() + query.k().ToString());
			Logger.H(StringTable.aaH() + reqCtx.g());
			string response = string.Empty;
			if (reqCtx.CallerData == 1)
			{
				response = query.B(true);
			}
			else
			{
				response = query.n();
			}
			Logger.h(StringTable.aah() + response);
			respCount++;
			_ichIf.A(ref reqCtx, response, HostContext.ResponseCode.OK, StringTable.RL());
		}

		/// <summary>
		/// Replies to HandleSimpleTransport submissions, replacing each StringTable.kW occurrence
		/// with GetString93 in query.B(true) before returning it with status OK.
		/// </summary>
		private void HandleTransparentResponse(object sender, NamedQuery query, object state)
		{
			RequestContext reqCtx = (RequestContext)state;
			Logger.H(StringTable.aaI() + query.k().ToString());
			Logger.H(StringTable.aai() + reqCtx.g());
			string response = string.Empty;
			response = query.B(true).Replace(StringTable.kW(), StringTable.GetString93());
			Logger.h(StringTable.aaJ() + response);
			respCount++;
			_ichIf.A(ref reqCtx, response, HostContext.ResponseCode.OK, StringTable.RL());
		}

		/// <summary>
		/// Wraps the content between StringTable.GetString99 and GetString108. Client content is
		/// used only when there is no query; with a query, both MessageEnvelope.A and
		/// MessageEnvelope.a of its content are appended, and with neither only the two wrappers
		/// remain.
		/// </summary>
		private string BuildResponse(MessageEnvelope clientReq, NamedQuery query)
		{
			string response = StringTable.GetString99();
			if (clientReq != null && query == null)
			{
				response += MessageEnvelope.A(clientReq.Content, null);
			}
			else if (query != null)
			{
				response += MessageEnvelope.A(query.Content, null);
			}
			if (query != null)
			{
				response += MessageEnvelope.a(query.Content, null);
			}
			response += StringTable.GetString108();
			return response;
		}

		/// <summary>
		/// Turns the request body into NamedQuery text and submits it; a missing body or one where
		/// body.C() is below 5 uses the StringTable.aaK text instead.
		/// </summary>
		private void HandleQueryRequest(ServiceRequest request)
		{
			string queryText = StringTable.GetString5();
			bool emptyBody = false;
			Logger.g(StringTable.aaj() + request.sfunc);
			if (request.body == null)
			{
				emptyBody = true;
			}
			else if (request.body.C() < 5)
			{
				emptyBody = true;
			}

			if (emptyBody)
			{
				queryText = StringTable.aaK();
			}
			else
			{
				// Four replacements run in a fixed order on the body text: two substitutions to
				// GetString35, then two removals.
				queryText = request.body.A().Replace(StringTable.GetString131(), StringTable.GetString35()).Replace(StringTable.GetString215(), StringTable.GetString35()).Replace(StringTable.GetString220(), StringTable.GetString5()).Replace(StringTable.CachedString1054(), StringTable.GetString5());
			}

			NamedQuery query = new NamedQuery(queryText);
			string sfunc = request.sfunc;
			// CallerData is stored on the request context because HandleQueryResponse receives
			// only that context and reads it to choose the response format.
			if (sfunc == StringTable.aAJ())
			{
				request.ichReq.CallerData = 1;
				query.A(new NamedQuery.TransactionCallback(this.HandleQueryResponse), request.ichReq);
			}
			else if (sfunc == StringTable.aak() || sfunc == StringTable.aAj())
			{
				request.ichReq.CallerData = 0;
				query.A(new NamedQuery.TransactionCallback(this.HandleQueryResponse), request.ichReq);
			}
			else
			{
				query.A(new NamedQuery.TransactionCallback(this.HandleCommManagerResponse), request.ichReq);
			}
			_commManager.ExecuteMessage(query);
			respCount++;
		}

		/// <summary>
		/// Builds a status text from the service and process names, uptime in seconds, four
		/// settings, connection counts and the optional forwarding and origin headers, then returns
		/// it through SendResponse.
		/// </summary>
		protected override void ServeStatusPage(ServiceRequest request)
		{
			Logger.H(StringTable.aaL() + request.pageName + StringTable.Vi() + request.optUrlParams + StringTable.aal());
			string statusText = StringTable.GetString5();
			statusText += d();
			statusText = statusText + StringTable.VX() + _servicename + StringTable.GetString166();
			statusText = statusText + StringTable.Vx() + _processName + StringTable.GetString166();
			statusText = statusText + StringTable.VY() + DateTime.Now.Subtract(DtStarted).TotalSeconds.ToString(StringTable.GetString326());
			statusText = statusText + StringTable.Vz() + _settings.C(StringTable.pT(), StringTable.GetString5()) + StringTable.GetString166();
			statusText = statusText + StringTable.aaM() + _settings.C(StringTable.pt(), StringTable.GetString5()) + StringTable.GetString166();
			statusText = statusText + StringTable.vB() + _settings.C(StringTable.pU(), StringTable.GetString5()) + StringTable.GetString166();
			statusText = statusText + StringTable.aam() + _settings.C(StringTable.pu(), StringTable.GetString5()) + StringTable.GetString166();
			// Connection counts appear only when a ConnectionManager exists, so the status page
			// still renders without one.
			if (_commManager != null)
			{
				statusText = statusText + StringTable.aaN() + _commManager.GetConnectionCount().ToString();
				statusText = statusText + StringTable.aan() + _commManager.GetNetworkOpenCount().ToString();
			}
			statusText = statusText + StringTable.vF() + _ichIf.a().ToString();
			statusText = statusText + StringTable.vG() + _ichIf.B().ToString();
			if (request.ichReq.XForwardedFor != null)
			{
				statusText = statusText + StringTable.aaO() + request.ichReq.XForwardedFor + StringTable.GetString166();
			}
			if (request.ichReq.MediaSrcAddr != null)
			{
				statusText = statusText + StringTable.aao() + request.ichReq.MediaSrcAddr + StringTable.GetString166();
			}
			if (request.ichReq.req_origin != null)
			{
				statusText = statusText + StringTable.aaP() + request.ichReq.req_origin + StringTable.GetString166();
			}
			request.responseString = _ichIf.A(StringTable.GetString114(), null, true, StringTable.GetString5(), StringTable.GetString5(), _assemblyVersion, _assemblyDate, statusText);
			respCount++;
			SendResponse(ref request.ichReq, request.responseString);
		}

		/// <summary>
		/// Relay mode follows the aAW setting read through afg, which also makes SendResponse end
		/// the service after one reply.
		/// </summary>
		public override bool IsRelayMode()
		{
			if (_settings.afg(StringTable.aAW(), false))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Actual request handling
		/// </summary>
		/// <param name="request">actual request</param>
		protected override void ProcessRequest(ServiceRequest request)
		{
			// Parses the client message, normalises its function name, then either redirects to
			// the info or status page, reports a parse failure, or submits the message to the
			// ConnectionManager with HandleCommManagerResponse as callback.
			string redirString = StringTable.GetString5();
			MessageEnvelope clientReq = null;
			bool parseOk = true;
			bool rejectedRequest = false;
			try
			{
				clientReq = new MessageEnvelope();
				// Three body sources are tried: with no body the line data comes from _ichIf.A, a
				// text body uses body.B() and a binary UTF-8 body uses body.a(). A binary body
				// that is not UTF-8 matches none of these, so parseOk stays true on an empty
				// envelope.
				if (request.body == null)
				{
					string reqLineData = _ichIf.A(request.ichReq.RefObj, StringTable.tn(), StringTable.GetString5());
					parseOk = clientReq.a(reqLineData);
				}
				else if (request.body.IsBinary == false)
				{
					parseOk = clientReq.a(request.body.B());
				}
				else if (request.body.IsBinary && request.body.IsUTF8)
				{
					parseOk = clientReq.a(request.body.a());
				}
			}
			catch (Exception ex)
			{
				string msg = ex.Message;
				Logger.E(StringTable.aap() + ex.Message);
				Logger.H(StringTable.aaQ() + ex.ToString());
				parseOk = false;
			}

			if (parseOk)
			{
				if(request.body != null && request.body.C() > 0)
				{
					Logger.h(StringTable.aaq() + request.body.a());
				}

				string apiFunc = clientReq.Content.A();
				// The hash only narrows the match quickly; each case also compares the full
				// string, so two function names with the same FNV-1a hash cannot be confused.
				uint apiFuncHash = Fnv1aHasher.ComputeHash(apiFunc);
				switch (apiFuncHash)
				{
					case 172463938u when apiFunc == StringTable.aaR():
					case 3055559515u when apiFunc == StringTable.GetString111():
					case 2903111711u when apiFunc == StringTable.aar():
					case 99842142u when apiFunc == StringTable.aaS():
					case 546992826u when apiFunc == StringTable.aas():
					case 251250366u when apiFunc == StringTable.aaT():
					{
						// Within each group the current Content.A() value is passed to Content.a
						// before Content.A and Content.D are overwritten with the group's target
						// values.
						clientReq.Content.a(clientReq.Content.A());
						clientReq.Content.A(StringTable.GetString110());
						clientReq.Content.D(StringTable.GetString26());
						break;
					}
					case 3807111072u when apiFunc == StringTable.aat():
					case 4070314114u when apiFunc == StringTable.aaU():
					case 1539278513u when apiFunc == StringTable.GetString98():
					{
						clientReq.Content.a(clientReq.Content.A());
						clientReq.Content.A(StringTable.GetString97());
						clientReq.Content.D(StringTable.GetString26());
						break;
					}
					// This function is rewritten only when Content.b() starts with
					// StringTable.StringAt502; otherwise it passes through unchanged.
					case 3962539826u when apiFunc == StringTable.CachedString754():
						{
							if (clientReq.Content.b().IndexOf(StringTable.StringAt502()) == 0)
							{
								clientReq.Content.a(clientReq.Content.A());
								clientReq.Content.A(StringTable.StringAt723());
								// Values of Content.I() under 5000 are raised by calling
								// Content.c(25000), for example 3000 leads to the call while 6000
								// does not; a data column with rule StringTable.ws is then added.
								if (clientReq.Content.I() < 5000)
								{
									clientReq.Content.c(25000);
								}
								TransactionData dataColumn = new TransactionData(StringTable.StringAt471(), StringTable.aaV());
								dataColumn.ERule = StringTable.ws();
								dataColumn.Nuclei.rule = StringTable.ws();
								clientReq.Content.Data.Add(dataColumn);
							}
							break;
						}
					case 3825668221u when apiFunc == StringTable.aau():
					case 814783639u when apiFunc == StringTable.GetString113():
					{
						clientReq.Content.a(clientReq.Content.A());
						clientReq.Content.A(StringTable.GetString115());
						clientReq.Content.D(StringTable.GetString26());
						break;
					}
					default:
						break;
				}

				// Fills Content.D with GetString26 only when it is still empty, covering requests
				// that already used a target function name and so skipped the rewrites above.
				if (string.IsNullOrEmpty(clientReq.Content.D()))
				{
					apiFunc = clientReq.Content.A();
					switch (apiFunc)
					{
						case var _ when apiFunc == StringTable.GetString110():
						case var _ when apiFunc == StringTable.GetString97():
						case var _ when apiFunc == StringTable.GetString113():
						case var _ when apiFunc == StringTable.GetString115():
						{
							clientReq.Content.D(StringTable.GetString26());
							break;
						}
						case var _ when apiFunc == StringTable.GetString109():
						{
							clientReq.Content.D(StringTable.GetString26());
							break;
						}
						default:
							break;
					}
				}

				// The redirect checks compare a lowercased copy, while the stored function name
				// keeps its original case.
				apiFunc = clientReq.Content.A().ToLower();
				switch (apiFunc)
				{
					case var _ when apiFunc == StringTable.Ta():
					{
						redirString = StringTable.Ta();
						rejectedRequest = true;
						break;
					}
					case var _ when apiFunc == StringTable.sZ() || apiFunc == StringTable.GetString114():
					{
						redirString = StringTable.sZ();
						rejectedRequest = true;
						break;
					}
					default:
						break;
				}
			}

			// The trace block is written only for a parsed request; a parse failure skips it and
			// is reported below.
			if (parseOk && clientReq != null && clientReq.Content != null)
			{
				Logger.h(StringTable.aav());
				Logger.h(StringTable.aaW());
				Logger.h(StringTable.aaw() + clientReq.Content.A() + StringTable.aaX() + clientReq.Content.Data.Count.ToString() + StringTable.aax() + clientReq.Content.trnid + StringTable.aaY() + request.ichReq.appTrnId.ToString() + StringTable.aay() + request.ichReq.ichTrnId.ToString() + StringTable.aaZ() + request.ichReq.src);
				Logger.h(StringTable.aaW());
				Logger.h(StringTable.aaz());
			}

			if (!rejectedRequest)
			{
				if (parseOk)
				{
					NamedQuery commReq = new NamedQuery();
					// Only the first placeholder found among the six markers is replaced with
					// req_origin; a text with two different markers keeps the second one.
					if(clientReq.Content.C().IndexOf(StringTable.aBA()) > -1) {
						clientReq.Content.C(clientReq.Content.C().Replace(StringTable.aBA(), request.ichReq.req_origin));
					} else if(clientReq.Content.C().IndexOf(StringTable.aBa()) > -1) {
						clientReq.Content.C(clientReq.Content.C().Replace(StringTable.aBa(), request.ichReq.req_origin));
					} else if(clientReq.Content.C().IndexOf(StringTable.aBB()) > -1) {
						clientReq.Content.C(clientReq.Content.C().Replace(StringTable.aBB(), request.ichReq.req_origin));
					} else if(clientReq.Content.C().IndexOf(StringTable.aBb()) > -1) {
						clientReq.Content.C(clientReq.Content.C().Replace(StringTable.aBb(), request.ichReq.req_origin));
					} else if(clientReq.Content.C().IndexOf(StringTable.aBC()) > -1) {
						clientReq.Content.C(clientReq.Content.C().Replace(StringTable.aBC(), request.ichReq.req_origin));
					} else if(clientReq.Content.C().IndexOf(StringTable.aBc()) > -1) {
						clientReq.Content.C(clientReq.Content.C().Replace(StringTable.aBc(), request.ichReq.req_origin));
					}

					commReq.a(clientReq.Content);
					commReq.A(new NamedQuery.TransactionCallback(this.HandleCommManagerResponse), request.ichReq);
					commReq.a((object)clientReq);
					// SubmitMessage returns the id used below; a negative value marks a failed
					// submission.
					int idNum = _commManager.SubmitMessage(commReq);
					// For an async request with async allowed, an acknowledgement is sent right
					// away and the real reply later takes the separate path in
					// HandleCommManagerResponse. Synchronous requests fall through, and their
					// reply is sent only from the callback.
					if (!request.ichReq.is_sync && _cfg_allow_async_requests)
					{
						Logger.H(StringTable.aBD() + request.ichReq.src + StringTable.GetString21());
						if (idNum >= 0)
						{
							Logger.g(StringTable.aBd() + request.ichReq.appTrnId.ToString() + StringTable.aBE() + clientReq.Content.trnid + StringTable.aBe() + idNum.ToString());
							request.responseString = _ichIf.A(clientReq.Content.A(), clientReq.Content.verbattr, true, StringTable.aBF() + request.ichReq.appTrnId.ToString() + StringTable.aBf() + clientReq.Content.trnid + StringTable.GetString21(), StringTable.GetString5(), StringTable.GetString5(), StringTable.GetString5(), StringTable.GetString5());
							_ichIf.A(ref request.ichReq, request.responseString);
						}
						else
						{
							Logger.E(StringTable.aBG() + request.ichReq.appTrnId.ToString() + StringTable.aBE() + clientReq.Content.trnid + StringTable.aBe() + idNum.ToString());
							request.responseString = _ichIf.A(clientReq.Content.A(), clientReq.Content.verbattr, false, StringTable.aBg() + request.ichReq.appTrnId.ToString() + StringTable.aBf() + clientReq.Content.trnid + StringTable.GetString21(), StringTable.aBH() + idNum.ToString(), StringTable.GetString5(), StringTable.GetString5(), StringTable.GetString5());
							_ichIf.A(ref request.ichReq, request.responseString, HostContext.ResponseCode.BadRequest, StringTable.sH());
						}
						return;
					}
				}
				else
				{
					Logger.E(StringTable.aBh());

					MessageEnvelope badrequestReport = new MessageEnvelope();
					badrequestReport.Content.c_ts = System.DateTime.Now;
					badrequestReport.Content.errorStatus = StringTable.aBI();
					// The extra StringTable.aBi text is added when there is no body or body.C() is
					// below 3.
					if (request.body == null)
					{
						badrequestReport.Content.errorStatus += StringTable.aBi();
					}
					else if (request.body.C() < 3)
					{
						badrequestReport.Content.errorStatus += StringTable.aBi();
					}
					request.responseString = MessageEnvelope.B(badrequestReport.Content, StringTable.GetString94());
					Logger.H(StringTable.aBJ() + request.responseString);
					SendResponse(ref request.ichReq, request.responseString);
					return;
				}
			}
			else
			{
				// Redirected requests are served here; redirString holds StringTable.Ta or sZ, set
				// by the lowercase switch above.
				MessageEnvelope repClientReq = new MessageEnvelope();
				repClientReq.Content.c_ts = DateTime.Now;
				switch (redirString)
				{
					case var _ when redirString == StringTable.Ta():
					{
						ServeInfoPage(request);
						break;
					}
					case var _ when redirString == StringTable.GetString114() || redirString == StringTable.sZ():
					{
						ServeStatusPage(request);
						break;
					}
					case var _ when redirString == StringTable.TB():
					{
						base.D(request);
						break;
					}
					default:
					{
						SendResponse(ref request.ichReq, request.responseString);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Looks for a data file in up to three locations, then returns the info page with the
		/// process name, version, current time and uptime in hours with status OK.
		/// </summary>
		protected virtual void ServeInfoPage(ServiceRequest request)
		{
			string binaryDataFilePath1 = System.Environment.CurrentDirectory + StringTable.aBj();
			if (!System.IO.File.Exists(binaryDataFilePath1))
			{
				// The second and third paths rewrite the current directory by replacing
				// StringTable.kW with GetString93 before appending their suffixes.
				binaryDataFilePath1 = System.Environment.CurrentDirectory.Replace(StringTable.kW(), StringTable.GetString93()) + StringTable.aBK();
			}
			if (!System.IO.File.Exists(binaryDataFilePath1))
			{
				binaryDataFilePath1 = System.Environment.CurrentDirectory.Replace(StringTable.kW(), StringTable.GetString93()) + StringTable.aBk();
			}
			bool isBinaryDataAvailable = System.IO.File.Exists(binaryDataFilePath1);

			Logger.H(StringTable.aBL());

			request.responseString = _ichIf.A(true, StringTable.aBl() + _processName + StringTable.Qj() + _assemblyVersion + StringTable.CachedString830() + System.DateTime.Now.ToString() + StringTable.VG() + System.DateTime.Now.Subtract(DtStarted).TotalHours.ToString(StringTable.Vg()) + StringTable.VH());
			_ichIf.A(ref request.ichReq, request.responseString, HostContext.ResponseCode.OK, StringTable.sH());
		}

		/// <summary>
		/// A request with a body over 5 that is not a generic request goes to ProcessRequest when
		/// the body starts with StringTable.GetString220 and to HandleQueryRequest otherwise.
		/// Anything else is answered by serving a local file or the default page.
		/// </summary>
		protected override void HandleRootRequest(ServiceRequest request)
		{
			Logger.H(StringTable.aBM() + request.pageName + StringTable.Vi() + request.optUrlParams + StringTable.aBm() + request.sfunc);
			// An empty or null sfunc also counts as non-generic, so a bodied request without sfunc
			// still goes to the processing branch below.
			bool allowGenericRequest = !String.IsNullOrEmpty(request.sfunc);
			if(request.sfunc != null && request.sfunc.IndexOf(StringTable.aBN()) == 0)
			{
				allowGenericRequest = false;
				// Substring(5) drops the first five characters, and HandleQueryRequest later
				// dispatches on this shortened sfunc.
				request.sfunc = request.sfunc.Substring(5);
			}
			int bodyLength = 0;
			if (request.body != null)
			{
				bodyLength = request.body.C();
			}

			// Generic requests and short bodies skip processing and are treated as page or file
			// requests.
			if(!allowGenericRequest && bodyLength > 5)
			{
				if (request.body.A().IndexOf(StringTable.GetString220()) == 0)
				{
					ProcessRequest(request);
					return;
				}
				else
				{
					HandleQueryRequest(request);
					return;
				}
			}
			string extLocalPath = request.ichReq.e();
			if (extLocalPath.Length > 0)
			{
				Logger.H(StringTable.aBn() + extLocalPath);
				// The served file path is the current directory, the path separator from
				// AppPaths.c(), StringTable.Qb, another separator, then the local path from
				// request.ichReq.e().
				Logger.H(StringTable.aBO() + System.Environment.CurrentDirectory + AppPaths.c() + StringTable.Qb() + AppPaths.c());

				Logger.H(StringTable.aBo() + _ichIf.b(extLocalPath)?.ToString());
				_ichIf.a(ref request.ichReq, System.Environment.CurrentDirectory + AppPaths.c() + StringTable.Qb() + AppPaths.c() + extLocalPath, _ichIf.b(extLocalPath).ContentType);
			}
			else
			{
				Logger.H(StringTable.aBP());
				request.responseString = _ichIf.A(true, StringTable.aBp() + _processName + StringTable.Qj() + _assemblyVersion + StringTable.CachedString830() + System.DateTime.Now.ToString() + StringTable.VG() + System.DateTime.Now.Subtract(DtStarted).TotalHours.ToString(StringTable.Vg()) + StringTable.VH());
				_ichIf.A(ref request.ichReq, request.responseString, HostContext.ResponseCode.OK, StringTable.sH());
			}
		}

		protected override string GetPageBody(ServiceRequest request)
		{
			return StringTable.GetString5() + StringTable.aBQ() + BuildFileListing(StringTable.nE()) + StringTable.Vn();
		}

		/// <summary>
		/// Lists the protocols collected by ConnectionFactory.CollectProtocols: a count header, two
		/// endl, then the entries separated by GetString105, so three entries give the count "3"
		/// followed by a, separator, b, separator, c.
		/// </summary>
		protected string BuildFileListing(string endl)
		{
			string retVal = StringTable.GetString5();
			List<string> dynTraceCopy = new List<string>();
			ConnectionFactory.CollectProtocols(StringTable.GetString112(), ref dynTraceCopy);
			int traceLinesCount = dynTraceCopy.Count;
			retVal += StringTable.aBq() + traceLinesCount.ToString() + endl + endl;
			for (int traceLineIdx = 0; traceLineIdx < traceLinesCount; ++traceLineIdx)
			{
				if (traceLineIdx > 0)
				{
					retVal += StringTable.GetString105();
				}
				retVal += dynTraceCopy[traceLineIdx];
			}
			return retVal;
		}

		/// <summary>
		/// Builds a single-command SimpleTransaction from request parameters and submits it with
		/// HandleTransparentResponse as callback; CallerData 2 is set on the context first.
		/// </summary>
		protected void HandleSimpleTransport(ServiceRequest request)
		{
			Logger.H(StringTable.aBR());
			string vendExtID = request.ichReq.A(StringTable.CachedString867(), StringTable.GetString5());
			string vendTransp = request.ichReq.A(StringTable.aBr(), StringTable.aBS());
			string vRequest = request.ichReq.A(StringTable.CachedString758(), StringTable.GetString5());
			int req_devid = BinaryCodec.e(request.ichReq.A(StringTable.XE(), StringTable.aBs()));
			int req_dev_timeoutms = BinaryCodec.e(request.ichReq.A(StringTable.aBT(), StringTable.aBt()));
			request.ichReq.CallerData = 2;

			// The body is used as the command only when no command parameter was given and
			// body.C() is above 0.
			if (request.body != null)
			{
				if (request.body.C() > 0 && vRequest.Length == 0)
				{
					vRequest = request.body.a();
				}
			}

			bool simpleTransp = _cfg_allow_simple_transp_mode;
			if (simpleTransp)
			{
				SimpleTransaction loRequest = new SimpleTransaction();
				loRequest.protocol = vendTransp;
				loRequest.C(vendExtID);
				loRequest.operation = StringTable.CachedString763();
				loRequest.c(req_devid);
				TransactionData cmdNode = new TransactionData(StringTable.StringAt688(), vRequest);
				// The same timeout value is used for both the transaction timeout and the
				// frame-end timeout.
				cmdNode.TrnTimeoutMs = req_dev_timeoutms;
				cmdNode.TranspFrameEndTmoMs = req_dev_timeoutms;
				loRequest.Data.Add(cmdNode);
				Logger.H(StringTable.aBU() + vRequest + StringTable.GetString21());
				NamedQuery commReq = new NamedQuery();
				commReq.a(loRequest);
				commReq.A(new NamedQuery.TransactionCallback(this.HandleTransparentResponse), request.ichReq);
				commReq.a((object)loRequest);
				_commManager.SubmitMessage(commReq);
				return;
			}

			// With simple transport disabled the refusal page is still returned with status OK.
			Logger.e(StringTable.aBu());
			request.responseString = _ichIf.A(false, StringTable.aBV());
			_ichIf.A(ref request.ichReq, request.responseString, HostContext.ResponseCode.OK, StringTable.GetString5());
		}

		/// <summary>
		/// Returns the machine name, the start and current time in UTC, and the same protocol
		/// listing as BuildFileListing, with each StringTable.nE replaced by GetString131.
		/// </summary>
		protected void ServeEnvironmentPage(ServiceRequest request)
		{
			string xResult = StringTable.RL();

			if (request.pageName != null && request.optUrlParams != null)
			{
				Logger.H(StringTable.aBv() + request.pageName + StringTable.Vi() + request.optUrlParams + StringTable.VJ());
			}

			request.responseString = StringTable.GetString5();
			List<string> originalTraceLines = new List<string>();
			request.responseString = request.responseString + StringTable.aBW() + Environment.MachineName + StringTable.aBw() + DtStarted.ToUniversalTime().ToString(StringTable.lj()) + StringTable.aBX() + DateTime.Now.ToUniversalTime().ToString(StringTable.lj()) + StringTable.nE();

			ConnectionFactory.CollectProtocols(StringTable.GetString112(), ref originalTraceLines);
			int lineCount = originalTraceLines.Count;
			request.responseString += StringTable.aBq() + lineCount.ToString() + StringTable.aBx();
			for (int iidx = 0; iidx < lineCount; ++iidx)
			{
				if (iidx > 0)
				{
					request.responseString += StringTable.GetString105();
				}
				request.responseString += originalTraceLines[iidx];
			}
			request.responseString = request.responseString.Replace(StringTable.nE(), StringTable.GetString131());

			xResult = StringTable.RL();
			// The copy passed to Logger.H has StringTable.VS removed and Vn and nE replaced, while
			// the response keeps its content.
			Logger.H(request.responseString.Replace(StringTable.VS(), StringTable.GetString5()).Replace(StringTable.Vn(), StringTable.GetString131()).Replace(StringTable.nE(), StringTable.GetString131()));
			respCount++;
			_ichIf.A(ref request.ichReq, request.responseString, HostContext.ResponseCode.OK, xResult);
		}

		/// <summary>
		/// Handles requests where no other handler has the responsibility (HTTP Web Requests targeted to the service).
		/// </summary>
		/// <param name="request">API processing request data</param>
		protected override void RoutePage(ServiceRequest request)
		{
			// Exact page names StringTable.aAZ and aAy select the environment page, and a page
			// name starting with aBy selects simple transport; any other page goes to base.d.
			Logger.H(StringTable.aBY());
			if (request.pageName == StringTable.aAZ() || request.pageName == StringTable.aAy())
			{
				ServeEnvironmentPage(request);
				return;
			}
			else if (request.pageName.IndexOf(StringTable.aBy()) == 0)
			{
				HandleSimpleTransport(request);
				return;
			}
			base.d(request);
		}
	}
}
