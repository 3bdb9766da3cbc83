/*
 * Runs an HTTP endpoint on HttpListener that either answers requests through caller-supplied
 * handler delegates or relays them to another address, and also sends outbound transactions to a
 * configured address. StartInterface starts ListenIncoming on a pool thread. ListenIncoming reads
 * each body and builds an IchRequest in PreprocessIncomingHTTPReq, posts the context to a
 * per-source queue in dIncomingReqs under _jobQueueMutex, and schedules FindAndHandleNextRequest.
 * That worker dequeues one context and runs ProcessIncomingHTTPReq, which picks local handling,
 * ForwardRequest or an error reply written through the SendResponse family. A license search run
 * by the constructor sets _cowsFly, which gates traffic.
 */
using System;
using System.Threading;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;

using Norvinia.Configuration;
using Norvinia.Cryptography.License;
using Norvinia.Net;
using Norvinia.Queue;
using Norvinia.Diagnostics;

namespace netco
{
	public class IchInterface
	{
	    /// <summary>
	    /// Called by ProcessIncomingHTTPReq for requests addressed to this process. isActivePage is
	    /// true for .cgi paths or when there is no redirect file name, and the page path and URL
	    /// parameters are passed. It is false for file requests, which pass the redirect data and
	    /// file name. The caller sends no reply on this path and does not read responseString
	    /// afterwards, so the handler answers through ichReq itself.
	    /// </summary>
	    public delegate void HandleIncomingCybeBexReq(bool isActivePage, ref IchRequest ichReq, VariantBody body, string pageName, string optUrlParams, ref string responseString);
	    /// <summary>
	    /// Consulted by ProcessIncomingHTTPReq only when the request is not already marked for this
	    /// process. Its return value becomes the request's IsForMe flag, so returning true claims
	    /// the request for local handling.
	    /// </summary>
	    public delegate bool CheckHandleIncHttpReq(ref IchRequest ichReq, VariantBody body, string rawUrl);

	    /// <summary>
	    /// Transport-neutral status. _IchStatusToHttpStatus and _HttpStatusToIchStatus map each
	    /// member to the same-named HttpStatusCode, and any value outside these six maps to OK in
	    /// both directions.
	    /// </summary>
	    public enum RespStatus : int
	    {
	        OK = 0,
	        NotFound = 1,
	        BadRequest = 2,
	        Forbidden = 3,
	        InternalServerError = 4,
	        Unauthorized = 5,
	    }

	    private IchInterface.HandleIncomingCybeBexReq _incomingNetcoReqHandler;
	    private IchInterface.CheckHandleIncHttpReq _incomingHttpReqHandler;
	    private int port;

	    /// <summary>
	    /// Protocol header names shared by all instances and filled once by MakeHeaderNames on the
	    /// first construction. AddCustomNetcoHeaders writes them, and ForwardRequest reads the
	    /// user, session and is_sync ones from incoming requests.
	    /// </summary>
	    static string _header_itrn;
		static string _header_atrn;
		static string _header_src;
		static string _header_dst;
		static string _header_userid;
		static string _header_se_uid;
		static string _header_se_sid;
		static string _header_is_sync;

		/// <summary>
		/// Extension-to-content-type table shared by all instances and filled by the first
		/// constructor that finds it empty. Lookups match by lower-cased name suffix and return the
		/// first hit in enumeration order.
		/// </summary>
		static Dictionary<string, FileExtInfo> dFileExtContentTypes = new Dictionary<string, FileExtInfo>();

		public const string cApplicationJson = "application/json";
		public const string cAppJsonUtf8  = "application/json; charset=utf-8;";
		/// <summary>
		/// Sample value for the customFields argument of MakeJsonStatus. It begins with a comma
		/// because that text is appended straight after the last fixed field.
		/// </summary>
		public const string CustomFieldHolder = ", \"customfields\":\"*\"\n";
		/// <summary>
		/// Prefix under which GetProtocolFieldValue looks for protocol fields in request headers;
		/// for example, field src is read from header netco-ich-src.
		/// </summary>
		public const string CustomHeaderPrefix = "netco-ich-";

		/// <summary>
		/// Reported as pdir by MakeJsonStatus, with backslashes turned into forward slashes. It
		/// stays empty unless the host sets it.
		/// </summary>
		public string CfgProgramDir = "";

		// Job-queues for individual clients.
		private bool _prevWasPost; 
		/// <summary>
		/// Guards dIncomingReqs. ListenIncoming holds it while creating a queue, posting and
		/// scheduling the worker; FindAndHandleNextRequest holds it while scanning for a non-empty
		/// queue. Every wait gives up after 10 seconds.
		/// </summary>
		protected Mutex _jobQueueMutex = new Mutex(false);
		protected Mutex _diagMutex = new Mutex(false);
		protected Mutex _safeAddToSumMutex = new Mutex(false);
        /// <summary>
        /// One message queue per request source (ichReq.src), with requests from an empty source
        /// filed under generic. A queue is created on first use and kept afterwards.
        /// </summary>
        protected Dictionary<string, ThreadSafeMsgQueue<ReqHandlerCtx>> dIncomingReqs = new Dictionary<string, ThreadSafeMsgQueue<ReqHandlerCtx>>();

		/// <summary>
		/// Free-space threshold in megabytes behind the diskfree_is_low flag in MakeJsonStatus; the
		/// disksize_low_mb setting overrides it.
		/// </summary>
		private int _diskfreeLowLimitMB = 6000;

	    private string _processName = "unconfigured_0";

		/// <summary>
		/// When on, which is the default, ForwardRequest sets X-Forwarded-For to the caller's
		/// remote endpoint, port included.
		/// </summary>
		private bool _http_header_x_forwarded = true;

		/// <summary>
		/// Set by EnableCustomHeaders. While it is false, AddCustomNetcoHeaders adds nothing to
		/// requests or responses.
		/// </summary>
		private bool _customHeadersEnabled;
		private bool _contentMatchEnabled;
		/// <summary>
		/// Listener prefix (scheme, host and optional port) built in StartInterface. ForwardRequest
		/// cuts it together with the raw URL out of a Referer when rewriting it.
		/// </summary>
		private string _HttpListernetPrefix = "";
		private string _HttpHost = "";
		private int reqCount;
		/// <summary>
		/// Base address for ExecTrnSynch when no target is given. The constructor replaces this
		/// default from the ichaddress, ich or ich_proto/ich_host/ich_port settings.
		/// </summary>
		private string _ichAddress = "http://localhost:8100";
		/// <summary>
		/// When set, the WebAccess clients in ForwardRequest and ExecTrnSynch use this proxy; when
		/// empty, they use none.
		/// </summary>
		private string _specificProxyUri = "";
		private bool _http_req_header_to_trace;
		private bool _http_req_fwdhder_to_trace;
		private bool _http_res_header_to_trace;
		private bool _use_default_webproxy = false;

	    /// <summary>
	    /// Next application transaction id handed out by ExecTrnSynch. It starts at 1000 and rises
	    /// by one per call on this instance.
	    /// </summary>
	    int _appTrnId = 1000;
		private bool _routingEnabled = false;

		/// <summary>
		/// Most characters of body text shown per App trace line by LogAppMainMsg. Below 2, no body
		/// preview is taken.
		/// </summary>
		private int _atypeTraceMaxLen = 160;

		/// <summary>
		/// Timeout in milliseconds for forwarded requests, 90 seconds by default, overridable by
		/// request_timeout_ms. ExecTrnSynch uses its own fixed 88000 instead.
		/// </summary>
		private int _requestTimeout = 90000;
		/// <summary>
		/// Sum of processing times in milliseconds, updated through SafeAddToSum and divided by the
		/// request number to give the OpAvg trace figure.
		/// </summary>
		private int totalProcessingMs;
		private int errorCount;
		private int bodyCount;

		/// <summary>
		/// Count of requests whose processing took more than 1000 ms, shown as OvrLim by
		/// GetCoreStats.
		/// </summary>
		private int overLimitCounter;
		/// <summary>
		/// Time of the last license check. PreprocessIncomingHTTPReq reruns the check once more
		/// than 57.33 hours have passed since then.
		/// </summary>
		private DateTime _dtLastCows = System.DateTime.MinValue;

		/// <summary>
		/// Cached license result from the constructor's check, cleared by StartLicUseFailure. While
		/// it is false, ProcessIncomingHTTPReq blocks traffic to non-controller destinations.
		/// </summary>
		private bool _cowsFly = true;

		/// <summary>
		/// License details reported by MakeJsonStatus as me, ue, lpr, lfe and lcu. CheckIfCowsFly
		/// fills them from the license manager or from the evaluation period.
		/// </summary>
		public DateTime lMEnd = System.DateTime.MinValue;
		public DateTime lUEnd = System.DateTime.MinValue;
		public string LProd = string.Empty;
		public string LFeas = string.Empty;
		public string LCust = string.Empty;
		/// <summary>
		/// Reported as lerr. It starts true and is cleared only when a license verifies or the
		/// evaluation period is still running; the forced-fail setting and StartLicUseFailure set
		/// it again.
		/// </summary>
		private  bool LProb = true;
		/// <summary>
		/// Reported as nr and returned by IsNotRegistered. It is cleared only when a license file
		/// verifies.
		/// </summary>
		private  bool lnr = true;

		public DateTime DtStarted;
		public bool RunAsSystemService;
		HttpListener listener;
		FlexSettings settings;
		/// <summary>
		/// Requests in flight as counted by LogAppMainMsg: raised when a request is logged inbound
		/// and lowered when a reply is logged.
		/// </summary>
		private int ConCurrentReqs;
		/// <summary>
		/// Rotating suffix for request dump files, cycling from 1 to 30.
		/// </summary>
		protected int _dumpReqFileCounter = 0;
		protected bool _dumpReqToFile = false;


		private bool _keepListenerRunning = true;
		/// <summary>
		/// Fallback returned by GetContentType and GetContentTypeByType when no table entry
		/// matches.
		/// </summary>
		protected FileExtInfo _defaultFileExtInfo = new FileExtInfo(true, true, "application/octet-stream", true);
		private static bool _header_names_done = false;
		/// <summary>
		/// Makes only the first instance constructed apply the process-wide proxy and
		/// ServicePointManager settings.
		/// </summary>
		private static bool _webProxySilenced = false;

	    /// <summary>
	    /// Returns the cached license flag. The request gate in ProcessIncomingHTTPReq, the
	    /// re-check in PreprocessIncomingHTTPReq and DoCowsFly read it here.
	    /// </summary>
	    bool CheckSpotify()
		{
			bool isOk = _cowsFly;
			return isOk;
		}

		public int DiagReqCount
		{
			get { return reqCount; }
		}

		public int DiagErrCount
		{
			get { return errorCount; }
		}

