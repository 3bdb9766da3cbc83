/*
 * Routes requests for a service hosted on an IchInterface. Configure hooks the incoming callbacks,
 * and each active-page request becomes an IchReqHandlerArgs that is routed by page name. Pages
 * ending in msg.cgi go through a name-keyed handler list built in Init. Pages ending in status.cgi
 * get an HTML status page, and any other page falls to an overridable hook that also defaults to
 * that page. Non-page requests go to the file server when the fileserver_enabled setting is on,
 * and otherwise get a BadRequest reply. A keep-running flag, cleared by RequestStop or a shutdown
 * message, is polled by the host through KeepStillRunning.
 */
using System;
using System.Collections.Generic;
using Norvinia.Diagnostics;
using Norvinia.Configuration;

namespace netco
{
    public class NetcoServiceBase 
    {
        /// <summary>
        /// FindAndCallHandler searches this list front to back and the first exact name match wins.
        /// A handler added through AddMsgHandler under a name Init already registered is therefore
        /// never reached.
        /// </summary>
        protected List<IchReqHandlerDef> _ReqHandlerList = new List<IchReqHandlerDef>();

        protected IchInterface _ichIf;

        protected FlexSettings _settings;
        protected string _processName = "noname_0";
        protected string _servicename = "noname";
        protected bool _bKeepStillRunning = true;
        /// <summary>
        /// Makes KeepStillRunning log the stop only once; Init resets it.
        /// </summary>
        private bool _bBargedAboutIt = false;
        /// <summary>
        /// Shown on the HTML status page and incremented after each HTML or JSON status reply.
        /// </summary>
        protected int respCount = 0;
        private bool _fileserver_enabled = false;

        protected string _assemblyVersion = "(not defined)";
        public DateTime DtStarted;

       protected string _assemblyDate;
        
        /// <summary>
        /// Registers the built-in msg.cgi functions. status and statusquery both answer with the
        /// JSON status, the empty name goes to HandleIncomingJSONReq, and shutdown goes to
        /// HandleMsgCgiShutdown.
        /// </summary>
        protected virtual void Init()
        {
            // Both status replies measure uptime from this moment.
            DtStarted = DateTime.Now;
            _bBargedAboutIt = false;

            // add common ones here
            _ReqHandlerList.Add(new IchReqHandlerDef("status", new IchReqHandlerDef.IchReqHandler(HandleJSONStatusQuery)));

            _ReqHandlerList.Add(new IchReqHandlerDef("statusquery",
                new IchReqHandlerDef.IchReqHandler(HandleJSONStatusQuery)));

            _ReqHandlerList.Add(new IchReqHandlerDef("", new IchReqHandlerDef.IchReqHandler(HandleIncomingJSONReq)));

            _ReqHandlerList.Add(new IchReqHandlerDef("shutdown",
                new IchReqHandlerDef.IchReqHandler(HandleMsgCgiShutdown)));
        }

        /// <summary>
        /// Leaves _settings and _ichIf unset. Configure reads _settings, so it cannot run until
        /// _settings is assigned, and most handlers need _ichIf.
        /// </summary>
        public NetcoServiceBase()
        {
            Init();
        }

        public NetcoServiceBase(IchInterface ichif, FlexSettings settings)
        {
            Init();
            _settings = settings;
            // The file server stays off when the setting is absent.
            _fileserver_enabled = _settings.GetBooleanSetting("fileserver_enabled", false);
            Configure(ichif);
        }

        public void SetAssemblyVersion(string version)
        {
            _assemblyVersion = version;
        }

        public void SetAssemblyVersionDate(string versionDate)
        {
            _assemblyDate = versionDate;
        }

        public virtual void AddMsgHandler(IchReqHandlerDef handler)
        {
            _ReqHandlerList.Add(handler);
        }

        /// <summary>
        /// Returns true after running the first handler whose Name equals args.sfunc, and false
        /// when none matches. HandleMsgCgi lowercases sfunc first, so a handler name containing
        /// upper-case letters never matches.
        /// </summary>
        private bool FindAndCallHandler(IchReqHandlerArgs args)
        {
            bool operationWasSuccessful = false;
            for (int i = 0; i < _ReqHandlerList.Count; i++)
            {
                if (_ReqHandlerList[i].Name == args.sfunc)
                {
                    Trace.Debug("NetcoSvcBase.FindAndCallHandler - found handler for '" + args.sfunc + "'");
                    _ReqHandlerList[i].Handler(args);
                    operationWasSuccessful = true;
                    return operationWasSuccessful;
                }
            }
            return operationWasSuccessful;
        }

        public bool IsFileServerEnabled()
        {
            return _fileserver_enabled;
        }

        public bool IsRoutingEnabled()
        {
            return _ichIf.IsRoutingEnabled();
        }

