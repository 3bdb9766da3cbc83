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

        protected override void Init()
        {
            base.Init();
            _servicename = Core.ComponentName;
            _cm = new CommunicationManager();
        }

        public NetcoService(IchInterface ichIf, FlexSettings settings) : base(ichIf, settings)
        {
        }

        public override void Configure(IchInterface ichif)
        {
            base.Configure(ichif);
            _cm.SetGlobalAutoCloseTimeoutMs(_settings.GetIntSetting("autoclose_ms", 30000));
            _cm.SetGlobalDefaultMedia(_settings.GetSetting("defmedia", ""));
        }

        public override void RequestStop()
        {
            _cm.StopWorking();
            base.RequestStop();
        }

        /// <summary>
        /// The aliases of the CommunicationManager's internal verbs; those go to its address "::cm".
        /// </summary>
        static string InternalVerb(string verb)
        {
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
            string verb = string.IsNullOrEmpty(c.origverb) ? c.verb : c.origverb;
            string internalVerb = InternalVerb(verb);
            if (internalVerb == null) return;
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
            string text = (args.body != null && args.body.GetLength() > 0) ? args.body.GetText().Trim() : "";
            if (text.Length <= 5)
            {
                HandleInfo(args);
                return;
            }

            TextTransactionItem tti;
            if (text.IndexOf("{") == 0)
            {
                ObtaLinLowAPIFrame frame = new ObtaLinLowAPIFrame();
                bool parseOk = false;
                try
                {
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
                NormaliseVerb(frame.Content);
                string verb = frame.Content.verb.Trim().ToLower();
                if (verb == "info")
                {
                    HandleInfo(args);
                    return;
                }
                if (verb == "status" && frame.Content.to != "::cm")
                {
                    HandleJSONStatusQuery(args);
                    return;
                }
                tti = new TextTransactionItem();
                tti.SetContent(frame.Content);
                tti.SetCompletionHandlerAndObjectRef(OnJsonJobDone, args.ichReq);
            }
            else
            {
                tti = new TextTransactionItem(text);
                NormaliseVerb(tti.Content);
                tti.SetCompletionHandlerAndObjectRef(OnTextJobDone, args.ichReq);
            }
            Trace.Debug("NetcoService.HandleIncomingJSONReq: posting " + tti.ToString());
            _cm.PostJob(tti);
        }

        void OnJsonJobDone(object req, TextTransactionItem res, object ichReqObj)
        {
            IchRequest ichReq = (IchRequest)ichReqObj;
            res.Content.origverb = ((TextTransactionItem)req).Content.origverb;   // the verb as asked, not the answer's type
            respCount++;
            _ichIf.SendResponse(ref ichReq, new ObtaLinLowAPIFrame(res.Content).ToStringJSON(),
                IchInterface.RespStatus.OK, IchInterface.cApplicationJson);
        }

        void OnTextJobDone(object req, TextTransactionItem res, object ichReqObj)
        {
            IchRequest ichReq = (IchRequest)ichReqObj;
            respCount++;
            _ichIf.SendResponse(ref ichReq, res.ToStringPlainText(false), IchInterface.RespStatus.OK, "text/plain");
        }

        /// <summary>
        /// JSON info page: process, version, time and uptime.
        /// </summary>
        protected void HandleInfo(IchReqHandlerArgs args)
        {
            args.responseString = _ichIf.MakeJsonStatus(true, "NETCO CS info: " + _processName + " version " + _assemblyVersion
                + " @ " + System.DateTime.Now.ToString() + " Uptime: "
                + System.DateTime.Now.Subtract(DtStarted).TotalHours.ToString("F3") + " h");
            respCount++;
            _ichIf.SendResponse(ref args.ichReq, args.responseString, IchInterface.RespStatus.OK, IchInterface.cApplicationJson);
        }
    }
}