		/// <summary>
		/// Reads all settings, applies the process-wide network defaults once, fills the shared
		/// content-type table once and runs the license search. No socket is opened until
		/// StartInterface.
		/// </summary>
		public IchInterface(int _port, string _name, FlexSettings _settings)
		{
			port = _port;
			_processName = _name;
			settings = _settings;

			if (!_header_names_done)
				MakeHeaderNames();

			_contentMatchEnabled = _settings.GetBooleanSetting("ContentMatchEnable", false);
			_incomingNetcoReqHandler = null;

			// Addresses are resolved in this order: ichaddress, then ich, then an address built
			// from parts. Example: with neither set, ich_proto https:, ich_host srv1 and no
			// ich_port give scheme https, host srv1 and port 8100. A host already starting with
			// http keeps its own scheme.
			_ichAddress = _settings.GetSetting("ichaddress", "");
			if (string.IsNullOrEmpty(_ichAddress))
			{
				_ichAddress = _settings.GetSetting("ich", "");
			}

			if (string.IsNullOrEmpty(_ichAddress))
			{
				string proto = _settings.GetSetting("ich_proto", "http");
				if (proto.IndexOf(":") > 0)
				{
					proto = proto.Substring(0, proto.IndexOf(":"));
				}

				_ichAddress = _settings.GetSetting("ich_host", "localhost");
				if (_ichAddress.IndexOf("http") != 0)
				{
					_ichAddress = proto + "://" + _ichAddress;
				}
				// A configured ich_port is appended as written; without one, port 8100 is used.
				if (!string.IsNullOrEmpty(_settings.GetSetting("ich_port", "")))
				{
					_ichAddress = _ichAddress + ":" + _settings.GetSetting("ich_port", "8100");
				}
				else
				{
					_ichAddress += ":8100";
				}
			}

			_routingEnabled = _settings.GetBooleanSetting("routing_enabled", false);
			_dumpReqToFile = _settings.GetBooleanSetting("reqdump", false);
			_http_req_header_to_trace = _settings.GetBooleanSetting("http_req_header_to_trace", false);
			_http_req_fwdhder_to_trace = _settings.GetBooleanSetting("http_req_fwdhder_to_trace", false);
			_http_res_header_to_trace = _settings.GetBooleanSetting("http_res_header_to_trace", false);
			_use_default_webproxy = _settings.GetBooleanSetting("use_default_web_proxy", false);
			_http_header_x_forwarded = _settings.GetBooleanSetting("http_header_x_forwarded", true);  // default -> ON
			_specificProxyUri = _settings.GetSetting("specific_proxy_uri", "");
			_diskfreeLowLimitMB = _settings.GetIntSetting("disksize_low_mb", 6000);

			// WebRequest.DefaultWebProxy is process-wide, so it is set only once. Without
			// use_default_web_proxy, the default proxy is cleared. With it and a
			// specific_proxy_uri, that proxy becomes the default. Otherwise the system default
			// proxy is kept.
			if (!_webProxySilenced)
			{
				if (!_use_default_webproxy)
				{
					Trace.Debug("IchIf.Cnstructor: PROXY Silencing DefaultWebProxy - Faster (NORMAL)");
					WebRequest.DefaultWebProxy = null;
				}
				else if (!string.IsNullOrEmpty(_specificProxyUri))
				{
					Trace.Warn("IchIf.Cnstrctor: PROXY Specific DefaultWebProxy to " + _specificProxyUri + " Debug-mode, can be slow");
					System.Net.WebProxy wp = new System.Net.WebProxy(_specificProxyUri);
					wp.UseDefaultCredentials = false;  // These are from the proxy, not for the proxy. 
					wp.BypassProxyOnLocal = false;
					System.Net.WebRequest.DefaultWebProxy = wp;
				}
				else
				{
					Trace.Warn("IchIf.Cnstructor: PROXY DefaultWebProxy mode - Might slow down system");
				}

				// Turning off Expect: 100-continue means POST bodies go out without first waiting
				// for a 100 Continue reply. The connection limit allows up to 99 parallel
				// connections per endpoint.
				System.Net.ServicePointManager.Expect100Continue = false;
				System.Net.ServicePointManager.DefaultConnectionLimit = 99;

				_webProxySilenced = true;
			}
			_requestTimeout = _settings.GetIntSetting("request_timeout_ms", _requestTimeout);
			_atypeTraceMaxLen = _settings.GetIntSetting("atrace_max_body", _atypeTraceMaxLen);

			// Only the first instance fills the shared table. Each key has exactly one dot, at its
			// start, so no key is a suffix of another and suffix matching cannot pick between two
			// entries.
			if (dFileExtContentTypes.Count == 0)
			{
				dFileExtContentTypes.Add(".txt", new FileExtInfo(false, false, false, "text/plain"));
				dFileExtContentTypes.Add(".html", new FileExtInfo(false, false, false, "text/html"));
				dFileExtContentTypes.Add(".htm", new FileExtInfo(false, false, false, "text/html"));
				dFileExtContentTypes.Add(".css", new FileExtInfo(false, false, false, "text/css"));
				dFileExtContentTypes.Add(".xml", new FileExtInfo(false, false, false, "text/xml"));
				dFileExtContentTypes.Add(".exe", new FileExtInfo(true, false, false, "application/octet-stream"));
				dFileExtContentTypes.Add(".bin", new FileExtInfo(true, false, false, "application/octet-stream"));
				dFileExtContentTypes.Add(".zip", new FileExtInfo(true, false, false, "application/x-zip-compressed"));
				dFileExtContentTypes.Add(".js", new FileExtInfo(false, false, false, "application/x-javascript"));
				dFileExtContentTypes.Add(".jpe", new FileExtInfo(true, false, false, "image/jpeg"));
				dFileExtContentTypes.Add(".jpg", new FileExtInfo(true, false, false, "image/jpeg"));
				dFileExtContentTypes.Add(".jpeg", new FileExtInfo(true, false, false, "image/jpeg"));
				dFileExtContentTypes.Add(".bmp", new FileExtInfo(true, false, false, "image/bmp"));
				dFileExtContentTypes.Add(".png", new FileExtInfo(true, false, false, "image/png"));
				dFileExtContentTypes.Add(".gif", new FileExtInfo(true, false, false, "image/gif"));
				dFileExtContentTypes.Add(".ico", new FileExtInfo(true, false, false, "image/x-icon"));
				dFileExtContentTypes.Add(".json", new FileExtInfo(false, true, false, cAppJsonUtf8));
				dFileExtContentTypes.Add(".tgz", new FileExtInfo(true, false, false, "application/x-compressed"));
				dFileExtContentTypes.Add(".gz", new FileExtInfo(true, false, false, "application/x-gzip"));
				dFileExtContentTypes.Add(".gzip", new FileExtInfo(true, false, false, "application/x-gzip"));
				dFileExtContentTypes.Add(".doc", new FileExtInfo(true, false, false, "application/msword"));
				dFileExtContentTypes.Add(".docx", new FileExtInfo(true, false, false, "application/vnd.openxmlformats-officedocument.wordprocessingml.document"));
				dFileExtContentTypes.Add(".ppt", new FileExtInfo(true, false, false, "application/powerpoint"));
				dFileExtContentTypes.Add(".pptx", new FileExtInfo(true, false, false, "application/application/vnd.openxmlformats-officedocument.presentationml.presentation"));
				dFileExtContentTypes.Add(".xls", new FileExtInfo(true, false, false, "application/excel"));
				dFileExtContentTypes.Add(".xlsx", new FileExtInfo(true, false, false, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
				dFileExtContentTypes.Add(".mp3", new FileExtInfo(true, false, false, "audio/mpeg3"));
				dFileExtContentTypes.Add(".mpeg", new FileExtInfo(true, false, false, "video/mpeg"));
				dFileExtContentTypes.Add(".mpg", new FileExtInfo(true, false, false, "video/mpeg"));
				dFileExtContentTypes.Add(".swf", new FileExtInfo(true, false, false, "application/x-shockwave-flash"));
				dFileExtContentTypes.Add(".c", new FileExtInfo(false, false, false, "text/plain"));
				dFileExtContentTypes.Add(".cs", new FileExtInfo(false, false, false, "text/plain"));
				dFileExtContentTypes.Add(".h", new FileExtInfo(false, false, false, "text/plain"));
                dFileExtContentTypes.Add(".sh", new FileExtInfo(false, false, false, "text/plain"));
                dFileExtContentTypes.Add(".bat", new FileExtInfo(false, false, false, "text/plain"));
				if (_defaultFileExtInfo == null)
					_defaultFileExtInfo = new FileExtInfo(true, true, "application/octet-stream", true);
			}
			// The license search runs once here. Later requests repeat it only after the
			// 57.33-hour interval checked in PreprocessIncomingHTTPReq.
			_cowsFly = CheckIfCowsFly();
			DtStarted = DateTime.Now;
		}

	    /// <summary>
	    /// Fills the shared header names, all under the custom prefix, and sets the flag so later
	    /// constructors skip this step.
	    /// </summary>
	    protected void MakeHeaderNames()
		{
			_header_itrn = "netco-ich-itrn";
			_header_atrn = "netco-ich-atrn";
			_header_src = "netco-ich-src";
			_header_dst = "netco-ich-dst";
			_header_userid = "netco-ich-userid";
			_header_se_uid = "netco-ich-se_uid";
			_header_se_sid = "netco-ich-se_sid";
			_header_is_sync = "netco-ich-is_sync";
			_header_names_done = true;
		}

	    HttpStatusCode _IchStatusToHttpStatus(RespStatus code)
		{
			switch (code)
			{
			case RespStatus.OK:
				return HttpStatusCode.OK;
			case RespStatus.NotFound:
				return HttpStatusCode.NotFound;
			case RespStatus.BadRequest:
				return HttpStatusCode.BadRequest;
			case RespStatus.Forbidden:
				return HttpStatusCode.Forbidden;
			case RespStatus.InternalServerError:
				return HttpStatusCode.InternalServerError;
			case RespStatus.Unauthorized:
				return HttpStatusCode.Unauthorized;
			}
			return HttpStatusCode.OK;
		}

	    RespStatus _HttpStatusToIchStatus(HttpStatusCode code)
		{
			switch (code)
			{
			case HttpStatusCode.OK:
				return RespStatus.OK;
			case HttpStatusCode.NotFound:
				return RespStatus.NotFound;
			case HttpStatusCode.BadRequest:
				return RespStatus.BadRequest;
			case HttpStatusCode.Forbidden:
				return RespStatus.Forbidden;
			case HttpStatusCode.InternalServerError:
				return RespStatus.InternalServerError;
			case HttpStatusCode.Unauthorized:
				return RespStatus.Unauthorized;
			}
			return RespStatus.OK;
		}

	    public int GetPort() { return port; }

	    public string GetName()
		{
			return _processName;
		}

		public void CfgRoutingEnabled(bool enabled) {
			_routingEnabled = enabled;
		}

		public bool IsRoutingEnabled() {
			return _routingEnabled;
		}

		public void SetHostProcessName(string processName)
		{
			_processName = processName;
		}

	    public void SetIncomingNetcoReqHandler(HandleIncomingCybeBexReq handler)
		{
			_incomingNetcoReqHandler = handler;
		}

		public void EnableCustomHeaders(bool enable)
		{
			_customHeadersEnabled = enable;
		}

	    public void SetIncomingHTTPReqHandler(CheckHandleIncHttpReq incomingHttpReqHandler)
	    {
	        this._incomingHttpReqHandler = incomingHttpReqHandler;
	    }

	    /// <summary>
	    /// Convenience overloads of MakeJsonStatus that leave out verb, verbattr, version date and
	    /// custom fields.
	    /// </summary>
	    public string MakeJsonStatus(bool wasSuccess, string description)
		{
			string r = MakeJsonStatus(null, null, wasSuccess, description, "", null, null,null);
			return r;
		}

		public string MakeJsonStatus(bool wasSuccess, string description, string exceptionText)
		{
			string r = MakeJsonStatus(null, null, wasSuccess, description, exceptionText, null, null,null);
			return r;
		}

		public string MakeJsonStatus(bool wasSuccess, string description, string exceptionText, string versionText)
		{
			string r = MakeJsonStatus(null, null, wasSuccess, description, exceptionText, versionText, null,null);
			return r;
		}

		/// <summary>
		/// Returns the free bytes on the ready drive whose root name equals driveName, or -1 when
		/// no drive matches.
		/// </summary>
		private static long GetTotalFreeDiskSpace(string driveName)
		{
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				if (drive.IsReady && drive.Name == driveName)
				{
					return drive.TotalFreeSpace;
				}
			}
			return -1;
		}

		/// <summary>
		/// Builds a status reply as JSON text by concatenation. The optional verb, verbattr,
		/// version and ts_version fields lead, joined by comma and newline. A fixed block of
		/// status, license, process, trace, time and directory fields follows. customFields is
		/// appended right after osversion, so it must start with a comma, as CustomFieldHolder
		/// does.
		/// </summary>
		public string MakeJsonStatus(string verb, string verbattr, bool wasSuccess, string optmsg, string errorText, string versionText, string versionDate, string customFields)
		{
			string status = "ok";
			if (!wasSuccess)
			{
				status = "error";
			}
			else
			{
				// On success the error field is always empty, whatever errorText was passed.
				errorText = "";
			}
			string retval_ = "{\n ";
			bool addedOne = false;

			if (!string.IsNullOrEmpty(verb))
			{
				retval_ = retval_ + "\"verb\" : \"" + verb + "\"";
				addedOne = true;
				if (!string.IsNullOrEmpty(verbattr))
				{
					retval_ = retval_ + ",\n \"verbattr\" : \"" + verbattr + "\"";
				}
			}
			if (!string.IsNullOrEmpty(versionText))
			{
				if (addedOne)
					retval_ += ",\n";
				retval_ = retval_ + " \"version\" : \"" + versionText + "\"";
				addedOne = true;
			}
			if (!string.IsNullOrEmpty(versionDate))
			{
				if (addedOne)
					retval_ += ",\n";
				retval_ = retval_ + " \"ts_version\" : \"" + versionDate + "\"";
				addedOne = true;
			}
			// Separates the optional leading fields from the fixed block; when none was written,
			// status is the first field.
			if (addedOne)
				retval_ += ",\n";
			string diskstat = "";
			// Disk fields are added only off Linux. The drive name joins the first and third
			// characters of the working directory with a colon, so C:\work yields C:\. If no drive
			// matches, -1 bytes divides down to 0 MB, which reports low space for any positive
			// limit.
			if (!OSExpert.RunningPlatformIsLinux())
			{
				string drive = Environment.CurrentDirectory[0] + ":" + Environment.CurrentDirectory[2];
				int freespace = (int)(GetTotalFreeDiskSpace(drive) / (1024 * 1024));
				diskstat = " \"curdisk\" : \"" + drive.Replace("\\", "/") + "\",\n \"diskfree_mb\" : " + freespace.ToString() + ",\n \"diskfree_limit_mb\" : " + _diskfreeLowLimitMB.ToString() + ",\n \"diskfree_is_low\" : ";
				if (freespace < _diskfreeLowLimitMB)
					diskstat += "true,\n";
				else
					diskstat += "false,\n";
			}

			// ts_started and ts_now are UTC with seconds, while me and ue print the local license
			// dates to the minute. Booleans are lower-cased so they read as JSON true and false.
			retval_ = retval_ + " \"status\" : \"" + status + "\",\n" + " \"error\" : \"" + errorText + "\",\n" + " \"optmsg\" : \"" + optmsg + "\",\n" + " \"appmsgtype\" : \"res\",\n" + " \"me\" : \"" + lMEnd.ToString("yyyy-MM-dd HH:mm") + "\",\n" + " \"ue\" : \"" + lUEnd.ToString("yyyy-MM-dd HH:mm") + "\",\n" + " \"lpr\" : \"" + LProd + "\",\n" + " \"lfe\" : \"" + LFeas + "\",\n" + " \"lerr\" : " + LProb.ToString().ToLower() + ",\n" + " \"lcu\" : \"" + LCust + "\",\n" + " \"nr\" : " + lnr.ToString().ToLower() + ",\n" + " \"pid\" : " + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + ",\n" + " \"ichif_errors\" : " + errorCount.ToString() + ",\n" + " \"system_service\" : " + RunAsSystemService.ToString().ToLower() + ",\n" + " \"trace_enabled\" : " + Trace.Enabled.ToString().ToLower() + ",\n" + " \"trace_filter\" : \"" + Trace.Filter.ToString() + "\",\n" + " \"ts_started\" : \"" + DtStarted.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\",\n" + " \"ts_now\" : \"" + DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "\",\n" + " \"machinename\" : \"" + Environment.MachineName + "\",\n" + diskstat + " \"pdir\" : \"" + CfgProgramDir.Replace("\\", "/") + "\",\n" + " \"wdir\" : \"" + Environment.CurrentDirectory.Replace("\\", "/") + "\",\n" + " \"osversion\" : \"" + Environment.OSVersion + "\"";
			if (!string.IsNullOrEmpty(customFields))
			{
				retval_ += customFields;
			}
			retval_ += "\n}";
			return retval_;
		}

		/// <summary>
		/// Serves a local file named by pageName. Text-like files are read whole, have
		/// {!timestamp!} replaced by the local time as year-month-day hours:minutes:seconds, and go
		/// out as a 200 text reply. Other files stream through SendFileResponse. A missing file
		/// gets a 404 with a plain-text message.
		/// </summary>
		public void HandleIncomingFileRequest(ref IchRequest ichReq, VariantBody body, string pageName, string optUrlParams, ref string responseString)
		{
			string fileContent = "";
			Trace.Debug(
				"IchIf.HandleIncomingFileReq: Sending file '" + pageName + "'  (queryString='" + optUrlParams + "')");
			if (File.Exists(OSExpert.AutoReplacePathCharsToRunningOS(pageName)))
			{
				// The test is a substring search in the joined list. A file with no extension also
				// takes this text path, because Path.GetExtension returns an empty string and
				// every string contains it.
				if (".txt.css.js.html.htm.php.cs.cgi.text.c.cpp.h.config.bat.less".Contains(Path.GetExtension(pageName)))
				{
					fileContent = File.ReadAllText(OSExpert.AutoReplacePathCharsToRunningOS(pageName));
					if (fileContent.Contains("{!timestamp!}"))
					{
						DateTime dt = DateTime.Now;
						fileContent = fileContent.Replace(
							"{!timestamp!}", dt.Year + "-" + dt.Month.ToString("00") + "-" + dt.Day.ToString("00") + " " +
							dt.ToString("HH:mm:ss"));
					}
					SendResponse(ref ichReq, fileContent, RespStatus.OK, "");
				}
				else
				{
					// Passes an empty content type, so SendFileResponse adds no Content-Type
					// header, only the attachment disposition.
					SendFileResponse(ref ichReq, OSExpert.AutoReplacePathCharsToRunningOS(pageName), "");
				}
			}
			else
			{
				Interlocked.Increment(ref errorCount);
				Trace.Error("IchIf.HandleIncomingFileReq: Error: '" + pageName + "' not found or no access rights. Sending error.");
				SendResponse(ref ichReq, "Error: '" + pageName + "' not found or no access rights", RespStatus.NotFound,
				             "text/plain");
			}
		}

		/// <summary>
		/// Lower-cases the name and returns the type of the first entry whose key ends it, or an
		/// empty string; for example, Photo.JPG gives image/jpeg.
		/// </summary>
		public string GetContentTypeOnly(string file)
		{
			string testFile = file.ToLower();
			foreach (KeyValuePair<string, FileExtInfo> kvp in dFileExtContentTypes)
			{
				if (testFile.EndsWith(kvp.Key))
				{
					return kvp.Value.ContentType;
				}
			}
			return "";
		}

		/// <summary>
		/// Same suffix lookup as GetContentTypeOnly, but returns the whole entry and falls back to
		/// _defaultFileExtInfo.
		/// </summary>
		public FileExtInfo GetContentType(string file)
		{
			string testFile = file.ToLower();
			foreach (KeyValuePair<string, FileExtInfo> kvp in dFileExtContentTypes)
			{
				if (testFile.EndsWith(kvp.Key))
				{
					return kvp.Value;
				}
			}
			return _defaultFileExtInfo;
		}

		/// <summary>
		/// Matches when a stored content type starts with the lower-cased argument. So
		/// application/json finds the .json entry, while text/html; charset=utf-8 matches nothing
		/// and returns the default. An empty argument matches the first entry enumerated.
		/// </summary>
		public FileExtInfo GetContentTypeByType(string contentType)
		{
			string c = contentType.ToLower();
			foreach (KeyValuePair<string, FileExtInfo> kvp in dFileExtContentTypes)
			{
				if (kvp.Value.ContentType.IndexOf(c) == 0)
				{
					return kvp.Value;
				}
			}
			return _defaultFileExtInfo;
		}

		/// <summary>
		/// Field lookup handed to IchRequest. protocolmethod returns the HTTP method. Any other
		/// field is looked up first as a netco-ich- header, then as a query-string parameter, then
		/// falls back to the default; for example, src comes from a non-empty netco-ich-src header,
		/// else from ?src=. The object must be an HttpListenerContext.
		/// </summary>
		public string GetProtocolFieldValue(object o, string fieldname, string defaultValue)
		{
			HttpListenerContext context = (HttpListenerContext) o;
			HttpListenerRequest req = context.Request;
			if (fieldname == "protocolmethod")
			{
				return req.HttpMethod;
			}
			string hdrval = GetHttpReqHeaderField(req, CustomHeaderPrefix + fieldname, "");
			if (!string.IsNullOrEmpty(hdrval))
			{
				return hdrval;
			}
			if (req.QueryString[fieldname] != null)
			{
				return req.QueryString[fieldname];
			}
			return defaultValue;
		}

		public bool IsNotRegistered()
		{
			return lnr;
		}

		/// <summary>
		/// The evaluation period is 14 days, counted from the oldest of three file times: the
		/// executable and, when the uninstaller .exe exists in the parent of its folder, that .exe
		/// and its .dat. Example: an executable written 3 days ago and a .dat written 5 days ago
		/// give 14 - 5 = 9 days left.
		/// </summary>
		private double GetEvalModeDaysLeft()
		{
			int evalDays = 14;
			string exePath = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).AbsolutePath;
			// CodeBase yields a file URI whose path keeps spaces encoded as %20, so they are
			// decoded before the path is used on disk.
			exePath = exePath.Replace("%20", " ");
			DateTime dtExe = File.GetLastWriteTime(exePath);
			DateTime dtUninsExe = dtExe;
			DateTime dtUninsDat = dtExe;
			string installDir = Directory.GetParent(Path.GetDirectoryName(exePath)).FullName;
			installDir = installDir.Replace("%20", " ");
			string uninsBase = "000.";
			if (File.Exists(installDir + "/unins" + uninsBase + "exe"))
			{
				dtUninsExe = File.GetLastWriteTime(installDir + "/unins" + uninsBase + "exe");
				dtUninsDat = File.GetLastWriteTime(installDir + "/unins" + uninsBase + "dat");
			}
			DateTime now = DateTime.Now;
			double daysUsed = now.Subtract(dtExe).TotalDays;
			if (now.Subtract(dtUninsExe).TotalDays > daysUsed)
			{
				daysUsed = now.Subtract(dtUninsExe).TotalDays;
			}
			if (now.Subtract(dtUninsDat).TotalDays > daysUsed)
			{
				daysUsed = now.Subtract(dtUninsDat).TotalDays;
			}
			return evalDays - daysUsed;
		}

