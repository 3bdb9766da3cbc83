/*
 * Answers the HTTP requests of the ICH interface and turns device requests into
 * TextTransactionItem jobs for one CommunicationManager. Each job carries a completion handler and
 * the object to answer: the IchRequest, or the NetworkConnection for commands from inbound
 * text-protocol clients. The reply is sent from that handler when the job finishes, not when it is
 * posted. Verb aliases are folded to the manager's internal verbs and, where needed, addressed to
 * "::cm" before posting. Configure and RequestStop use the manager that Init creates, so Init must
 * have run first.
 */
using System.Collections.Generic;
using Norvinia.Configuration;
using Norvinia.Diagnostics;
using Norvinia.Protocol;
using Norvinia.Protocol.Transaction;

namespace netco
{
    /// <summary>
    /// The worker of NETCO CS: answers the requests of the HTTP interface (status, shutdown and the ones its base maps)
    /// and hands device requests (POST /msg.cgi with an empty sfunc) to its CommunicationManager.
    /// </summary>
    public class NetcoService : NetcoServiceBase
    {
        protected CommunicationManager _cm;

        /// <summary>
        /// "query" and "querydata" share one handler, which tells them apart by args.sfunc.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            _servicename = Core.ComponentName;
            _cm = new CommunicationManager();
            // Commands from inbound socket clients come back through OnCommManagerEvent.
            _cm.SetHostEventHandler(OnCommManagerEvent);
            AddMsgHandler(new IchReqHandlerDef("query", new IchReqHandlerDef.IchReqHandler(HandleTextQuery)));
            AddMsgHandler(new IchReqHandlerDef("querydata", new IchReqHandlerDef.IchReqHandler(HandleTextQuery)));
            AddMsgHandler(new IchReqHandlerDef("info", new IchReqHandlerDef.IchReqHandler(HandleInfo)));
        }

        public NetcoService(IchInterface ichIf, FlexSettings settings) : base(ichIf, settings)
        {
        }

        public override void Configure(IchInterface ichif)
        {
            base.Configure(ichif);
            // Falls back to 30000 ms when the setting is missing.
            _cm.SetGlobalAutoCloseTimeoutMs(_settings.GetIntSetting("autoclose_ms", 30000));
            // Falls back to no default media when the setting is missing.
            _cm.SetGlobalDefaultMedia(_settings.GetSetting("defmedia", ""));

            // inbound text-protocol server: "host/port/protocol"
            string inboundServer = _settings.GetSetting("inbound_server", "");
            if (inboundServer.Length > 0)
            {
                string[] conf = inboundServer.Trim().Split('/');
                string host = conf[0].Trim();
                string port = "0";
                string protocol = "textprotocol:";
                if (conf.Length > 1)
                {
                    port = conf[1].Trim();
                }
                // The protocol part is used only if it is longer than 2 characters; otherwise
                // "textprotocol:" stays.
                if (conf.Length > 2 && conf[2].Length > 2)
                {
                    protocol = conf[2].Trim();
                }
                int portNo = 0;
                // A port that is not a number leaves portNo at 0.
                int.TryParse(port, out portNo);
                _cm.CreateIncomingFNPSocketServer(host, portNo, protocol, false);
            }
        }

        public override void RequestStop()
        {
            // Stops the manager's work first, then runs the base stop.
            _cm.StopWorking();
            base.RequestStop();
        }

        /// <summary>
        /// The aliases of the CommunicationManager's internal verbs; those go to its address "::cm".
        /// </summary>
        static string InternalVerb(string verb)
        {
            // Trimmed and case-insensitive; null is treated as "". For example "COMPORTS" gives
            // "serialportlist", and "cmstatus" gives "jobstatus". Any other verb gives null.
            switch ((verb ?? "").Trim().ToLower())
            {
                case "serialportlist": case "serportlist": case "serialports": case "serports":
                case "comports": case "sports": case "serials":
                    return "serialportlist";
                case "networklist": case "netlist": case "networks": case "nets":
                    return "networklist";
                case "jobstatus": case "jobs": case "cmstatus":
                    return "jobstatus";
            }
            return null;
        }