        public virtual void Configure(IchInterface ichif)
        {
            _ichIf = ichif;
            // The processname setting overrides the interface's own name. The result is given back
            // to the interface and appears in shutdown and status replies.
            _processName = _settings.GetSetting("processname", ichif.GetName());
            _ichIf.SetHostProcessName(_processName);
            // These callbacks are registered after _ichIf and _processName are set, because the
            // handlers they lead to read both.
            _ichIf.SetIncomingNetcoReqHandler(HandleIncomingNetcoReq);
            _ichIf.EnableCustomHeaders(_settings.GetBooleanSetting("customheaderenable", true));
            _ichIf.SetIncomingHTTPReqHandler(CheckHandleIncHttpReq);
        }

        /// <summary>
        /// If wants to handle the HTTP request directly, return 'true'
        /// </summary>
        /// <param name="ichReq"></param>
        /// <param name="body"></param>
        /// <param name="rawUrl"></param>
        /// <returns></returns>
        protected bool _baseCheckHandleHttpReq(ref IchRequest ichReq, VariantBody body, string rawUrl)
        {
            bool operationWasSuccessful = false;

            // Only URLs with .cgi somewhere after the first character are considered. For example,
            // '/status.cgi?x=1' has .cgi at index 7 and starts with /status.cgi, so it returns
            // true. '/test.cgi' and '/trace.cgi' must match exactly, so '/test.cgi?a=1' gives
            // false, as does '/other.cgi'.
            if (rawUrl.IndexOf(".cgi") > 0)
            {
                if (rawUrl.IndexOf("/status.cgi") == 0)
                {
                    return true;
                }
                else if ((rawUrl == "/test.cgi") || (rawUrl == "/trace.cgi"))
                {
                    operationWasSuccessful = true;
                }
            }
            return operationWasSuccessful;
        }

        /// <summary>
        /// Override point for the HTTP callback set in Configure; the base answer comes entirely
        /// from _baseCheckHandleHttpReq.
        /// </summary>
        public virtual bool CheckHandleIncHttpReq(ref IchRequest ichReq, VariantBody body, string rawUrl)
        {
            bool isHandledHere = false;

            isHandledHere = _baseCheckHandleHttpReq(ref ichReq, body, rawUrl);

            return isHandledHere;
        }


        protected void HandleIncomingNetcoReq(bool isActivePage,
            ref IchRequest ichReq,
            VariantBody body, 
            string pageName, 
            string optUrlParams, 
            ref string responseString)
        {
            string syncInfo = " SYNC ";
            if (!ichReq.is_sync) syncInfo = " **ASYNC** ";
            Trace.Debug("NetcoSvcBase.HandleIncoNetcoReq: SERVICE MAIN CALLBACK HANDLER *** " + syncInfo);
            if (isActivePage)
            {
                IchReqHandlerArgs args;
                args = new IchReqHandlerArgs();
                args.ichReq = ichReq;
                args.body = body;
                // The page name is trimmed and lowercased, so the EndsWith checks in
                // HandleActivePageRequest ignore case and surrounding spaces.
                args.pageName = pageName.Trim().ToLower();
                args.optUrlParams = optUrlParams;
                // The string is copied into args, so assigning args.responseString later does not
                // change the caller's responseString. Handlers therefore reply through
                // SendResponse themselves.
                args.responseString = responseString;
                HandleActivePageRequest(args);
            }
            else if (_fileserver_enabled)
            {
                _ichIf.HandleIncomingFileRequest(ref ichReq, 
                    body, pageName, optUrlParams, ref responseString);
            }
            else
            {
                // When the file server is off, non-page requests get a plain-text BadRequest that
                // names the page.
                _ichIf.SendResponse(ref ichReq,
                    "Error: '" + pageName + "' - File server not enabled",
                    IchInterface.RespStatus.BadRequest,
                    "text/plain");
            }
        }

        /// <summary>
        /// Polled by the host. The first call after a stop request logs it once, and later calls
        /// only return false.
        /// </summary>
        public bool KeepStillRunning()
        {
            if (!_bKeepStillRunning)
            {
                if (!_bBargedAboutIt)
                {
                    _bBargedAboutIt = true;
                    Trace.Debug("Making a suicide");
                }
            }
            return _bKeepStillRunning;
        }

        public virtual void RequestStop()
        {
            Trace.Debug("NetcoSvcBase.RequestStop : *** SERVICE STOP REQUESTED ***");
            _bKeepStillRunning = false;
        }