		/// <summary>
		/// Searches for the license file, falls back to the evaluation period, applies the
		/// forced-fail setting and fills the license fields. Returns true for a verified license or
		/// a running evaluation. Result codes: 0 verified, 1 not verified, 50 evaluation, 99 forced
		/// failure; other nonzero codes come from VerifyLicense.
		/// </summary>
		protected bool CheckIfCowsFly()
		{
			bool isOk = false;
			string li_ = "cense";
			string sdir = "Norvinia";
			string prod_ = "netco";
			string licdir_ = "Li" + li_ + "s";
			string licfile_ = prod_ + ".li" + li_;
			string sep_ = OSExpert.GetPathSeparator();

			// Locations are tried in order, and the search stops at the first one that returns 0:
			// the parent folder, the working folder, the grandparent folder, then three folders
			// under the common application data path.
			int lres = 1;  // 1 is "not verified"
			isOk = false;

			LicenseManagerCore lm = new LicenseManagerCore();
			if (lres != 0)
				lres = TryLocation(lm, ".." + sep_, licfile_, prod_);
			if (lres != 0)
				lres = TryLocation(lm, "", licfile_, prod_);
			if (lres != 0)
				lres = TryLocation(lm, ".." + OSExpert.GetPathSeparator() + ".." + sep_, licfile_, prod_);

			// The application data locations and the evaluation fallback sit inside try, so any
			// exception there resets the result to not verified (1).
			try
			{

				string sjson = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				if (lres != 0)
				{
					lres = TryLocation(lm, sjson + sep_ + sdir + sep_ + licdir_ + sep_, licfile_, prod_);
				}

				if (lres != 0)
				{
					lres = TryLocation(lm, sjson + sep_ + sdir + sep_ + prod_.ToUpper() + sep_, licfile_, prod_);
				}
				if (lres != 0)
				{
					lres = TryLocation(lm, sjson + sep_ + sdir + sep_ + prod_.ToUpper() + licdir_ + sep_, licfile_, prod_);
				}

				// When no license is found but evaluation days remain, both end dates move that
				// many days ahead and the result becomes 50. An expired evaluation keeps the
				// failure code.
				if (lres != 0)
				{
					double daysLeft = GetEvalModeDaysLeft();
					if (daysLeft > 0)
					{
						lMEnd = DateTime.Now.AddDays(daysLeft);
						lUEnd = DateTime.Now.AddDays(daysLeft);
						LProd = "Evaluation only";
						lres = 50;  // = evaluation
					}
				}
			}
			catch (Exception)
			{
				lres = 1;
			}
			if (lres == 0)
			{
				lnr = false;
			}
			_dtLastCows = DateTime.Now;

			if ((lres == 0) || (lres == 50))
				LProb = false;

			// The setting whose key is built from the same fragments (licensefail) overrides
			// everything: end dates become yesterday, the problem flag is set and the result
			// becomes 99, so the check returns false. Product and features are still copied from
			// the license manager when the earlier result was 0 or above 3.
			if (settings.GetBooleanSetting("li"+li_+"fail", false))
			{
				LProb = true;
				lMEnd = DateTime.Now.AddDays(-1.0);
				lUEnd = DateTime.Now.AddDays(-1.0);
				if ((lres == 0) || (lres > 3))
				{
					LProd = lm.LProd;
					LFeas = lm.LFeas;
				}
				lres = 99;  // = license-fail -> UNLICENSED..
			}

			isOk = (lres == 0);

			// Codes 4 through 19 also copy the license manager's dates and names, so the status
			// reply shows those details even though the check returns false.
			if (isOk || ((lres > 3) && (lres < 20)))
			{
				lMEnd = lm.dtMaintEnd;
				lUEnd = lm.dtUseEnd;
				LProd = lm.LProd;
				LFeas = lm.LFeas;
				LCust = lm.LCust;
			}

			if (lres == 50)  // It is still evaluation..
				isOk = true;

			return isOk;

		}