        static void NormaliseVerb(TextFrameContent c)
        {
            // Uses origverb when it is set, otherwise verb.
            string verb = string.IsNullOrEmpty(c.origverb) ? c.verb : c.origverb;
            string internalVerb = InternalVerb(verb);
            // Verbs that are not internal are left as they are, target included.
            if (internalVerb == null) return;
            // An alias such as "jobs" is always sent to "::cm". The canonical name such as
            // "jobstatus" is sent there only when no target is given, so a request that names a
            // target keeps it.
            if (internalVerb != verb.Trim().ToLower() || string.IsNullOrEmpty(c.to))
            {
                c.to = "::cm";
            }
            c.origverb = internalVerb;
            c.verb = internalVerb;
        }

        /// <summary>
        /// POST /msg.cgi with an empty sfunc: a JSON request (body starts with '{') or the text form
        /// VERB/prot:/media/from/to/id[idx]=value;... ; answered from the job's completion (JSON or text).
        /// </summary>
        protected override void HandleIncomingJSONReq(IchReqHandlerArgs args)
        {
            // The body is trimmed before the length check, so 5 characters or fewer get the info
            // reply.
            string text = (args.body != null && args.body.GetLength() > 0) ? args.body.GetText().Trim() : "";
            if (text.Length <= 5)
            {
                HandleInfo(args);
                return;
            }

            TextTransactionItem tti;
            // Only a body whose first character is '{' is read as JSON; anything else is parsed as
            // the text form.
            if (text.IndexOf("{") == 0)
            {
                ObtaLinLowAPIFrame frame = new ObtaLinLowAPIFrame();
                bool parseOk = false;
                try
                {
                    // A parse exception is logged and counts as a failed parse.
                    parseOk = frame.FromJSONMessage(text);
                }
                catch (System.Exception ex)
                {
                    Trace.Error("NetcoService.HandleIncomingJSONReq: " + ex.Message);
                }
                if (!parseOk)
                {
                    _ichIf.SendResponse(ref args.ichReq, _ichIf.MakeJsonStatus(false, "Bad request: body is not a JSON request"),
                        IchInterface.RespStatus.BadRequest, IchInterface.cApplicationJson);
                    return;
                }
                // Normalising first lets alias verbs resolve before the "info" and "status"
                // checks.
                NormaliseVerb(frame.Content);
                string verb = frame.Content.verb.Trim().ToLower();
                if (verb == "info")
                {
                    HandleInfo(args);
                    return;
                }
                // A "status" request is answered here from the base's status query unless it is
                // addressed to "::cm"; in that case it runs as a manager job.
                if (verb == "status" && frame.Content.to != "::cm")
                {
                    HandleJSONStatusQuery(args);
                    return;
                }
                tti = new TextTransactionItem();
                tti.SetContent(frame.Content);
                // The IchRequest goes along as the job's object, so OnJsonJobDone can answer this
                // HTTP request.
                tti.SetCompletionHandlerAndObjectRef(OnJsonJobDone, args.ichReq);
            }
            else
            {
                tti = new TextTransactionItem(text);
                NormaliseVerb(tti.Content);
                tti.SetCompletionHandlerAndObjectRef(OnTextJobDone, args.ichReq);
            }
            Trace.Debug("NetcoService.HandleIncomingJSONReq: posting " + tti.ToString());
            // No response is sent here; the completion handler sends it.
            _cm.PostJob(tti);
        }

        void OnJsonJobDone(object req, TextTransactionItem res, object ichReqObj)
        {
            // ichReqObj is the IchRequest given to SetCompletionHandlerAndObjectRef, and req is
            // the job that was posted.
            IchRequest ichReq = (IchRequest)ichReqObj;
            res.Content.origverb = ((TextTransactionItem)req).Content.origverb;   // the verb as asked, not the answer's type
            // respCount goes up once for each response sent.
            respCount++;
            _ichIf.SendResponse(ref ichReq, new ObtaLinLowAPIFrame(res.Content).ToStringJSON(),
                IchInterface.RespStatus.OK, IchInterface.cApplicationJson);
        }

