namespace FenvaNo.IchProtocol
{
    // Decouple from incoming transport source. This will help unit testing.

    /// <summary>
    /// Intercomponent Comm request format. This is the "native" request format for all NWSI Listeners and backend adapters
    /// </summary>
    public class IchRequest
    {
        public string MediaSrcAddr;
        public string src;                  // sending NWSI address (NWSIName: interface+system+system_subbordinate_entity+system_instance+system_instance_site: eg, fwroute, example: "FWROUTE_NAot_SCH1_PRIMARY_SITE1")
        public string dst;                  // destination NWSI address (NWSIName)
        public string verb;                 // "message" is a "push" (send-only, no expected response) operation; "query" is a request-response operation
        public string sfunc;                // function to handle the incoming request (for "push" functions) (eg. "/handlers/backup_recep")
        public string newdestip;            // destination address for this outgoing request (milAddr:port)
        public string httpMethod;           // HTTP method used for this outgoing request
        public string newHttpMethod;        // HTTP method used for this outgoing request after process has changed
        public string XForwardedFor;        // If the incoming request is Http; optional X-Forwarded-For header value
        public string req_origin;           // indicates the IP address (or the real origin, if the proxy was traversed) of the originator of the request.
        public int appTrnId;                // this is incremented for each request (can be logged at source and destination, used for debugging)
        public int ichTrnId;                // this is incremented for each ICH sender_system (can be logged at source and destination, used for debugging)
        public string ptparams;             // pass through parameters
        public DateTime TsCreated;
        public int CallerData = 0;         // 4 bytes for caller's arbitrary use
        public string userid = "";          // common in Tomcat interface; as NWSI uses "S-header"
        public string se_uid = "";          // common in Tomcat interface; as NWSI uses "S-header"
        public string se_sid = "";
        public object RefObj;               // caller's context object. Understood and used by IchInterface parent.
        private bool forMe;                 // for provider's operation, set if received a request intended for this system. Indicates that requester is not duplicating transaction (which threatens to create an infinite loop)

        public bool is_sync = true;         // set if the request is to be synchronous rather than queued
        public string RawUrl = "";

        /// <summary>
        /// Create a request from its transport context and addressing data
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="rawUrl"></param>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="sfunc"></param>
        /// <param name="protocolMethod"></param>
        public IchRequest(object ctx, string rawUrl, string src, string dst, string sfunc, string protocolMethod)
        {
            // newdestip and newHttpMethod start equal to dst and the given method, so an unchanged
            // request goes to the original destination with the original method.
            this.RawUrl = rawUrl;
            this.RefObj = ctx;
            this.src = src;
            this.dst = dst;
            this.newdestip = dst;
            this.httpMethod = protocolMethod;
            this.newHttpMethod = protocolMethod;
            this.forMe = false;
        }

        /// <summary>
        /// Replace changes every occurrence. A null replacement removes the token, e.g. "*p"
        /// disappears when ptparams is null.
        /// </summary>
        protected static void OptReplace(ref string s, string needle, string replaceto)
        {
            if (s.Contains(needle)) {
                s = s.Replace(needle, replaceto);
            }
        }

        /// <summary>
        /// Substitute 'current' values into URL string before outbound transmit
        /// *ptparams = pass-through parameters
        /// </summary>
        /// <param name="origReq"></param>
        /// <param name="origRawUrl"></param>
        /// <param name="newdestip"></param>
        public static void UrlStringReplacement(ref IchRequest origReq, string origRawUrl, ref string newdestip)
        {
            OptReplace(ref newdestip, "*i", origRawUrl);
            OptReplace(ref newdestip, "*s", origReq.src);
            OptReplace(ref newdestip, "*d", origReq.dst);
            OptReplace(ref newdestip, "*N", origReq.appTrnId.ToString());
            OptReplace(ref newdestip, "*p", origReq.ptparams);
            OptReplace(ref newdestip, "*T", origReq.ichTrnId.ToString());
        }

        /// <summary>
        /// Set by ICH on inbound message if it is intended for receiver. Helps servers identify queue status.
        /// </summary>
        /// <returns></returns>
        public bool IsForMe()
        {
            return this.forMe;
        }

        /// <summary>
        /// Set by ICH on inbound message if it is intended for receiver. Helps servers identify queue status.
        /// </summary>
        /// <param name="isForMe"></param>
        public void SetIsForMe(bool isForMe)
        {
            this.forMe = isForMe;
        }

        /// <summary>
        /// Generate string representation to aid extended diagnostic logging
        /// </summary>
        /// <returns></returns>
        public string ToDebugString()
        {
            var str = "";
            return str;
        }
    }
}