		/// <summary>
		/// Points the license manager's base and key folders at basep, verifies licfile there and
		/// returns its result code unchanged.
		/// </summary>
		int TryLocation(LicenseManagerCore lm, string basep, string licfile, string prod)
		{
			int lres;
			lm.BaseDir = basep;
			lm.PrivateKeyDir = basep;
			lres = lm.VerifyLicense(licfile, prod);
			return lres;
		}

		/// <summary>
		/// Makes maintenance look ended a minute ago while use stays valid for 30 more minutes.
		/// Does nothing once the license flag is already false.
		/// </summary>
		public void StartLicMaintFailure()
		{
			if (_cowsFly)
			{
				DateTime now = DateTime.Now;
				lMEnd = now.AddMinutes(-1.0);
				lUEnd = now.AddMinutes(30.0);
			}
		}

		/// <summary>
		/// Ends both periods, marks the problem and clears the license flag. From then on
		/// ProcessIncomingHTTPReq blocks traffic to destinations outside its controller list.
		/// </summary>
		public void StartLicUseFailure()
		{
			if (_cowsFly)
			{
				DateTime now = System.DateTime.Now;
				lUEnd = now.AddMinutes(-1.0);
				lMEnd = now.AddMinutes(-1.0);
				LProb = true;
				_cowsFly = false;
			}
		}    

		public bool DoCowsFly()
		{
			return CheckSpotify();
		}

		public bool StartInterface()
		{
			return StartInterface(6, 8);
		}

		public bool StartInterface(bool asSystemService)
		{
			return StartInterface(asSystemService, 6, 8);
		}

		public bool StartInterface(int workerThreads, int completionThreads)
		{
			return StartInterface(false, workerThreads, completionThreads);
		}

		/// <summary>
		/// Opens the HttpListener and starts the accept loop. The prefix is listener_host_prefix
		/// plus :port, with no port for 80, and a trailing slash; for example, port 8100 with the
		/// default setting registers the default host with :8100. Returns false when Start throws,
		/// for example because the port is reserved or the process lacks the rights.
		/// </summary>
		public bool StartInterface(bool asSystemService, int workerThreads, int completionThreads)
		{
			bool isOk = true;
			DtStarted = DateTime.Now;
			RunAsSystemService = asSystemService;

			listener = new HttpListener();
			string pf = ":" + port.ToString();

			if (port == 80)
			{
				pf = "";
			}
			_HttpListernetPrefix = settings.GetSetting("listener_host_prefix", "http://localhost") + pf;
			listener.Prefixes.Add(_HttpListernetPrefix + "/");
			// _HttpHost keeps only host and port: the scheme is removed and everything from the
			// first slash on is cut.
			_HttpHost = _HttpListernetPrefix.Replace("http://", "").Replace("https://", "");
			int pos = _HttpHost.IndexOf("/");
			if (pos > 0)
			{
				_HttpHost = _HttpHost.Substring(0, pos);
			}

			listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
			if (!_cowsFly)
			{
				Trace.Error("IchIf.StrtIf: Missing, invalid or expired license. Please obtain valid license");
			}

			try
			{
				listener.Start();
			}
			catch (Exception e)
			{
				Trace.Error("IchIf.StrtIf: HttpLstnr.Start at port " + port + " failed. Either you're not running this \"Run as Administrator\" or the port is reserved.");
				Trace.Error(e.ToString());
				isOk = false;
			}

			if (isOk)
			{
				Trace.Info("IchIf.StrtIf: Start listening as process '" + _processName + "' ...");
				IchRequest.FillContentMatchDict();
				// The thread-pool limits apply to the whole process. ListenIncoming holds one
				// worker thread for as long as it loops, and each received request takes another
				// for FindAndHandleNextRequest.
				ThreadPool.SetMaxThreads(workerThreads, completionThreads);
				ThreadPool.QueueUserWorkItem(ListenIncoming);
			}
			return isOk;
		}

	    /// <summary>
	    /// Both overloads pass through to the static registry in IchRequest; the topics argument is
	    /// not passed on.
	    /// </summary>
	    public void RegisterClient(string processName, string urlAddressWithPort)
		{
			Trace.Debug("IchIf.RegCli  **DEPRECATED** FUNCTION. Fix this!");
			IchRequest.RegisterClient(processName, urlAddressWithPort);
		}

	    public void RegisterClient(string processName, string urlAddressWithPort, string topics)
	    {
	        RegisterClient(processName, urlAddressWithPort);
	    }

	    public void UnRegisterClient(string processName)
		{
			IchRequest.UnRegisterClient(processName);
		}

		public Dictionary<string, DynamicRegistrant> GetRegistrants()
		{
			return IchRequest.GetRegistrants();
		}

		public string GetSingleParameter(ref IchRequest ichReq, string parameterName, string defaultValue)
		{
			return ichReq.GetSingleParameter(parameterName, defaultValue);
		}

		private void SafeUpdateDiag()
		{
			bool diagMutexAqOk = _diagMutex.WaitOne(10000);
			if (!diagMutexAqOk)
				Trace.Fatal("IchIf.SafeUpdDiag: *** FATAL ERROR: Mutex wait failed ***");
			_diagMutex.ReleaseMutex();
		}

		/// <summary>
		/// Adds add to sum under _safeAddToSumMutex and returns sum / count by integer division.
		/// Example: sum 4500 plus 500 with count 10 gives 500. Returns 0 when count is 0, and also
		/// when the 10-second wait fails, in which case sum is left unchanged.
		/// </summary>
		public int SafeAddToSum(ref int sum, int add, int count) 
		{
			bool sumMutexAqOk = _safeAddToSumMutex.WaitOne(10000);
			int avg = 0;
			if (sumMutexAqOk)
			{
				sum = sum + add;
				if (count > 0)
					avg = sum / count;
				_safeAddToSumMutex.ReleaseMutex();
			}
			else
			{
				Trace.Fatal("IchIf.SafeAddToSum *** FATAL ERROR: Mutex wait failed ***");
			}
			return avg;
		}

		/// <summary>
		/// Increments the request counter that DiagReqCount reports and returns it as this
		/// request's id.
		/// </summary>
		private int GetNextRequestId()
		{
			Interlocked.Increment(ref reqCount);
			return reqCount;
		}

		/// <summary>
		/// Accept loop running on a pool thread. Each pass takes a request id, blocks in
		/// GetContext, preprocesses the request on this same thread, files it in its source queue
		/// and schedules a worker. Bodies are read here, so the next GetContext waits until that
		/// read finishes.
		/// </summary>
		private void ListenIncoming(object o)
		{
			int reqId = 0;
			_keepListenerRunning = true;
			while (_keepListenerRunning)
			{
				reqId = GetNextRequestId();
				Trace.Debug("  ------------- listening #" + reqId + "...          " + GetCoreStats());
				ReqHandlerCtx newReqCtx = null;
				try
				{
					newReqCtx = new ReqHandlerCtx(listener.GetContext(), reqId);
					PreprocessIncomingHTTPReq(newReqCtx);
				}
				catch (Exception e)
				{
					// A failed accept or preprocessing step aborts that response if a context
					// exists. The loop ends only when the listener has stopped listening;
					// otherwise it moves on to the next request.
					Interlocked.Increment(ref errorCount);
					Trace.Error("# " + reqId + " IchIf.LstnIncoming( ). Exception: " + e.Message);
					if (newReqCtx != null && newReqCtx.context != null)
						newReqCtx.context.Response.Abort();
					if (!listener.IsListening)
						break;
					continue;
				}
				// An empty source is filed under generic, so every request lands in some queue.
				string srcAddr = newReqCtx.ichReq.src;
				if (srcAddr.Length == 0)
					srcAddr = "generic";
				// Posting and scheduling happen under one lock, so each posted context gets
				// exactly one worker item. The worker receives this context but dequeues from the
				// queues instead, so it may handle a different request than the one just posted.
				bool jobQueueMutexAqOk = _jobQueueMutex.WaitOne(10000);
				if (jobQueueMutexAqOk)
				{
					if (srcAddr.Length > 0)
					{
						if (!dIncomingReqs.ContainsKey(srcAddr))
						{
							dIncomingReqs.Add(srcAddr, new ThreadSafeMsgQueue<ReqHandlerCtx>());
						}
						dIncomingReqs[srcAddr].Post(newReqCtx);
					}
					Trace.Msg("# " + reqId + " IchIf.LstnIncoming()  recvd to handling...");
					ThreadPool.QueueUserWorkItem(FindAndHandleNextRequest, newReqCtx);
					_jobQueueMutex.ReleaseMutex();
				}
				else
				{
					Trace.Error("# " + reqId + " IchIf.LstnIncoming( ). Mutex failure");
				}
			}
		}

		/// <summary>
		/// Traces one line per header when the matching trace flag is on, for requests or
		/// responses. When a context with a request exists, each line carries a prefix such as # 12
		/// a &gt; b a# 1000. It also shows an arrow (-&gt; or &lt;-), the key padded to 17
		/// characters and its values joined by commas.
		/// </summary>
		public void DisplayWebHeaderCollection(ReqHandlerCtx reqCtx, NameValueCollection headers, bool isRequest)
		{
			string prefix = "";
			if (reqCtx != null)
			{
				prefix = "# " + reqCtx.reqCount.ToString() + " ";
				if (reqCtx.ichReq != null)
				{
					prefix = prefix + reqCtx.ichReq.src + " > " + reqCtx.ichReq.dst + " a# " + reqCtx.ichReq.appTrnId + " ";
				}
			}

			{
				string delim = null;
				if (headers == null)
					return;
				if (headers.AllKeys == null)
					return;
				if (isRequest)
				{
					if (!_http_req_header_to_trace)
						return;
					delim = "-> ";
				}
				else
				{
					if (!_http_res_header_to_trace)
						return;
					delim = "<- ";
				}
				foreach (string key in headers.AllKeys)
				{
					string[] values = headers.GetValues(key);
					bool first = true;
					string hdrstr = "";

					if (values.Length > 0)
					{
						foreach (string val in values)
						{
							if (!first)
							{
								hdrstr += ",";
							}
							hdrstr += val;
							first = false;
						}
						Trace.Msg(prefix + "   " + delim + string.Format("{0,-17}", key) + ": " + hdrstr);
					}
				}
			}
		}

		/// <summary>
		/// Worker scheduled once per posted request. Under _jobQueueMutex it takes the first queue
		/// holding items in dictionary enumeration order, not the one holding the oldest request.
		/// Dequeuing and processing run after the lock is released; if GetNextItem yields nothing,
		/// this worker processes no request.
		/// </summary>
		private void FindAndHandleNextRequest(object o)
		{
			ReqHandlerCtx reqCtx = null;

			bool jobQueueMutexAqOk = _jobQueueMutex.WaitOne(10000);
			ThreadSafeMsgQueue<ReqHandlerCtx> oldestQueue = null;

			if (jobQueueMutexAqOk)
			{
				foreach (KeyValuePair<string, ThreadSafeMsgQueue<ReqHandlerCtx>> kvp in dIncomingReqs)
				{
					if (dIncomingReqs[kvp.Key].GetQueueSize() > 0)
					{
						if (oldestQueue == null)
						{
							oldestQueue = dIncomingReqs[kvp.Key];
						}
					}
				}
				_jobQueueMutex.ReleaseMutex();
	            if (oldestQueue == null)
	            {
	                Trace.Warn("IchIf.FindAndHdleNextReq: No job found.");
	            }
	        }
			else
			{
				Trace.Fatal("IchIf.FindAndHdleNextReq mutex get failed (10s tmo)");
			}
			if (oldestQueue != null)
			{
				if (oldestQueue.GetNextItem(ref reqCtx))
				{
					ProcessIncomingHTTPReq(reqCtx);
				}
			}
		}