        void OnTextJobDone(object req, TextTransactionItem res, object ichReqObj)
        {
            IchRequest ichReq = (IchRequest)ichReqObj;
            // CallerData 1 (querydata) and 2 (transparent page) pass true; 0 passes false.
            string text = res.ToStringPlainText(ichReq.CallerData != 0);   // 1: data only (querydata), 2: raw transparent URL
            if (ichReq.CallerData == 2)
            {
                // For the transparent page, each backslash in the reply becomes a forward slash.
                text = text.Replace("\\", "/");
            }
            respCount++;
            _ichIf.SendResponse(ref ichReq, text, IchInterface.RespStatus.OK, "text/plain");
        }

        /// <summary>
        /// A command of an inbound text-protocol client (|SOM|VERB/...|EOM|) runs as a job; its answer goes back to that client.
        /// </summary>
        void OnCommManagerEvent(CommunicationManager.cmEventType evType, NetworkConnection net, TextTransactionItem tti)
        {
            // Only UPSTREAM events from a connection that uses a text protocol become jobs; all
            // other events are ignored.
            if (evType != CommunicationManager.cmEventType.UPSTREAM || net == null || !net.Protocol.IsTextProtocol()) return;
            // The connection is the job's object, so the answer returns to the client that sent
            // the command.
            tti.SetCompletionHandlerAndObjectRef(OnInboundJobDone, net);
            _cm.PostJob(tti);
        }

        void OnInboundJobDone(object req, TextTransactionItem res, object netObj)
        {
            // Wraps the finished text transaction in a TransactionItem and queues it on the same
            // connection.
            TransactionItem ti = new TransactionItem();
            ti.SetOriginalTextTransaction(res);
            ((NetworkConnection)netObj).PostJob(ti);
        }

        /// <summary>
        /// sfunc "query" (full reply) and "querydata" (data only): the body is a text-form request, the reply plain text.
        /// </summary>
        protected void HandleTextQuery(IchReqHandlerArgs args)
        {
            string text = (args.body != null && args.body.GetLength() > 0) ? args.body.GetText() : "";
            // Bodies with fewer than 5 non-blank characters become "jobstatus////::cm". In the
            // VERB/prot:/media/from/to form this means verb jobstatus, empty prot, media and from,
            // and target ::cm.
            if (text.Trim().Length < 5)
            {
                text = "jobstatus////::cm";
            }
            // Line breaks become spaces and braces are removed, so a body spread over several
            // lines or wrapped in braces parses as one text request.
            text = text.Replace("\r\n", " ").Replace("\n", " ").Replace("{", "").Replace("}", "");
            TextTransactionItem tti = new TextTransactionItem(text);
            // CallerData 1 makes OnTextJobDone send data only; 0 sends the full reply.
            args.ichReq.CallerData = (args.sfunc == "querydata") ? 1 : 0;
            tti.SetCompletionHandlerAndObjectRef(OnTextJobDone, args.ichReq);
            _cm.PostJob(tti);
        }

        /// <summary>
        /// Any sfunc with no handler gets a 400 reply with a JSON status.
        /// </summary>
        protected override void HandleUnmappedMsgCgi(IchReqHandlerArgs args)
        {
            respCount++;
            _ichIf.SendResponse(ref args.ichReq, _ichIf.MakeJsonStatus(false, "Unknown sfunc '" + args.sfunc + "'"),
                IchInterface.RespStatus.BadRequest, IchInterface.cApplicationJson);
        }

        const string cTransparentPage = "/transparent";

        static bool IsEnvironmentPage(string page)
        {
            return page == "/env" || page == "/environment";
        }

        public override bool CheckHandleIncHttpReq(ref IchRequest ichReq, VariantBody body, string rawUrl)
        {
            // The query string is dropped and the page lower-cased; for example
            // "/Transparent?media=x" becomes "/transparent".
            string page = rawUrl.Split('?')[0].ToLower();
            // Takes the base's pages plus /env, /environment and any page that starts with
            // /transparent; these last ones reach HandleUnMappedHttpRequest.
            return base.CheckHandleIncHttpReq(ref ichReq, body, rawUrl) || IsEnvironmentPage(page) || page.IndexOf(cTransparentPage) == 0;
        }