        // used to stop the service
        protected virtual void HandleMsgCgiShutdown(IchReqHandlerArgs args)
        {
            Trace.Debug("NetcoSvcBase.HandleMsgCgiShutdown : ***SHUTDOWN REQUESTED ***");

            // As a system service the reply carries a negative status and the flag stays set, so a
            // shutdown message does not stop it. Otherwise a positive reply is sent first and the
            // flag is cleared afterwards. Uptime is in hours to three decimals, so 90 minutes
            // gives 1.500.
            if (_ichIf.RunAsSystemService)
            {
                args.responseString = _ichIf.MakeJsonStatus(false, "this is Negative SHUTDOWN response from " + _processName
                + " @ " + DateTime.Now.ToString()
                +" Uptime:" + (DateTime.Now.Subtract(DtStarted).TotalHours.ToString("F3")) + " h");
                _ichIf.SendResponse(ref args.ichReq,
                    args.responseString,
                    IchInterface.RespStatus.OK,
                    "");
            }
            else
            {
                args.responseString = _ichIf.MakeJsonStatus(true, "this is SHUTDOWN response from " + _processName
                    + " @ " + DateTime.Now.ToString()
                    +" Uptime:" + (DateTime.Now.Subtract(DtStarted).TotalHours.ToString("F3")) + " h");
                _ichIf.SendResponse(ref args.ichReq,
                    args.responseString,
                    IchInterface.RespStatus.OK,
                    "");

                _bKeepStillRunning = false;
            }
        }

        /// <summary>
        /// Hook for subclasses. The returned HTML is appended just before the closing body tag of
        /// the status page.
        /// </summary>
        protected virtual string GetExtraDataForStatusCgi(IchReqHandlerArgs args)
        {
            return "";
        }
        
        protected virtual void HandleHtmlStatusCgi(IchReqHandlerArgs args)
        {
            string responseType = "";
            if ((null != args.pageName) && (null != args.optUrlParams))
            {
                Trace.Debug("NetcoSvcBase.HandleHtmlStatusCgi pageFile=" + args.pageName
                    + " :: urlParams=" + args.optUrlParams + " ::::::::");
            }

            // respCount is printed before it is incremented, so the first page reads response# 0.
            // The raw request details are HTML-encoded before insertion.
            args.responseString = "<html><body><h3> This STATUS.CGI response comes from <h1> "
                + _ichIf.GetName() + ":"+_ichIf.GetPort()+"</h1></h3>"
                + "<p>This is response# "
                + respCount
                + "</p><p>"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                + "</p><p> Version: "
                + this._assemblyVersion
                + "</p><p>Started: "
                + DtStarted.ToString("yyyy-MM-dd HH:mm:ss")
                + "</p><p>Uptime:  "
                + DateTime.Now.Subtract(DtStarted).TotalHours.ToString("F2") + " h</p>"
                + "<p>Request-RawUrl: &nbsp;&nbsp;" + System.Net.WebUtility.HtmlEncode(args.ichReq.GetRawDetails()) + "</p>";

            args.responseString += "<p>" + "Dynamically registered: <br>";
            // A non-null but empty registrant map prints none, while a null map leaves the section
            // empty.
            if (null != _ichIf.GetRegistrants())
            {
                if (_ichIf.GetRegistrants().Count == 0)
                {
                    args.responseString += "none<br>";
                }

                foreach (KeyValuePair<string, DynamicRegistrant> item in _ichIf.GetRegistrants())
                {
                    args.responseString += item.Key + "  ->  " + item.Value.ProtocolAndPort + "<br>";
                }
            }

            args.responseString += "</p>";
            // A binary body is shown only by its length, and a text body is HTML-encoded. An empty
            // text body adds nothing, and a null body shows #N/A.
            if (null != args.body)
            {
                if (args.body.IsBinary)
                {
                    args.responseString += "<p>Request-body:--><br>BINARY " + args.body.GetLength().ToString() + "<br><--end of body<br></p>";
                }
                else if (args.body.GetLength() > 0)
                {
                    args.responseString += "<p>Request-body:--><br>" + System.Net.WebUtility.HtmlEncode(args.body.GetText()) + "<br><--end of body<br></p>";
                }
            }
            else
            {
                args.responseString += "<p>Request-body: #N/A</p>";
            }

            args.responseString += GetExtraDataForStatusCgi(args);
            args.responseString += "</body></html>";

            Trace.Debug("Req from " + _ichIf.GetRemoteEndAddress(ref args.ichReq));
            // The trace copy turns paragraph and line-break tags into CRLF line breaks; all other
            // tags are kept.
            Trace.Debug(args.responseString.Replace("<p>", "").Replace("</p>", "\r\n").Replace("<br>", "\r\n"));


            respCount++;
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, responseType);
        }