		protected void DumpHttpPartToFile(string method, string trnitem, string rawurl, NameValueCollection headers, VariantBody vbody)
		{
			string data = "";
			if (!string.IsNullOrEmpty(rawurl))
			{
				// The HTTP-style request line is written only when a raw URL is given.
				data = data + method.ToUpper() + " " + rawurl + " HTTP/1.1\r\n";
			}
			foreach (string key in headers.AllKeys)
			{
				string[] values = headers.GetValues(key);
				bool first = true;
				string hdrstr = "";

				if (values.Length > 0)
				{
					foreach (string val in values)
					{
						if (!first)
						{
							hdrstr += ",";
						}
						hdrstr += val;
						first = false;
					}
					data = data + key + " : " + hdrstr + "\r\n";
				}
			}
			data += "\r\n";
			if (vbody.GetLength() > 0)
			{
				if (!vbody.IsBinary) 
				{
					data = "BIN body, length="+vbody.GetLength();
				}
				else
				{
					data = vbody.GetText();
				}
			}
			// Dump files go to the working directory as http_<item>_<n>.txt, with n cycling from 1
			// to 30, so the 31st dump of an item overwrites http_req_1.txt.
			if (++_dumpReqFileCounter > 30)
				_dumpReqFileCounter = 1;
			System.IO.File.WriteAllText("http_"+trnitem.ToLower()+"_"+_dumpReqFileCounter+".txt", data);
		}


		/// <summary>
		/// Reads and add stream to the VariantBody (by one or more reads). Also shows some diag output as it goes. 
		/// </summary>
		/// <param name="req">HTTP Request from incoming context.. </param>
		/// <param name="vbody">VariantBody to read to -- NOTE: preallocated size..</param>
		/// <returns> Bool - if whole length was read from stream. If false, then read has on some way failed / timeouted.</returns>
		private bool ReadWholeStreamIntoVBody(string logStart, ref VariantBody vbody, HttpListenerRequest req)
		{
            // The buffer is sized from ContentLength64 and filled by repeated reads until it is
            // full, a read returns nothing, or 70 seconds pass. Example: 100000 bytes arriving as
            // 65536 then 34464 take two reads with one 5 ms pause between them. Whatever was read
            // is stored even when short, and the return value tells whether the body was complete.
            var totalLen = (int)req.ContentLength64;
            Trace.Debug(logStart + "Reading BIN data. Len=" + totalLen);
            var bin = new Byte[(int) req.ContentLength64];
			int total = (int)req.ContentLength64;
			int readSum = 0;
			int rres = 0;

			DateTime started = DateTime.Now;
			while (readSum < total)
			{
				rres = req.InputStream.Read(bin, readSum, total - readSum);
				if (rres <= 0)
					break;
				readSum += rres;
				if (readSum != total)
				{
					Trace.Debug(logStart + "CHUNK  One read " + rres + ", read sum " + readSum + " , Expected total: " + total);
					Thread.Sleep(5);
				}
				// If it takes over 70 seconds, break out.
				if (readSum >= total)
					break;
                DateTime now = DateTime.Now;
                var pelapsed = now.Subtract(started);
                if (pelapsed.TotalSeconds >= 70)
                    break;
            }
			vbody.SetBin(bin);

            Trace.Debug(logStart + "Message reading ended at " + readSum + " of " + total + " bytes. Hash " +(vbody.GetHashCode().ToString("X8")));
			return (readSum == total);
		}

		/// <summary>
		/// Runs on the listener thread before queuing. It refreshes the license check if due, logs
		/// headers, reads any body into a VariantBody, optionally dumps it, and builds the
		/// IchRequest that routing uses. Exceptions propagate to ListenIncoming, which aborts the
		/// response.
		/// </summary>
		private ReqHandlerCtx PreprocessIncomingHTTPReq(object o)
		{
			ReqHandlerCtx reqCtx = (ReqHandlerCtx) o;
			HttpListenerContext context = reqCtx.context;
			bool isPost = false;
			VariantBody body = new VariantBody();
			string spfx = "# " + reqCtx.reqCount.ToString() + " IchIf.PreProcIncoHttpReq: ";

			bool isOk = CheckSpotify();
			if (isOk)
			{
				// The re-check updates the license fields and _dtLastCows, which restarts the
				// 57.33-hour interval.
				DateTime now = DateTime.Now;
				var pelapsed = now.Subtract(_dtLastCows);
				if (pelapsed.TotalHours > 57.33)
				{
					// Checking is done every 57.33 hours.
					isOk = this.CheckIfCowsFly();
				}
			}

			if (context.Request.HttpMethod.ToString() == "POST")
			{
				isPost = true;
			}
			if (isPost)
			{
				if (!_prevWasPost)
				{
					Trace.Debug("            #################################### ");
					Trace.Debug("            ####### INCOMING HTTP POST #########");
					Trace.Debug("            ####################################");
				}
			}
			_prevWasPost = isPost;

			Trace.Msg(spfx + "Incoming HTTP " + context.Request.HttpMethod + " from " + context.Request.RemoteEndPoint +
			          " @" + _processName + " REQ header dump:");
			DisplayWebHeaderCollection(reqCtx, context.Request.Headers, true);

			if (context.Request.InputStream != Stream.Null)
			{
				Interlocked.Increment(ref bodyCount);

				// A charset=utf-8 parameter after the media type marks the body as UTF-8 for later
				// text decoding; in application/json; charset=utf-8 it is found at index 18. The
				// test requires an index above 0.
				string contentType = GetHttpReqHeaderField(context.Request, "Content-Type", "");
				Trace.Debug(spfx + "Content-Type " + contentType);
				FileExtInfo fti = GetContentTypeByType(contentType);
                body.IsUTF8 = false;
                if (contentType.ToLower().IndexOf("charset=utf-8") > 0)
				{
					Trace.Debug(spfx + "##### UTF8 Req detected ###### Handling as binary..");
					fti.IsBinary = true;
					body.IsUTF8 = true;
				}

				// With a positive declared length, the body is read as raw bytes. With zero or an
				// unknown length (-1), it is read to the end as UTF-8 text.
				if (((int) context.Request.ContentLength64) > 0)
				{
					ReadWholeStreamIntoVBody(spfx, ref body, context.Request);
				}
				else
				{
					// Here we read just all utf8 text, when no length is available.... 
					Trace.Debug(spfx + "Reading Unknown Length stream (utf8 assumed).");
					StreamReader reqBodyReader = new StreamReader(context.Request.InputStream, System.Text.Encoding.UTF8);
					using (reqBodyReader)
					{
						body.SetText(reqBodyReader.ReadToEnd());
						reqBodyReader.Close();
					}
				}
				Trace.Debug(spfx + "Reading incoming request stops. Length: " +
				            body.GetLength().ToString());
				reqCtx.SetVariantBody(body);
			}
			if (_dumpReqToFile)
			{
				DumpHttpPartToFile(context.Request.HttpMethod.ToString(), "req", context.Request.RawUrl,
				                   context.Request.Headers, body);
			}
			// IchRequest receives the raw URL, the context, GetProtocolFieldValue as its field
			// lookup and the body. MediaSrcAddr records the caller's endpoint including the port.
			reqCtx.ichReq = new IchRequest(_processName, context.Request.RawUrl, context, GetProtocolFieldValue,
			                               reqCtx.reqCount, _contentMatchEnabled, ref body);
			reqCtx.ichReq.MediaSrcAddr = context.Request.RemoteEndPoint.ToString();
			Trace.Debug(spfx + reqCtx.ichReq.ToDebugString());
			return reqCtx;
		}

		/// <summary>
		/// Writes one App trace line per message, inbound when fwdArrow is true and outbound
		/// otherwise. The line shows the in-flight count, transaction ids, source, destination,
		/// length and a body preview with newlines turned into spaces. Example with limit 160: a
		/// 50-character body is shown whole, while a 400-character body shows 158 characters
		/// followed by two dots.
		/// </summary>
		protected void LogAppMainMsg(bool fwdArrow, ref IchRequest ichReq, int len, VariantBody body)
		{
			int tsz = 0;
			if (!Trace.IsEnabled(Trace.Type.App))
				return;
			if (body != null)
			{
				tsz = body.GetLength();
			}
			string line;
			string bodiestr;
			string dtype = ichReq.dst;
			if (string.IsNullOrEmpty(dtype))
				dtype = "(" + _processName + ")";
			if (fwdArrow)
				ConCurrentReqs++;
			else
				ConCurrentReqs--;

			line = "# " + ichReq.ichTrnId + "    " + string.Format("{0,2}", ConCurrentReqs.ToString()) + " " + string.Format("{0,6}", ichReq.ichTrnId.ToString()) + "-" + string.Format("{0,-5}", ichReq.appTrnId.ToString()) + "  " + string.Format("{0,-7}", ichReq.src);
			if (fwdArrow)
				line += " > ";
			else
				line += " < ";
			// A zero len falls back to the body length.
			if (len == 0)
				if (tsz
				    > 0)
					len = tsz;
			line = line + string.Format("{0,-7}", dtype) + " " + string.Format("{0,5}", len.ToString()) + "  ";
			int maxMsgLen = 0;
			if ((tsz == 0) || (_atypeTraceMaxLen < 2))
			{
				tsz = ichReq.RawUrl.Length;
				if (tsz > _atypeTraceMaxLen)
				{
					tsz = _atypeTraceMaxLen;
				}
				bodiestr = ichReq.httpMethod + " " + ichReq.RawUrl.Substring(0, tsz);
			}
			else if (tsz < _atypeTraceMaxLen)
			{
				if (tsz > 0)
				{
					maxMsgLen = tsz;
					if (!body.IsBinary)
						bodiestr = body.GetText();
					else if (body.IsBinary && body.IsUTF8)
						bodiestr = body.GetUTF8Text();
					else
						bodiestr = "BIN len=" + tsz;
				}
				else
					bodiestr = "";
			}
			else
			{
				maxMsgLen = _atypeTraceMaxLen - 2;
				if (!body.IsBinary)
					bodiestr = body.GetText();
				else if (body.IsBinary && body.IsUTF8)
					bodiestr = body.GetUTF8Text();
				else 
					bodiestr = "BIN Len="+tsz;
			}
			if (bodiestr.Length < maxMsgLen)
			{
				maxMsgLen = bodiestr.Length;
			}
			if (maxMsgLen < 0)
			{
				maxMsgLen = 0;
			}

			if (bodiestr.Length > 0)
			{
				Trace.App(line + bodiestr.Substring(0, maxMsgLen).Replace("\r\n", " ").Replace("\n", " ") + "..");
			}
			else
			{
				Trace.App(line);
			}
		}

		/// <summary>
		/// Accepts the verb written either as "verb" : "x" or as "verb": "x", found at index 1 to
		/// 9. Example: {"verb" : "status"} matches at index 1, but the same text after ten leading
		/// characters does not.
		/// </summary>
		private bool CheckPassVerb(string text, string verb)
		{
			string js = "\"verb\" : \"" + verb + "\"";
			int ind = text.IndexOf(js);
			if (ind < 0)
			{
				js = "\"verb\": \"" + verb + "\"";
				ind = text.IndexOf(js);
			}
			return ((ind > 0) && (ind < 10));
		}

		/// <summary>
		/// Verbs still let through while the license flag is false: status, statusquery, soundping
		/// and shutdown.
		/// </summary>
		private bool CheckForPassedVerbs(string text)
		{
			bool r = CheckPassVerb(text, "status");
			if (!r)
				r = CheckPassVerb(text, "statusquery");
			if (!r)
				r = CheckPassVerb(text, "soundping");
			if (!r)
				r = CheckPassVerb(text, "shutdown");
			return r;
		}