        protected override void HandleUnMappedHttpRequest(IchReqHandlerArgs args)
        {
            // Checks the environment page first, then the transparent prefix, then passes the rest
            // to the base.
            if (IsEnvironmentPage(args.pageName))
            {
                HandleEnvironmentPage(args);
                return;
            }
            if (args.pageName.IndexOf(cTransparentPage) == 0)
            {
                HandleSimpleTransport(args);
                return;
            }
            base.HandleUnMappedHttpRequest(args);
        }

        static string SerialPortList(string endl)
        {
            List<string> ports = new List<string>();
            Norvinia.Media.MediaFactory.GetAvailableInterfaces("serial", ref ports);
            // endl separates the count from the list; two ports A and B give "Serial ports: 2",
            // endl, then "A, B".
            return "Serial ports: " + ports.Count.ToString() + endl + string.Join(", ", ports);
        }

        /// <summary>
        /// Environment page (/env, /environment): machine, start and now in UTC, serial ports.
        /// </summary>
        protected void HandleEnvironmentPage(IchReqHandlerArgs args)
        {
            // Start time and current time are both shown in UTC, in the same format.
            args.responseString = "Machine: " + System.Environment.MachineName
                + "\r\nStarted (UTC): " + DtStarted.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")
                + "\r\nNow (UTC): " + System.DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")
                + "\r\n" + SerialPortList("\r\n") + "\r\n";
            respCount++;
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, "text/plain");
        }

        protected override string GetExtraDataForStatusCgi(IchReqHandlerArgs args)
        {
            // The status page is HTML, so "<br>" is used as the line separator.
            return "<p>" + SerialPortList("<br>") + "</p>";
        }

        /// <summary>
        /// Raw transparent URL /transparent?media=..&prot=transp:&request=<hex>&devid=<n>&frameend_ms=<n>
        /// (request data also as the body): one TRANSP job, the received bytes as text.
        /// </summary>
        protected void HandleSimpleTransport(IchReqHandlerArgs args)
        {
            string media = args.ichReq.GetSingleParameter("media", "");
            // prot defaults to "transp:". devid and frameend_ms stay 0 when they are missing or
            // not numbers.
            string prot = args.ichReq.GetSingleParameter("prot", "transp:");
            string request = args.ichReq.GetSingleParameter("request", "");
            int devid = 0;
            int.TryParse(args.ichReq.GetSingleParameter("devid", "0"), out devid);
            int frameEndMs = 0;
            int.TryParse(args.ichReq.GetSingleParameter("frameend_ms", "0"), out frameEndMs);
            // The body is used only when the request parameter is missing or empty.
            if (request.Length == 0 && args.body != null && args.body.GetLength() > 0)
            {
                request = args.body.GetText().Trim();
            }

            // Builds a TRANSP frame whose target is the device id, with one data atom "1" holding
            // the request text and the frame-end timeout.
            TextFrameContent c = new TextFrameContent();
            c.verb = "TRANSP";
            c.prot = prot;
            c.media = media;
            c.to = devid.ToString();
            TextDataAtom tda = new TextDataAtom("1", request);
            tda.TranspFrameEndTmoMs = frameEndMs;
            c.Data.Add(tda);
            TextTransactionItem tti = new TextTransactionItem();
            tti.SetContent(c);
            // CallerData 2 makes OnTextJobDone send the short form and turn backslashes into
            // slashes.
            args.ichReq.CallerData = 2;
            tti.SetCompletionHandlerAndObjectRef(OnTextJobDone, args.ichReq);
            _cm.PostJob(tti);
        }

        /// <summary>
        /// JSON info page: process, version, time and uptime.
        /// </summary>
        protected void HandleInfo(IchReqHandlerArgs args)
        {
            // Uptime is shown in hours with three decimals; for example, 90 minutes gives "1.500
            // h".
            args.responseString = _ichIf.MakeJsonStatus(true, "NETCO CS info: " + _processName + " version " + _assemblyVersion
                + " @ " + System.DateTime.Now.ToString() + " Uptime: "
                + System.DateTime.Now.Subtract(DtStarted).TotalHours.ToString("F3") + " h");
            respCount++;
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, IchInterface.cApplicationJson);
        }
    }
}