        /// <summary>
        // Json status
        /// </summary>
        /// <param name="args"></param>
        protected virtual void HandleJSONStatusQuery(IchReqHandlerArgs args)
        {
            string responseType = "";
            Trace.Debug("NetcoSvcBase.HandleJSONStatusQuery pageFile=" + args.pageName
                + " :: urlParams=" + args.optUrlParams + " ::::::::");
            string assemblyVCSRevno = "";
            string jsonPostProc = "";



            // vcsversion.txt is resolved against the process's current directory. Its line breaks
            // are removed and the text goes between the quotes as-is.
            if (System.IO.File.Exists("vcsversion.txt"))
            {
                assemblyVCSRevno = System.IO.File.ReadAllText("vcsversion.txt");
                assemblyVCSRevno = assemblyVCSRevno.Replace("\r\n", "");
                assemblyVCSRevno = assemblyVCSRevno.Replace("\n", "");
                jsonPostProc += ",\n \"vcsversion\" :  \"" + assemblyVCSRevno + "\"";
            }

            // Every fragment starts with a comma and newline, so jsonPostProc is a tail of field
            // entries rather than a standalone object. It is passed to MakeJsonStatus as the last
            // argument. uptime_s is rounded to whole seconds, so 3599.6 becomes 3600.
            jsonPostProc += ",\n \"service\" :  \"" +this._servicename + "\"";
            jsonPostProc += ",\n \"service_name\" :  \"" + _processName + "\"";
            jsonPostProc += ",\n \"uptime_s\" : " + 
                (DateTime.Now.Subtract(DtStarted).TotalSeconds.ToString("F0"));

            // These counters are read from the interface at reply time.
            jsonPostProc += ",\n \"diag_req_count\" :  " + _ichIf.DiagReqCount;
            jsonPostProc += ",\n \"diag_err_count\" :  " + _ichIf.DiagErrCount;


            args.responseString = _ichIf.MakeJsonStatus("status", null, true, "", "",
                _assemblyVersion, this._assemblyDate, jsonPostProc);

            respCount++;
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, responseType);
        }

        /// <summary>
        /// Receives msg.cgi requests whose special function is empty, and does nothing unless
        /// overridden.
        /// </summary>
        protected virtual void HandleIncomingJSONReq(IchReqHandlerArgs args)
        {
        }

        /// <summary>
        /// Pages that are neither msg.cgi nor status.cgi get the HTML status page unless a subclass
        /// overrides this.
        /// </summary>
        protected virtual void HandleUnMappedHttpRequest(IchReqHandlerArgs args)
        {
            Trace.Debug("NetcoSvcBase.HdleUnMapdHttpReq - defaulting to stat");
            HandleHtmlStatusCgi(args);
        }

        /// <summary>
        /// here all non-file service messages handled, (stat, shutdown, analyse, others)
        /// </summary>
        /// <param name="args"></param>
        private void HandleMsgCgi(IchReqHandlerArgs args)
        {
            args.sfunc = args.ichReq.GetSpecialFunc().ToLower();
            string syncInfo = " SYNC ";
            if (!args.ichReq.is_sync) syncInfo = " **ASYNC** ";

            Trace.Debug("NetcoSvcBase.HandleMsgCgi pageFile=" + args.pageName + " SFUNC='" + args.sfunc + "' " + syncInfo
                + " :: urlParams=" + args.optUrlParams);

            // Unmatched functions fall to HandleUnmappedMsgCgi. It is empty by default, so no
            // response is sent unless a subclass replies.
            if (FindAndCallHandler(args)) return;

            HandleUnmappedMsgCgi(args);
            return;
        }





        protected virtual void HandleUnmappedMsgCgi(IchReqHandlerArgs args)
        {
        }

        /// <summary>
        /// Determines page request type + subtype and acts accordingly
        /// </summary>
        /// <param name="args"></param>
        private void HandleActivePageRequest(IchReqHandlerArgs args)
        {
            Trace.Debug("NetcoServBase.HandleActPageReq: " + args.pageName);

            Trace.Debug("** Handling REQ "
                + args.ichReq.httpMethod
                + " ** Page=" + args.pageName
                + " QueryString=" + args.optUrlParams);

            // The checks run in this order on the lowercased name, so a page ending in msg.cgi
            // never reaches the status branch. For example, 'app/msg.cgi' goes to HandleMsgCgi,
            // 'x/status.cgi' gets the HTML page, and 'index.html' goes to
            // HandleUnMappedHttpRequest.
            if (args.pageName.EndsWith("msg.cgi"))
            {
                HandleMsgCgi(args);
            }
            else if (args.pageName.EndsWith("status.cgi"))
            {
                Trace.Debug("Returning human status-page for status.cgi");
                HandleHtmlStatusCgi(args);
            }
            else
            {
                HandleUnMappedHttpRequest(args);
            }
        } // HandleActivePageReq


    }
}