		/// <summary>
		/// Worker-side routing. It lets the HTTP handler claim requests not yet marked for this
		/// process, then applies the license gate. Requests for this process go to the registered
		/// handler. Others are forwarded when routing is enabled and get 403 otherwise, and
		/// unresolved destinations get 400. Timing is recorded at the end on every path.
		/// </summary>
		private void ProcessIncomingHTTPReq(object o)
		{
			ReqHandlerCtx reqCtx = (ReqHandlerCtx) o;
			HttpListenerContext context = reqCtx.context;
			IchRequest activePage = reqCtx.ichReq;
			string qObj = "";
			string pageData = "";

			int reqLen = reqCtx.GetLength();

			string spfx = "# " + reqCtx.reqCount.ToString() + " IchIf.ProcInco..: ";
			string o4 = " SYNC ";
			if (!activePage.is_sync)
				o4 = " **ASYNC** ";
			// Ich protocol messages, if incoming are handled here:
			Trace.Msg(spfx +
			          "REQ HTTP " + activePage.httpMethod + "  " + activePage.src + ":" + activePage.appTrnId + " > " +
			          activePage.dst + o4 +
			          " len: " + reqLen.ToString());
			LogAppMainMsg(true, ref activePage, reqLen, reqCtx.GetVariantBody());
			if (_incomingHttpReqHandler != null && !activePage.IsForMe())
			{
                activePage.SetIsForMe(_incomingHttpReqHandler.Invoke(ref activePage, reqCtx.GetVariantBody(), activePage.RawUrl));
            }
			bool destOk = activePage.IsDestinationResolved();

			// While the license flag is false, only these traffic kinds pass: the listed
			// controller names, an empty destination, or a UTF-8 body of 16 to 139 bytes carrying
			// an allowed verb. Everything else is treated like an unresolved destination and gets
			// 400.
			if (!CheckSpotify())
			{
				if (destOk)
				{
					if ("ds_0,cntrl_0,ich_0,ich_1,controller_0,ctr_0,ctrl_0,".IndexOf(activePage.dst + ",") < 0 && activePage.dst.Length != 0)
					{
						// OK, so this was not controller -> BLOCK TRAFFIC!
						destOk = false;
						VariantBody vb = reqCtx.GetVariantBody();
						if (vb != null) 
						{
							if (vb.IsUTF8 && (vb.GetLength() > 15) && (vb.GetLength() < 140))
							{
								destOk = CheckForPassedVerbs(vb.GetText());
							}
						}
					}
				}
			}

			if (destOk)
			{
				pageData = "";
				string fileName = "";
				string urlPageName = "";
				string urlpage = "";
				pageData = activePage.GetRedirectFileName(out fileName);
				urlPageName = activePage.GetUrlPageAndParams(out urlpage);

				if (activePage.IsForMe())
				{
					Trace.Debug(spfx + "Dest: +FOR ME+ " + o4 + " Path=" + urlPageName + " ReDir='"+pageData+"' ** ");
					// A .cgi path or a missing redirect target reaches the handler as an active
					// page with its path and URL parameters. A file request reaches it with the
					// redirect data and file name, and isActivePage false.
					if (urlPageName.EndsWith(".cgi") || pageData.Length == 0)
					{
						Trace.Debug(spfx + "Calling HndlCgiReq Path=" + urlPageName + " params=" + urlpage);
						_incomingNetcoReqHandler(true, ref activePage, reqCtx.GetVariantBody(), urlPageName, urlpage, ref qObj);
					}
					else if (activePage.IsFile())
					{
						_incomingNetcoReqHandler(false, ref activePage, reqCtx.GetVariantBody(), pageData, fileName, ref qObj);
					}
				}
				else
				{
					// Fwd gets body to not have to re-read the stream if HTTP POST -type of traffic.
					Trace.Debug(spfx + "Dest: -other-  " + o4 + " Path=" + urlPageName + " ReDir='" + pageData + "' ** ");
					if (_routingEnabled) {
						ForwardRequest(ref activePage, reqCtx.GetVariantBody(), ref reqCtx);
					}
					else {
						Trace.Warn(spfx + "FWD msg, but ROUTING DISABLED ( key=routing_enabled  value=false)");
						SendResponse(ref activePage, "", RespStatus.Forbidden, "text/plain");
					}
				}
			}
			else
			{
				Interlocked.Increment(ref errorCount);
				Trace.Error(spfx + "Dest not resolved, not handling: " + context.Request.RawUrl + ". Sending error.");
				SendResponse(ref activePage, "", RespStatus.BadRequest, "text/plain");
			}
			// Elapsed time is rounded to the nearest millisecond; for example, 1000.6 ms becomes
			// 1001 and counts as over the 1000 ms limit. OpAvg divides the running total by this
			// request's number, which counts every accept attempt.
			DateTime now = DateTime.Now;
			var elapsed = now.Subtract(reqCtx.dtStart);
			var elapseMs = (int)(elapsed.TotalMilliseconds + 0.5);
			int opavg = SafeAddToSum(ref totalProcessingMs, elapseMs, reqCtx.reqCount);
			string ohm = " ms ";
			if (elapseMs > 1000)
			{
				ohm = " !!! ms ";
				Interlocked.Increment(ref overLimitCounter);
			}

			string ss = spfx + "\\---- #" + reqCtx.reqCount.ToString() + " Oper: " + elapseMs.ToString() + ohm + GetCoreStats() + " OpAvg:" + opavg.ToString() + " ms ";
			Trace.Info(ss);
		}

		private string GetCoreStats()
		{
			return "Errs: " + errorCount + " Bods:" + bodyCount + "  OvrLim: " + overLimitCounter;
		}

		/// <summary>
		/// Sets a header on the outgoing client: it replaces the header when the incoming request
		/// carried it and adds it otherwise. The check reads the incoming request, not the client.
		/// </summary>
		private void SetReqHdrField(string logStart, HttpListenerRequest req, Norvinia.Net.WebAccess client, string headerfield, string newValue)
		{
			string val = req.Headers[headerfield];
			if (val != null)
			{
				Trace.Debug(logStart + "IchIf.SetRqHdrFld: " + headerfield + " from " + val + " to " + newValue);
				client.Headers[headerfield] = newValue;
			}
			else
			{
				Trace.Debug(logStart + "IchIf.SetRqHdrFld: Adding " + headerfield + " = " + newValue);
				client.Headers.Add(headerfield, newValue);
			}
		}

		private void RemoveReqHdrField(Norvinia.Net.WebAccess client, string headerfield)
		{
			if (client.Headers[headerfield] != null)
			{
				Trace.Debug("IchIf.RemoveReqHdrField (remove): " + headerfield);
				client.Headers.Remove(headerfield);
			}
		}
		
		/// <summary>
		/// Copies a header only when the incoming request has a non-empty value; otherwise the
		/// client is left untouched.
		/// </summary>
		private void DirectCopyReqHdrField(string logStart, HttpListenerRequest req, Norvinia.Net.WebAccess client, string headerfield)
		{
			string val = GetHttpReqHeaderField(req, headerfield, "");
			if (!string.IsNullOrEmpty(val))
			{
				Trace.Debug(logStart + "IchIf.DirCpyRqHdFld : " + headerfield + " = " + val);
				CopyReqHdrField(logStart, req, client, headerfield, val);
			}
		}

		/// <summary>
		/// The incoming value wins. Otherwise defaultValue is set, even when it is empty, and only
		/// a null default removes the header from the client. ForwardRequest passes an empty
		/// default for Expect, which sets that header empty rather than removing it.
		/// </summary>
		private void CopyReqHdrField(string logStart, HttpListenerRequest req, Norvinia.Net.WebAccess client, string headerfield, string defaultValue)
		{
			string val = req.Headers[headerfield];
			if (!string.IsNullOrEmpty(val))
			{
				Trace.Debug(logStart + "IchIf.CpyRqHdrFld (copying): " + headerfield + " = " + val);
				client.Headers[headerfield] = val;
			}
			else
			{
				if (defaultValue != null)
				{
					Trace.Debug(logStart + "IchIf.CpyRqHdrFld (set):  " + headerfield + " = " + defaultValue);
					client.Headers[headerfield] = defaultValue;
				}
				else
				{
					if (client.Headers[headerfield] != null)
					{
						Trace.Debug(logStart + "IchIf.CpyRqHdrFld (remove): " + headerfield);
						client.Headers.Remove(headerfield);
					}
				}
			}
		}

		/// <summary>
		/// Returns the header value, or the default when the header is absent. A header that is
		/// present but empty returns empty, not the default.
		/// </summary>
		private string GetHttpReqHeaderField(HttpListenerRequest req, string fieldname, string defaultValue)
		{
			if (req.Headers[fieldname] != null)
			{
				return req.Headers[fieldname].ToString();
			}
			return defaultValue;
		}

		/// <summary>
		/// Object-typed form of GetHttpReqHeaderField; the argument must be an HttpListenerRequest.
		/// </summary>
		private string GetHttpReqHeaderFieldObj(object o, string fieldname, string defaultValue)
		{
			HttpListenerRequest req = (HttpListenerRequest) o;
			if (req.Headers[fieldname] != null)
			{
				return req.Headers[fieldname].ToString();
			}
			return defaultValue;
		}

		/// <summary>
		/// Returns only the IP part of the caller's endpoint, without the port. RefObj must hold
		/// the HttpListenerContext.
		/// </summary>
		public string GetRemoteEndAddress(ref IchRequest ichReq)
		{
			HttpListenerContext context = (HttpListenerContext) ichReq.RefObj;
			HttpListenerRequest req = context.Request;
			return req.RemoteEndPoint.Address.ToString();
		}

