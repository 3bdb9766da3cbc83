/*
 * Builds and classifies one incoming HTTP-style request. The request constructor reads URL and
 * protocol fields through a caller-supplied delegate. It decides whether the request is handled
 * locally, served from a mapped file, or forwarded. Any forward target is put in newdestip after
 * placeholder substitution. Forward targets come from a process-wide registry of clients, guarded
 * by locking its dictionary, or from settings. Virtual-directory lookups find nothing until
 * FillContentMatchDict has loaded the static match tables from settings.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using Norvinia.Configuration;
using Norvinia.Diagnostics;
using System.Resources;
using System.IO;

namespace netco
{
	public class IchRequest
	{
		// ICH params
		public string MediaSrcAddr;
		public string src = "";//from
		public string dst = "";//todest
        /// <summary>
        /// Holds the forward target, and is empty when there is none. The response constructor
        /// copies dst here. The request constructor fills it from routing, rawhttp_ settings or a
        /// virtual-directory match.
        /// </summary>
        public string newdestip = "";//todest
        public string httpMethod;
        public string newHttpMethod;
		public int appTrnId = 0;//message tran id
        public int ichTrnId = 0;//message tran id, of ich itself
		public string ptparams;
		// -------------------------------------------

		public DateTime TsCreated = DateTime.Now;
		public int CallerData;

		public string userid;
		public string se_uid;
		public string se_sid;

		/// <summary>
		/// Request context handed back to the field-reading delegate whenever a protocol field is
		/// read.
		/// </summary>
		public object RefObj;

        /// <summary>
        /// These tables are static and shared by every instance. They are filled only once, by
        /// FillContentMatchDict, from settings keys with the prefixes contentmatch_, urlmatch_ and
        /// virtualdir_.
        /// </summary>
        private static Dictionary<string, string> _dContentMatch = new Dictionary<string, string>();
        private static Dictionary<string, string> _dUrlMatch = new Dictionary<string, string>();

        /// <summary> Reroute html requests mapped to local filesystem. </summary>
		private static Dictionary<string, string> _dVirtualDirMatch = new Dictionary<string, string>();
		private static bool _contentFiltersRead = false;

        /// <summary>
        /// Resets the per-request state and reloads the configurable settings. Both constructors
        /// call it, and RawUrl is left untouched so the request constructor can set it first.
        /// </summary>
        public void Init() {
            src = "";
            dst = "";
            MediaSrcAddr = "";
            newdestip = "";
            appTrnId = 0;
            ichTrnId = 0;
            _isForMe = false;
            _file = "";
            _ich_dfile = "";
            _sfunc = "";
            _fieldsRead = false;
            is_sync = true;
            userid = "";
            se_uid = "";
            se_sid = "";
            TsCreated = DateTime.Now;
            // configurables
            _routingEnabled = FlatSettings.access.GetBooleanSetting("routing_enabled", false);
            _rawEnabled = FlatSettings.access.GetBooleanSetting("raw_enabled", _rawEnabled);
            _rawBeginsWith = FlatSettings.access.GetSetting("raw_beginswith", _rawBeginsWith);
            _remap_ucommon = FlatSettings.access.GetSetting("remap_ucommon", _remap_ucommon);
            _remap_fcommon = FlatSettings.access.GetSetting("remap_fcommon", _remap_fcommon);

        }


        public void CfgRoutingEnabled(bool enabled) {
            _routingEnabled = enabled;
        }

        public bool IsRoutingEnabled() {
            return _routingEnabled;
        }

        // -------------------------------
        // -------------------------------

        private static Dictionary<string, DynamicRegistrant> _dDynamicRegistrants = new Dictionary<string, DynamicRegistrant>();

        /// <summary>
        /// The shorter overloads pass empty strings for topics and meta.
        /// </summary>
        public static void RegisterClient(string processName, string urlAddressWithPort) {
            RegisterClient(processName, urlAddressWithPort, "", "");
        }

        public static void RegisterClient(string processName, string urlAddressWithPort, string topics) {
            RegisterClient(processName, urlAddressWithPort, topics, "");
        }

        /// <summary>
        /// Registers or refreshes a client under its trimmed, lower-cased name. For example, "
        /// Viewer " and "viewer" share one entry.
        /// </summary>
        public static void RegisterClient(string processName, string urlAddressWithPort, string topics, string meta) 
        {
            processName = processName.Trim().ToLower();
            urlAddressWithPort.Trim().ToLower();
                lock(_dDynamicRegistrants)
                {
                    // An existing entry is updated in place, so DtRegistered keeps its first value
                    // while DtLastActive moves to now.
                    if(_dDynamicRegistrants.ContainsKey(processName))
                    {
                    _dDynamicRegistrants[processName].ProtocolAndPort = urlAddressWithPort;
					_dDynamicRegistrants[processName].Topics = topics;
					_dDynamicRegistrants[processName].Meta = meta;
					_dDynamicRegistrants[processName].DtLastActive = DateTime.Now;
                    }else{
				    _dDynamicRegistrants.Add(processName, new DynamicRegistrant(processName, urlAddressWithPort, topics, meta));
                    }
                }
        }

        /// <summary>
        /// On a hit, dClient receives the stored object itself, so changes to it show in the
        /// registry. On a miss, dClient is left as passed in.
        /// </summary>
        public static bool FindRegistrant(string processName, ref DynamicRegistrant dClient)
        {
            bool bFound = false;
            processName = processName.Trim().ToLower();

            lock(_dDynamicRegistrants) {
                if(_dDynamicRegistrants.ContainsKey(processName))
                {
                    dClient = _dDynamicRegistrants[processName];
                    bFound = true;
                }
            }
            return bFound;
        }

        /// <summary>
        /// Copies the dictionary under the lock so callers can enumerate it while others register.
        /// The values are still the shared DynamicRegistrant objects.
        /// </summary>
        public static Dictionary<string, DynamicRegistrant> GetRegistrantDictionary()
        {
            Dictionary<string, DynamicRegistrant> dmValues = null;
            lock(_dDynamicRegistrants)
            {
                dmValues = new Dictionary<string, DynamicRegistrant>(_dDynamicRegistrants);
            }
            return dmValues;
        }

        /// <summary>
        /// The name is normalized the same way as in RegisterClient. An unknown name does nothing.
        /// </summary>
        public static void UnRegisterClient(string processName)
        {
            lock (_dDynamicRegistrants)
            {
                if (_dDynamicRegistrants.ContainsKey(processName.Trim().ToLower()))
                {
                    _dDynamicRegistrants.Remove(processName.Trim().ToLower());
                }
            }
        }

        private string _rawBeginsWith = "/raw_";
        private string _remap_ucommon = "http://localhost";
        private string _remap_fcommon = "";

        /// <summary>
        /// Fills the two common placeholders from the remap_ucommon and remap_fcommon settings.
        /// Null or empty input is returned unchanged.
        /// </summary>
        private void CommonStringReplacement(ref string s) {
            if (string.IsNullOrEmpty(s)) return;

            if (s.Contains("{!remap_ucommon!}"))
                s = s.Replace("{!remap_ucommon!}", _remap_ucommon);
            if (s.Contains("{!remap_fcommon!}"))
                s = s.Replace("{!remap_fcommon!}", _remap_fcommon);

        }

        /// <summary> This routine will re-route the original dst application, based on registrations or settings. </summary>
		public bool ReRouteDestination(string incomingName, ref string resolvedDest) {
            // Looks in the registry first, then in the <name>_remap_dst setting. It returns false
            // and leaves resolvedDest empty when neither gives a value.
            resolvedDest = "";
            lock (_dDynamicRegistrants) {
            // Compares incomingName exactly as given, without trimming or lower-casing, against
            // the stored keys. A registry hit is returned without placeholder replacement.
            foreach (KeyValuePair<string, DynamicRegistrant> pair in _dDynamicRegistrants) {
                if (pair.Key == incomingName) {
                    resolvedDest = pair.Value.ProtocolAndPort;
                    return true;
                }
            }
            }
            // For example, dst "billing" reads the setting billing_remap_dst.
            resolvedDest = FlatSettings.access.GetSetting(incomingName + "_remap_dst", "");
			if (resolvedDest.Length > 0)
            {
                CommonStringReplacement(ref resolvedDest);
				return true;
            }
            Trace.Debug("IchProt.ReRouteDest: No specific route found  - WARNING - ");
			return false;
		}

		/// <summary>
		/// Static form of the gateway substitution, driven by an existing request. It handles a
		/// subset of the placeholders the request constructor replaces.
		/// </summary>
		public static void UrlStringReplacement(ref IchRequest origReq, string origRawUrl, ref string newdestip) {
			OptReplace(ref newdestip, "{!origurl!}", origRawUrl);
			OptReplace(ref newdestip, "{!origsrc!}", origReq.src);
			OptReplace(ref newdestip, "{!origdst!}", origReq.dst);
            OptReplace(ref newdestip, "{!origatrn!}", origReq.appTrnId.ToString());
            OptReplace(ref newdestip, "{!origptparams!}", origReq.ptparams);
            OptReplace(ref newdestip, "{!ichtrn!}", origReq.ichTrnId.ToString());
		}

        /// <summary>
        /// Returns the live registry dictionary itself, not a copy.
        /// </summary>
        public static Dictionary<string,DynamicRegistrant> GetRegistrants() { return _dDynamicRegistrants; }

        /// <summary>
        /// Runs its loop only on the first call; later calls see the flag and return at once.
        /// </summary>
        public static void FillContentMatchDict() {
            if (!_contentFiltersRead) {
                foreach (string setting in FlatSettings.access.SettingCollection.AllKeys) {
                    if (setting.StartsWith("contentmatch_")) {
                        // The prefix is cut off by length: 13 characters for contentmatch_ and 9
                        // for urlmatch_.
                        _dContentMatch.Add(setting.Substring(13), FlatSettings.access.GetSetting(setting, ""));
                    }
                    if (setting.StartsWith("urlmatch_")) {
                        _dUrlMatch.Add(setting.Substring(9), FlatSettings.access.GetSetting(setting, ""));
                    }
                    if (setting.StartsWith("virtualdir_")) {
                        // Virtual-directory keys gain a leading slash to match URL paths. For
                        // example, virtualdir_docs* becomes "/docs*".
                        _dVirtualDirMatch.Add("/" + setting.Substring(11), FlatSettings.access.GetSetting(setting, ""));
                    }
                }
                _contentFiltersRead = true;
            }
        }

        public string GetPossibleDataMatch(Dictionary<string, string> d, string content, out string actionType) {
            string ret = "";
            actionType = "file";
            foreach (KeyValuePair<string, string> pair in d) {
                if (content.Contains(pair.Key)) {
                    if (pair.Value.Contains(":")) {
                        actionType = pair.Value.Substring(0, pair.Value.IndexOf(':')).ToLower().Trim();
                        ret = pair.Value.Substring(pair.Value.IndexOf(':') + 1);
                    }
                    return ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Splits an optional "type:" prefix off valueOut, which defaults to "file". It then
        /// appends the part of urlPath after matchStart. For example, urlPath "/docs/a.html",
        /// matchStart "/docs/" and value "file:web/" resolve to &lt;current
        /// dir&gt;&lt;sep&gt;web&lt;sep&gt;a.html.
        /// </summary>
        private string ResolveFilePath(string urlPath, string matchStart, string valueOut, out string actionType) {
            actionType = "file";
            if (valueOut.Contains(":")) {
                actionType = valueOut.Substring(0, valueOut.IndexOf(':')).ToLower().Trim();
                valueOut = valueOut.Substring(valueOut.IndexOf(':') + 1);
            }
            if (!string.IsNullOrEmpty(valueOut)) CommonStringReplacement(ref valueOut); // replace possible '{!remap_ucommon!}'
            if (actionType == "file") {
                string baseFolder;
                // A value starting with two backslashes, or with a colon as its second character,
                // counts as an absolute folder. Only the appended URL part is converted to
                // backslashes.
                if (valueOut.StartsWith("\\\\") || (valueOut.Length > 1 && valueOut.Substring(1, 1) == ":")) {
                    baseFolder = valueOut;
                    valueOut += urlPath.Substring(matchStart.Length).Replace("/", "\\");
                } else {
                    baseFolder = Environment.CurrentDirectory + OSExpert.GetPathSeparator() + valueOut;
                    valueOut = (Environment.CurrentDirectory + OSExpert.GetPathSeparator() + valueOut + urlPath.Substring(matchStart.Length)).Replace("/", OSExpert.GetPathSeparator());
                }
                valueOut = OSExpert.AutoReplacePathCharsToRunningOS(valueOut);
                // A file path that resolves outside its base folder, for example through "..",
                // yields an empty result, which callers treat as no match.
                if (!IsWithinFolder(baseFolder, valueOut)) return "";
            } else {
                // Non-file targets, such as URLs, get the remaining path appended with forward
                // slashes.
                valueOut += urlPath.Substring(matchStart.Length).Replace("\\", "/");
            }
            return valueOut;
        }

        /// <summary>
        /// Drops any query string, then compares the full paths case-insensitively. A path is
        /// inside when it equals the root or starts with the root plus a separator. Any exception
        /// from path resolution counts as outside.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string filePath) {
            int q = filePath.IndexOf('?');
            if (q >= 0) filePath = filePath.Substring(0, q);
            try {
                string root = Path.GetFullPath(OSExpert.AutoReplacePathCharsToRunningOS(baseFolder)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string full = Path.GetFullPath(filePath);
                return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Everything before the first '*' in a key is a prefix. The first entry, in dictionary
        /// order, whose prefix starts the URL wins, even if its resolved path turns out empty.
        /// </summary>
        public string GetVirtualPageDataMatch(string content, out string actionType) {
            string ret = "";
            actionType = "";
            string matchTarget = "";
            int ind = -1;
            foreach (KeyValuePair<string, string> pair in _dVirtualDirMatch) {
                matchTarget = pair.Key;
                ind = matchTarget.IndexOf('*');
                if (ind >= 0) matchTarget = matchTarget.Substring(0, ind);
                if (content.StartsWith(matchTarget) || ind == 0) {
                    ret = ResolveFilePath(content, matchTarget, pair.Value, out actionType);
                    return ret;
                }
            }
            return ret;
        }

		/// <summary>
		/// s must not be null, since Contains is called on it.
		/// </summary>
		protected static void OptReplace(ref string s, string needle, string replaceto) {
			if (s.Contains(needle))
				s = s.Replace(needle, replaceto);
		}

		// -------------------------------

		bool _isForMe = false;
		string _file = "";
		string _ich_dfile = ""; // sent by the ich-protocol to server to download a file
		string _sfunc = "";

		public string DFile {
			get { return _ich_dfile; }
		}

		public bool IsForMe() { return _isForMe; }
		public void SetIsForMe(bool isForMe) { _isForMe = isForMe; }
		/// <summary>
		/// True when the request maps to a local file or names an ICH download file.
		/// </summary>
		public bool IsFile() {
			if (_file.Length > 0 || !string.IsNullOrEmpty(_ich_dfile)) return true;
			return false;
		}

		public bool IsNetcoProtocolMessage() {
			if (dst.Length > 0) return true;
			return false;
		}

		/// <summary>
		/// Splits at the first '?'. For example, "a/b.html?x=1" returns "a/b.html" with queryString
		/// "x=1".
		/// </summary>
		public string GetRedirectFileNameEx(string file, out string queryString) {
			int ndx = file.IndexOf("?");
			if (ndx >= 0) {
				queryString = file.Substring(ndx + 1);
				return file.Substring(0, ndx);
			}
			queryString = "";
			return file;
		}

		public string GetRedirectFileName(out string queryString) {
			return GetRedirectFileNameEx(_file, out queryString);
		}

		public string GetUrlPageAndParams(out string queryString) {
			return GetRedirectFileNameEx(RawUrl, out queryString);
		}

		public string GetIchDownloadFile() {
			return _ich_dfile;
		}

		/// <summary>
		/// Resolved means a forward target exists, the request is handled locally, or it maps to a
		/// file.
		/// </summary>
		public bool IsDestinationResolved() {
			if (!string.IsNullOrEmpty(newdestip) || IsForMe() || IsFile()) return true;
			return false;
		}

		public string GetRawDetails() {
			return RawUrl.ToString();
		}

		public string GetSpecialFunc() { return _sfunc; }

		/// <summary>
		/// An empty or null field value is replaced by defaultValue.
		/// </summary>
		public string GetSingleParameter(string parameterName, string defaultValue) {
			string retValue = "";
			ReadProtocolField(RefObj, parameterName, ref retValue);
			if (!string.IsNullOrEmpty(retValue)) return retValue;

			return defaultValue;
		}

		public void GetSpecialFieldValue(string field, ref string dataHolder) {
			ReadProtocolField(RefObj, field, ref dataHolder);
		}

		public delegate string GetProtocolFieldValueDlg(object o, string fieldname, string defaultValue);
		/// <summary>
		/// Assigned by the request constructor; every protocol field read goes through it.
		/// </summary>
		private GetProtocolFieldValueDlg _interfaceGetProtocolFieldValue;
		private void ReadProtocolField(object ctx, string field, ref string dataHolder) {
			dataHolder = _interfaceGetProtocolFieldValue(ctx, field, "");
		}

		public bool is_sync = true;
		public string RawUrl = "";

		/// <summary>
		/// Builds a response-side request: newdestip starts equal to dst and both methods equal
		/// protocolMethod, with no field reading or routing.
		/// </summary>
		public IchRequest(object ctx, string rawUrl, string src, string dst, string sfunc, string protocolMethod)	// create response
		{
			Init();
			RawUrl = rawUrl;
			RefObj = ctx;
			this.src = src;
			this.dst = dst;
			this.newdestip = dst;
			this.httpMethod = protocolMethod;
			this.newHttpMethod = protocolMethod;
			_isForMe = false;
			_file = "";
			_ich_dfile = "";
			_sfunc = sfunc;
			userid = "";
			se_uid = "";
			se_sid = "";
		}

        /// <summary>
        /// The classification order matters: ICH fields, local handling, routing, rawhttp_
        /// settings, virtual directories, then placeholder substitution. Each step reads the
        /// results of the ones before it.
        /// </summary>
        public IchRequest(string myProcessName, string rawUrl, object ctx, GetProtocolFieldValueDlg fieldValueDelegate, int ichRequestId,
            bool contentMatchEnabled, ref VariantBody vbody)	// create request
		{
			string myHttpMethod = "";
			RawUrl = rawUrl;
			Init();
			_interfaceGetProtocolFieldValue = fieldValueDelegate;
			RefObj = ctx;
            // "/msg.cgi?" must start the URL. The ICH fields are read here so that dst can be
            // compared with this process's name.
            if (RawUrl.IndexOf("/msg.cgi?") == 0)
            {// is 'Is ich protocol as Msg:'
                _isForMe = false;
                DetectIchFields(ctx);
                if (dst == myProcessName)
                {
                    _isForMe = true;
                }
            }
            else if (rawUrl.IndexOf("/status.cgi") == 0)
            {
                _isForMe = true;
            }
            else if (_rawEnabled)
            {
                if (RawUrl.IndexOf(_rawBeginsWith) == 0)
                {
                    _isForMe = true;
                }
            }
            else if (RawUrl == "/test.cgi")
            {
                _isForMe = true;
            }
            else if (RawUrl == "/trace.cgi")
            {
                _isForMe = true;
            }
            myHttpMethod = _interfaceGetProtocolFieldValue(ctx, "protocolmethod", "");
            httpMethod = myHttpMethod;
			newHttpMethod = httpMethod;


            ichTrnId = ichRequestId; // also generated when not: Is ich protocol as Msg:
            // Only requests addressed elsewhere are routed. The method may be overridden by
            // <dst>_force_method, and a failed reroute clears newdestip.
            if (dst.Length > 0 && !_isForMe && _routingEnabled) {
                newHttpMethod = FlatSettings.access.GetSetting(dst + "_force_method", httpMethod);
				string redestip = "";
				if (ReRouteDestination(dst, ref redestip))
                    newdestip = redestip;
				else
                    newdestip = "";
			}
			// Plain URLs without an ICH destination are looked up under rawhttp_ plus the path
			// without its leading slash. For example, "/logo" reads rawhttp_logo.
			if (dst.Length == 0 && RawUrl.StartsWith("/"))
			{
				if(RawUrl.Length >= 1) {
					newdestip = FlatSettings.access.GetSetting("rawhttp_" + RawUrl.Substring(1), "");
                    string actionType = "";
                    string rawReq = "";
					if (newdestip.Length > 0) {
                        // Passing the same string as path and prefix appends nothing, so the
                        // setting's value alone gives the file or URL.
                        rawReq = ResolveFilePath(RawUrl.Substring(1), RawUrl.Substring(1), newdestip, out actionType);
                        if (rawReq.Length > 0) {
                            if (actionType == "file") {
                                _file = rawReq;
                                _file = OSExpert.AutoReplacePathCharsToRunningOS(_file);
                                _isForMe = true;
                            } else if (actionType == "url") {
                                this.newdestip = rawReq.Replace("\\", "/");
                            }
                        }
					}
				}
				// The virtual-directory lookup runs only when no rawhttp_ value was found for this
				// path.
				if(newdestip.Length == 0) {
					// Inspect for some virtual directory mapping.
                    string actionType = "";
					string datamatch = "";
					datamatch = GetVirtualPageDataMatch(RawUrl, out actionType);
					if (datamatch.Length > 0) {
						if (actionType == "file") {
							_file = datamatch;
							_file = OSExpert.AutoReplacePathCharsToRunningOS(_file);
							_isForMe = true;
						} else if (actionType == "url") {
							newdestip = datamatch;
						}
					}
				}
			}
			// Locally handled requests that were not /msg.cgi still get their ICH fields, read
			// from the content.
			if (!_fieldsRead && _isForMe) DetectIchFields(ctx);//ich protocol-msg in the content


			if (newdestip.Length > 0) { // if this is a gateway, then replace these
				string origurl = RawUrl;

				OptReplace(ref newdestip, "{!origurl!}", origurl);
				OptReplace(ref newdestip, "{!origsrc!}", src);
				OptReplace(ref newdestip, "{!origdst!}", dst);
				OptReplace(ref newdestip, "{!origatrn!}", appTrnId.ToString());
                OptReplace(ref newdestip, "{!origsync}", is_sync.ToString().ToLower());
                OptReplace(ref newdestip, "{!origmethod!}", myHttpMethod);
                OptReplace(ref newdestip, "{!origptparams!}", ptparams);
                OptReplace(ref newdestip, "{!ichtrn!}", ichRequestId.ToString());
			}

		}

		/// <summary>
		/// Every read overwrites its holder with the delegate's result for a default of "". The
		/// preset values of a and c only survive if the delegate returns them.
		/// </summary>
		private void DetectIchFields(object ctx) {
			string a = "";
			string c = "true";
			ReadProtocolField(ctx, "src", ref src);
			ReadProtocolField(ctx, "dst", ref dst);
            ReadProtocolField(ctx, "ptparams", ref ptparams);
            // skipped in ICH: tofile
            ReadProtocolField(ctx, "dfile", ref _ich_dfile);

            ReadProtocolField(ctx, "is_sync", ref c);
            // Values outside the listed words, including an empty string, leave is_sync unchanged.
            switch (c.ToLower()) {
                case "1": case "yes": case "on": case "true": is_sync = true; break;
                case "0": case "no": case "off": case "false": is_sync = false; break;
            }

			a = "0";
			ReadProtocolField(ctx, "atrn", ref a);
			// A missing or non-numeric atrn fails to parse and sets appTrnId to 0.
			int.TryParse(a, out appTrnId);
            ReadProtocolField(ctx, "userid", ref userid);
            ReadProtocolField(ctx, "se_uid", ref se_uid);
            ReadProtocolField(ctx, "se_sid", ref se_sid);

			_sfunc = "";
			ReadProtocolField(ctx, "sfunc", ref _sfunc);
			// The special function is normalized, so "Status.CGI" becomes "status".
			_sfunc = _sfunc.ToLower();
			_sfunc = _sfunc.Replace(".cgi", "");
            
            _fieldsRead = true;
		}

		/// <summary>
		/// Set once the ICH fields have been read, so the constructor does not read them twice.
		/// </summary>
		bool _fieldsRead = false;

		private bool _routingEnabled = false;
		private bool _rawEnabled = false;

        public string ToDebugString() {
            return "REQ " + httpMethod + "  ' itrn=" + ichTrnId.ToString() + "  src='" + src + "' dst='" + dst + "' atrn='" + appTrnId + "  is_sync=" + (is_sync ? "true" : "false") +
                "  userid=" + userid + " se_uid=" + se_uid +
                "  Url=" + RawUrl;
        }
	}
}