		/// <summary>
		/// Relays an incoming request to ichReq.newdestip with a fresh WebAccess client and sends
		/// the result back on the original context. It picks content handling and carries over
		/// protocol, user, session, cookie and some standard headers. It then uploads for POST,
		/// downloads for binary GET and reads text for other GETs. Each failure path sends its own
		/// error reply and clears sendingText, so the final step sends nothing more.
		/// </summary>
		public void ForwardRequest(ref IchRequest ichReq, VariantBody vbody, ref ReqHandlerCtx reqCtx)
		{
			HttpListenerContext context = (HttpListenerContext) ichReq.RefObj;
			HttpListenerRequest req = context.Request;
			FileExtInfo cti = null;
			bool urlForm = false;
			byte[] buffer = null;
			bool sendingBinary = false;
			bool isPost = ichReq.httpMethod.ToUpper() == "POST";
			string spfx = "# " + ichReq.ichTrnId.ToString() + " IchIf.FwdReq: ";
			Trace.Debug(spfx +
			            "Handling HTTP-" + ichReq.httpMethod + " from " + ichReq.src + "/" + req.RemoteEndPoint);
			if (!_cowsFly)
			{
				Trace.Debug(spfx + "Apple and Orange problem");
			}
			Norvinia.Net.WebAccess client = new Norvinia.Net.WebAccess();
			string request;
			using (client)
			{
				request = string.Empty;

				client.Headers.Remove("user-agent");
				client.Timeout = _requestTimeout;
				client.Headers.Add("user-agent",
				                   "Mozilla/5.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 2.0.50727;)");

				// Activate WebProxy
				if (!string.IsNullOrEmpty(_specificProxyUri))
				{
					System.Net.WebProxy wp = new System.Net.WebProxy(_specificProxyUri);
					wp.UseDefaultCredentials = false;
					wp.BypassProxyOnLocal = false;
					client.Proxy = wp;
				}
				else
				{
					client.Proxy = null;
				}
				Trace.Debug(spfx + "With/as " + ichReq.newHttpMethod + " to " + ichReq.dst + " (" + ichReq.newdestip +
				            ") **");

				string pageData = "";
				bool sendingText = true;
				string filename = "";
				string tempNewValue;
				string urlpage;
				// Content info comes first from the redirect target's extension. A POST uses the
				// request Content-Type instead, and a GET whose target extension is unknown uses
				// the download file name's extension.
				pageData = ichReq.GetRedirectFileNameEx(ichReq.newdestip, out urlpage);
				cti = GetContentType(pageData);
				string contentType = GetHttpReqHeaderField(req, "Content-Type", "");
				if (contentType.Contains("form-urlencoded"))
					urlForm = true;
				if (isPost)
				{
					filename = ichReq.GetIchDownloadFile();
					cti = GetContentTypeByType(contentType);
				}
				else if (cti.IsDefault && ichReq.httpMethod.ToUpper() == "GET")
				{
					filename = ichReq.GetIchDownloadFile();
					cti = GetContentType(filename);
				}
				Trace.Debug(spfx + "DFile='" + filename + "' Redir=" + pageData + " ContType=" +
				            cti.ContentType + " IsFrmPst=" + urlForm + " UrlPars=" + urlpage);

				AddCustomNetcoHeaders(true, ref ichReq, null, client.Headers);

				tempNewValue = GetHttpReqHeaderField(req, "Referer", "");
				string tempNewValue2 = GetHttpReqHeaderField(req, "Host", "");
				string tempNewValue3 = GetHttpReqHeaderField(req, "Cookie", "");
				string priordest = "";
				// User and session identities come from the incoming protocol headers and fall
				// back to the values held by ichReq. Each non-empty one is written to the client.
				string userid = GetHttpReqHeaderField(req, _header_userid, "");
				if (userid.Length == 0)
					userid = ichReq.userid;
				string se_uid = GetHttpReqHeaderField(req, _header_se_uid, "");
				if (se_uid.Length == 0)
					se_uid = ichReq.se_uid;
				string se_sid = GetHttpReqHeaderField(req, _header_se_sid, "");
				if (se_sid.Length == 0)
					se_sid = ichReq.se_sid;
				if (userid.Length > 0)
					CopyReqHdrField(spfx, req, client, _header_userid, userid);
				if (se_uid.Length > 0)
					CopyReqHdrField(spfx, req, client, _header_se_uid, se_uid);
				if (se_sid.Length > 0)
					CopyReqHdrField(spfx, req, client, _header_se_sid, se_sid);
				string is_ascyn_sync = GetHttpReqHeaderField(req, _header_is_sync, "");
				if (is_ascyn_sync.Length > 0)
					CopyReqHdrField(spfx, req, client, _header_is_sync, is_ascyn_sync);
				if (tempNewValue3.Length > 0)
				{
					SetReqHdrField(spfx, req, client, "Cookie", tempNewValue3);
				}

				DirectCopyReqHdrField(spfx, req, client, "Date");
				DirectCopyReqHdrField(spfx, req, client, "Last-Modified");
				DirectCopyReqHdrField(spfx, req, client, "Pragma");

				if (_http_header_x_forwarded)
				{
					SetReqHdrField(spfx, req, client, "X-Forwarded-For", req.RemoteEndPoint.ToString());
				}
				// When Referer or Host is present, the virtual-page match is computed. A Referer
				// containing the listener prefix plus this raw URL has that part replaced by the
				// matched destination before it is sent on.
				if ((tempNewValue2.Length > 0) || (tempNewValue.Length > 0))
				{
					urlpage = "";
					priordest = ichReq.GetVirtualPageDataMatch(req.RawUrl, out urlpage);
					if (tempNewValue.Length > 0)
					{
						Trace.Msg(spfx + "XRef [" + _HttpListernetPrefix + "]" + req.RawUrl + "  ->  " + urlpage + " : " + priordest);
						tempNewValue = tempNewValue.Replace(_HttpListernetPrefix + req.RawUrl, priordest);
						SetReqHdrField(spfx, req, client, HttpRequestHeader.Referer.ToString(), tempNewValue);
					}
				}

				if (ichReq.newHttpMethod.ToUpper() == "POST")
				{
					bool streamIsBin = false;
					spfx += "POST ";
					// Any JSON body is sent as binary. Binary bodies go out as JSON UTF-8 when the
					// type mentions json, else as octet-stream, and lose Expect. Text bodies keep
					// the form type or become application/json, with Expect set empty.
					if (contentType.IndexOf(cApplicationJson) >= 0)
					{
						cti.IsBinary = true;
						streamIsBin = true;
					}

					try
					{
						int blen = 0;
						if (vbody != null)
							blen = vbody.GetLength();
						if (cti.IsBinary)
						{
							Trace.Msg(spfx + "Pass BIN content  Length=" + blen);
							streamIsBin = true;
							if (contentType.IndexOf("json") > 0)
							{
								CopyReqHdrField(spfx, req, client, "Content-Type",
								                IchInterface.cAppJsonUtf8);
							}
							else
							{
								CopyReqHdrField(spfx, req, client, "Content-Type",
								                "application/octet-stream");
							}
							RemoveReqHdrField(client, HttpRequestHeader.Expect.ToString());
						}
						else
						{
							if (urlForm)
							{
								Trace.Msg(spfx + "Pass HTML FORM urlencoded - not changing content-type");
								CopyReqHdrField(spfx, req, client, "Content-Type",
								                "application/x-www-form-urlencoded");
							}
							else
							{
								CopyReqHdrField(spfx, req, client, "Content-Type",
								                cApplicationJson);
							}
							CopyReqHdrField(spfx, req, client, HttpRequestHeader.Expect.ToString(), "");
						}
						if (_http_req_fwdhder_to_trace)
						{
							Trace.Debug(spfx + "!!! ForwardRequest headers below:");
							DisplayWebHeaderCollection(reqCtx, client.Headers, true);
						}

						if (!streamIsBin)
						{
							Trace.Debug(spfx + "Start Upload TEXT to " + ichReq.newdestip);
							request = client.UploadString(ichReq.newdestip, vbody.GetText());
						}
						else
						{
							Trace.Debug(spfx + "Start Upload/fwd BIN to " + ichReq.newdestip+ " Length: "+blen);
							// A POST without an entity body uploads an empty array. The binary
							// reply stays in buffer and is also decoded as UTF-8 into request, but
							// sendingBinary routes the final reply through SendBinResponse with
							// the JSON UTF-8 type.
							byte[] bin = new byte[0];
							if (!req.HasEntityBody)
							{
                                Trace.Debug(spfx + "BIN - no entitybody");
                            }
							else if (vbody != null)
							{
                                Trace.Debug(spfx + "BIN - has vbody Length="+ vbody.GetLength());
                                bin = vbody.GetBin();
							}
							buffer = client.UploadData(ichReq.newdestip, bin);
							request = System.Text.Encoding.UTF8.GetString(buffer);
							sendingBinary = true;
							sendingText = false;
						}
						Trace.Debug(spfx + "RES code " +
						            (int) client.StatusCode + " = " + client.StatusCode);
						Trace.Info(spfx + "Returning HTTP POST RES header dump:");
						DisplayWebHeaderCollection(reqCtx, client.ResponseHeaders, false);
					}
					catch (Exception e)
					{
						Interlocked.Increment(ref errorCount);
						Trace.Error(spfx + "###########  HTTP POST TIMEOUT #########   " + ichReq.src + " -> " + ichReq.dst + "  appTrnId: " + ichReq.appTrnId);
						Trace.Error(spfx + "EXC-0 when Fwd " + ichReq.src + "/#" + ichReq.appTrnId + " -> "+ ichReq.dst +" as POST "+e.Message);
						Trace.Error(spfx + "EXC-1 destUrl: " + ichReq.newdestip);
						if (vbody != null)
						{
							Trace.Error(spfx + "EXC-2 appMsg len " + vbody.GetLength());
						}
						sendingText = false;
						SendResponse(ref ichReq, "", RespStatus.InternalServerError, cApplicationJson);
					}
				}
				else
				{
					// A binary GET downloads the whole target and replies with the download file
					// name as an attachment. On failure it replies 400 with an empty body, sending
					// length 0 from a one-byte buffer.
					if (cti.IsBinary)
					{
						Trace.Debug(spfx + "HTTP-GET Downld some bin file");
						Trace.Msg(spfx + "HTTP-GET Downld: " + ichReq.newdestip);
						bool sentOk = true;

						try
						{
							buffer = client.DownloadData(ichReq.newdestip);

							Trace.Debug(spfx + "HTTP-GET RES hdrs fr client.DownldData " + ichReq.newdestip);
							DisplayWebHeaderCollection(reqCtx, client.ResponseHeaders, false);

							Trace.Debug(spfx + "HTTP-GET RES code " +
							            (int) client.StatusCode + " = " + client.StatusCode);
							Trace.Msg(spfx + "RES Sending BIN file +OK+. Length: " + buffer.Length);

							SendBinResponse(ref ichReq, buffer, buffer.Length, RespStatus.OK, cti.ContentType, filename);
						}
						catch (Exception e)
						{
							Trace.Error(spfx + "HTTP-GET Download -ERROR-. Perhaps dest route is wrong?");
							Trace.Debug(spfx + e.ToString());
							sentOk = false;
						}
						if (!sentOk)
						{
							Interlocked.Increment(ref errorCount);
							Trace.Error(spfx + "RES Sending -ERROR- to bin file request");
							buffer = new byte[1];
							SendBinResponse(ref ichReq, buffer, 0, RespStatus.BadRequest, cti.ContentType, filename);
						}
						sendingText = false;

					}
					else
					{
						Trace.Debug(spfx + "Fwd GET to " + ichReq.newdestip);
						try
						{
							System.IO.Stream stream = client.OpenRead(ichReq.newdestip);
							Trace.Debug(spfx + "OpenRead performed. Starting to read");
							StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8);
							using (reader)
							{
								request = reader.ReadToEnd();
								reader.Close();
							}
							stream.Close();
							Trace.Debug(spfx + "HTTP RES code (GET) " +
							            (int) client.StatusCode + " = " + client.StatusCode);
						}
						catch (Exception e)
						{
							Interlocked.Increment(ref errorCount);
							Trace.Error(spfx + "Fwd GET EXCEPTION: " + e.ToString());
							sendingText = false;
							SendResponse(ref ichReq, "", RespStatus.InternalServerError, cApplicationJson);
						}
					}
				}


				// Text replies are traced in full up to 511 characters, otherwise only the first
				// 128, and are sent as 200 without an explicit content type.
				if (sendingText)
				{
					Trace.Msg(spfx + "RES out " + ichReq.src + ":" + ichReq.appTrnId + " < " + ichReq.dst + " Length: " +
					          request.Length + ". Passing std TEXT RES");
					if (request.Length < 512)
					{
						Trace.Msg("    " + request);
					}
					else
					{
						Trace.Msg("    " + request.Substring(0, 128) + "...");
					}
					SendResponse(ref ichReq, request, RespStatus.OK, "");
				}
				else if (buffer != null)
				{
					if (sendingBinary)
					{
						Trace.Msg(spfx + "RES out " + ichReq.src + ":" + ichReq.appTrnId + " < " + ichReq.dst +
						          " Length: " + buffer.Length + ". Passing BIN RES");
						SendBinResponse(ref ichReq, buffer, buffer.Length, RespStatus.OK, cAppJsonUtf8, null);
					}
				}
			}
		}

		/// <summary>
		/// Both wrappers send to the configured address. The asynchronous one only sends
		/// is_sync=false; the call itself still waits for the reply.
		/// </summary>
		public RespStatus ExecTrnASynch(ref IchRequest ichReq, ref string sbody, ref string responseString)
		{
			return ExecTrnSynch(ref ichReq, _ichAddress, false, ref sbody, ref responseString);
		}

		public RespStatus ExecTrnSynch(ref IchRequest ichReq, ref string sbody, ref string responseString)
		{
			return ExecTrnSynch(ref ichReq, _ichAddress, true, ref sbody, ref responseString);
		}

		/// <summary>
		/// Sends to targetAddress using the request's own is_sync value.
		/// </summary>
		public RespStatus ExecTrn(ref IchRequest ichReq, string targetAddress, ref string sbody, ref string responseString)
		{
			return ExecTrnSynch(ref ichReq, targetAddress, ichReq.is_sync, ref sbody, ref responseString);
		}

		/// <summary>
		/// Sends ichReq to /msg.cgi at targetAddress or the configured address, stamping the next
		/// transaction id. Example: src a, dst b, id 1000, synchronous gives
		/// msg.cgi?src=a&amp;dst=b&amp;atrn=1000&amp;is_sync=true, plus &amp;sfunc= when a special
		/// function is set. POST uploads sbody as UTF-8 JSON and returns 500 with an empty response
		/// on any exception. GET reads text without a catch, so its exceptions reach the caller.
		/// </summary>
		public RespStatus ExecTrnSynch(ref IchRequest ichReq, string targetAddress, bool synch, ref string sbody, ref string responseString)
		{
			Norvinia.Net.WebAccess client = new Norvinia.Net.WebAccess();
			string uri= string.Empty;

			if (string.IsNullOrEmpty(targetAddress))
			{
				uri = _ichAddress;
			}
			else
			{
				uri = targetAddress;
			}
			uri = uri + "/msg.cgi?";

			// The counter belongs to this instance, and the id is also written into ichReq, so
			// callers see the id that was sent.
			ichReq.appTrnId = _appTrnId;
			_appTrnId++;
			responseString = "";
			ichReq.is_sync = synch;

			uri = uri + "src=" + ichReq.src + "&dst=" + ichReq.dst + "&atrn=" + ichReq.appTrnId + "&is_sync=" + ichReq.is_sync.ToString().ToLower();
			if (!string.IsNullOrEmpty(ichReq.GetSpecialFunc()))
			{
				uri = uri + "&sfunc=" + ichReq.GetSpecialFunc();
			}
			if (!string.IsNullOrEmpty(_specificProxyUri))
			{
				System.Net.WebProxy wp = new System.Net.WebProxy(_specificProxyUri);
				wp.UseDefaultCredentials = false;
				wp.BypassProxyOnLocal = false;
				client.Proxy = wp;
			}
			else
			{
				client.Proxy = null;
			}
			client.Headers.Remove("user-agent");
			client.Timeout = 88000;
			client.Headers.Add("user-agent", "Mozilla/5.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 2.0.50727;)");

			AddCustomNetcoHeaders(true, ref ichReq, null, client.Headers);

			// A method other than post or get sends nothing, and the returned status is whatever
			// the client reports.
			if (ichReq.httpMethod.ToLower() == "post")
			{
				Trace.Debug("            ####################################");
				Trace.Debug("            ####### OUTGOING HTTP POST #########");
				Trace.Debug("            ####################################");

				Trace.Debug("IchIf.ExecTrnSynch: HTTP REQ (POST) STARTS to " + uri);
				DisplayWebHeaderCollection(null, client.Headers, true);

				client.Headers.Add("Content-type", "application/json; charset=utf-8");

				byte[] post;
				try
				{
					post = client.UploadData(uri, System.Text.Encoding.UTF8.GetBytes(sbody));
					responseString = System.Text.Encoding.UTF8.GetString(post);
				}
				catch (Exception e)
				{
					responseString = "";
					Trace.Error("IchIf.ExecTrnSynch: HTTP REQ (POST) fails to " + uri + " ExcMsg: " + e.Message);
					return RespStatus.InternalServerError;
				}

				Trace.Debug("IchIf.ExecTrnSynch: HTTP REQ (POST) ENDS. Status code " + (int)client.StatusCode + " = " + client.StatusCode);

				Trace.Info("IchIf.ExecTrnSynch: Returning HTTP RES (to POST) header dump:");
				DisplayWebHeaderCollection(null, client.ResponseHeaders, false);
			}
			else if (ichReq.httpMethod.ToLower() == "get")
			{
				Trace.Debug("            ####################################");
				Trace.Debug("            ####### OUTGOING HTTP GET #########");
				Trace.Debug("            ####################################");
				System.IO.Stream stream = client.OpenRead(uri);
				StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8);
				using (reader)
				{
					responseString = reader.ReadToEnd();
					reader.Close();
				}
				stream.Close();
			}
			return this._HttpStatusToIchStatus(client.StatusCode);
		}

		/// <summary>
		/// Writes a header to the outgoing listener response when addToReq is false, or to the
		/// given collection when it is true; the unused target may be null.
		/// </summary>
		public void AddCustomHeaderToReqOrRes(bool addToReq, ref IchRequest ichReq, HttpListenerResponse response, WebHeaderCollection headers, string headername, string headervalue)
		{
			if (!addToReq)
			{
				response.Headers[headername] = headervalue;
			}
			else
			{
				headers[headername] = headervalue;
			}
		}

		/// <summary>
		/// Adds protocol headers only when custom headers are enabled and ichReq is a protocol
		/// message. Transaction ids and is_sync are always written; source, destination, user and
		/// session ids only when non-empty.
		/// </summary>
		public void AddCustomNetcoHeaders(bool addToReq, ref IchRequest ichReq, HttpListenerResponse response, WebHeaderCollection headers)
		{
			if (_customHeadersEnabled)
			{
				if (ichReq.IsNetcoProtocolMessage())
				{
					AddCustomHeaderToReqOrRes(addToReq, ref ichReq, response, headers, _header_itrn, ichReq.ichTrnId.ToString());
					AddCustomHeaderToReqOrRes(addToReq, ref ichReq, response, headers, _header_atrn, ichReq.appTrnId.ToString());
					if (ichReq.src.Length > 0)
					{
						AddCustomHeaderToReqOrRes(addToReq, ref ichReq, response, headers, _header_src, ichReq.src);
					}
					if (ichReq.dst.Length > 0)
					{
						AddCustomHeaderToReqOrRes(addToReq, ref ichReq, response, headers, _header_dst, ichReq.dst);
					}
					AddCustomHeaderToReqOrRes(addToReq, ref ichReq, response, headers, _header_is_sync, ichReq.is_sync.ToString().ToLower());
					if (ichReq.userid.Length > 0)
					{
						AddCustomHeaderToReqOrRes(addToReq, ref ichReq, response, headers, _header_userid, ichReq.userid);
					}
					if (ichReq.se_uid.Length > 0)
					{
						AddCustomHeaderToReqOrRes(addToReq, ref ichReq, response, headers, _header_se_uid, ichReq.se_uid);
					}
					if (ichReq.se_sid.Length > 0)
					{
						AddCustomHeaderToReqOrRes(addToReq, ref ichReq, response, headers, _header_se_sid, ichReq.se_sid);
					}
				}
			}
		}

		/// <summary>
		/// Sends text as UTF-8 bytes with isKnownTextContent set, so the App trace shows the text
		/// even when contentType is empty.
		/// </summary>
		public void SendResponse(ref IchRequest ichReq, string responseString, RespStatus responseStatus, string contentType)
		{
			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
			int bufLen = buffer.Length;
			this.SendBinResponseExt(ref ichReq, buffer, bufLen, responseStatus, contentType, null, true);
		}

		public void SendResponseJsonOk(ref IchRequest ichReq, string responseString)
		{
			this.SendResponse(ref ichReq, responseString, RespStatus.OK, IchInterface.cApplicationJson);
		}

		/// <summary>
		/// Sends text as a download: the file name makes SendBinResponseExt add a
		/// Content-Disposition header and trace the reply as binary.
		/// </summary>
		public void SendResponseAsFile(ref IchRequest ichReq, string responseString, RespStatus responseStatus, string contentType, string optFileName)
		{
			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
			this.SendBinResponse(ref ichReq, buffer, buffer.Length, responseStatus, contentType, optFileName);
		}

		/// <summary>
		/// Streams a local file to the response in 64 KiB reads, with status 200 and an attachment
		/// disposition named after the file. Example: a 150000-byte file goes out as 65536, 65536
		/// and 18928 bytes. No Content-Length is set, and errors are only traced.
		/// </summary>
		public void SendFileResponse(ref IchRequest ichReq, string filePath, string contentType)
	    {
			long bufferLength = 0;
			try
			{
		        HttpListenerContext context = (HttpListenerContext) ichReq.RefObj;
		        HttpListenerResponse response = context.Response;
				response.StatusCode = 200;
				
				FileInfo fi = new FileInfo(filePath);
				string description = "(file " + fi.Name + ")";
				Trace.Debug("IchIf.SndFleRes: Name=" + fi.Name + " Len=" + fi.Length + " bytes");
				if (!string.IsNullOrEmpty(contentType))
				{
					response.AddHeader("Content-Type", contentType);
				}
				AddCustomNetcoHeaders(false, ref ichReq, response, null);
				response.Headers["Content-Disposition"] = "attachment; filename=\"" + fi.Name + "\"";
				VariantBody vb = new VariantBody(description);
				this.LogAppMainMsg(false, ref ichReq, 0, vb);
				Stream readstream = response.OutputStream;
				FileStream stream = File.OpenRead(filePath);
				using (stream)
				{
				    var buffer = new byte[65536];
                    int bytesRead;
					while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						bufferLength += bytesRead;
						readstream.Write(buffer, 0, bytesRead);
					}
				}
				readstream.Close();
				Trace.Debug("IchIf.SndFleRes:  Sent " + bufferLength + " bytes. Len=" + fi.Length + " bytes");
			}
			catch (Exception e)
			{
				Trace.Error("IchIf.SndFleRes Exception:");
				Trace.Error(e.ToString());
			}
	    }

	    public void SendBinResponse(ref IchRequest ichReq, byte[] buffer, int bufferLength, RespStatus responseStatus, string contentType, string optFileName)
	    {
	        this.SendBinResponseExt(ref ichReq, buffer, bufferLength, responseStatus, contentType, optFileName, false);
	    }

		/// <summary>
		/// Common reply writer. It maps the status, adds protocol headers and sets Content-Type
		/// from the argument or keeps one already on the response. A file name adds a disposition
		/// and forces binary tracing: open:report.pdf becomes inline with filename report.pdf, and
		/// any other name becomes an attachment. Only bufferLength bytes of buffer are declared and
		/// written, and exceptions are traced and swallowed.
		/// </summary>
		public void SendBinResponseExt(ref IchRequest ichReq, byte[] buffer, int bufferLength, RespStatus responseStatus, string contentType, string optFileName, bool isKnownTextContent)
		{
			string catcher = "# " + ichReq.ichTrnId.ToString()+" IchIf.SndBinResExt: RES ";
			try
			{
				HttpListenerContext context = (HttpListenerContext) ichReq.RefObj;
				HttpListenerResponse response = context.Response;
				
				string responseContentType = "";
				bool textMime = false;
				bool charsetUTF8 = false;

				response.StatusCode = (int) this._IchStatusToHttpStatus(responseStatus);
				String description = "(bin)";
				this.AddCustomNetcoHeaders(false, ref ichReq, response, null);
				if (!string.IsNullOrEmpty(contentType))
				{
					response.AddHeader("Content-Type", contentType);
					responseContentType = contentType;
				}
				else if (response.Headers["Content-Type"] != null)
				{
					responseContentType = response.Headers["Content-Type"];
				}
				// Text is assumed for known text content or a type mentioning text, html, json or
				// charset=utf-8. UTF-8 decoding for the trace applies when the type names
				// charset=utf-8 or application/json.
				if (isKnownTextContent || responseContentType.Contains("text") || responseContentType.Contains("html") || responseContentType.Contains("json") || (responseContentType.ToLower().Contains("charset=utf-8")))
				{
					textMime = true;
					if (responseContentType.ToLower().Contains("charset=utf-8"))
					{
						charsetUTF8 = true;
					}
					else if (responseContentType.ToLower().Contains(cApplicationJson))
					{
						charsetUTF8 = true;
					}
				}

				if (!string.IsNullOrEmpty(optFileName))
				{
					textMime = false;
					if (!optFileName.StartsWith("open:"))
					{
						Trace.Debug(catcher+"Sending file with SAVE AS [attachment filename]");
						response.Headers["Content-Disposition"] = "attachment; filename=\"" + optFileName + "\"";
					}
					else
					{
						Trace.Debug(catcher+"Sending file with OPEN [inline]");
						response.Headers["Content-disposition"] = "inline; filename=\"" + optFileName.Substring(5) + "\"";
					}
				}

				response.ContentLength64 = bufferLength;
				if (Trace.IsEnabled(Trace.Type.App))
				{
					if (!textMime)
					{
						VariantBody tbdesc = new VariantBody(description);
						this.LogAppMainMsg(false, ref ichReq, bufferLength, tbdesc);
					}
					else
					{
						description = System.Text.Encoding.UTF8.GetString(buffer, 0, bufferLength);
						VariantBody tb = new VariantBody(buffer);
						tb.IsUTF8 = charsetUTF8;
						this.LogAppMainMsg(false, ref ichReq, bufferLength, tb);
					}
				}
				Stream readstream = response.OutputStream;
				Trace.Debug(catcher+"Writing DLen:" + bufferLength);
				readstream.Write(buffer, 0, bufferLength);
				Trace.Debug(catcher+"Closing output");
				readstream.Close();
			}
			catch (Exception e)
			{
				Trace.Error(catcher+"Exception");
				Trace.Debug(catcher+e.ToString());
			}
		}
	}
}
