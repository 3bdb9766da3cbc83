using System;
using FenvaNo.BodyHandler;

namespace FenvaNo.IchProtocol
{
    public class IchRequest
    {
        public String MediaSrcAddr;
        #region Members
        public string src;
        /// <summary> Destination adress plus port  </summary>
        public string dst;
        public string verb;
        public string sfunc;
        /// <summary> Destination (media) address plus port in the destination format </summary>
        public string newdestip;
        /// <summary> HTTP Method given by browser </summary>
        public string httpMethod;
        /// <summary> Method to use to send the request to the Application Module </summary>
        public string newHttpMethod;
        public string XForwardedFor;
        public string req_origin;
        public int appTrnId;
        public int ichTrnId;
        public string ptparams;
        #region obsolates
        /// <summary>
        /// True if the thread that collected it is ready to send request.
        /// </summary>
        public bool is_sync = true;
        public string RawUrl = "";
        #endregion obsolates
        public DateTime TsCreated;
        public int CallerData;
        public string userid;
        public string se_uid;
        public string se_sid;
        public object RefObj;
        #endregion Members

        #region Methods
        /// <summary>
        /// Custom parts of the IchRequest element content is changeable by the .config file. Implements this substitution (dynamic content).
        /// </summary>
        protected static void OptReplace(ref string s, string needle, String replaceto)
        {
            // s must not be null. A null replaceto removes every needle, so a null src turns
            // "%src%" into nothing.
            if (s.Contains(needle))
                s = s.Replace(needle, replaceto);
        }

        public static void UrlStringReplacement(ref IchRequest origReq, string origRawUrl, ref string newdestip)
        {
            // %url% goes in first, so placeholders inside the raw URL are replaced by the later
            // steps. For example, "/a?%dst%" takes the dst value.
            OptReplace(ref newdestip, "%url%", origRawUrl);
            OptReplace(ref newdestip, "%src%", origReq.src);
            OptReplace(ref newdestip, "%dst%", origReq.dst);
            OptReplace(ref newdestip, "%appref%", origReq.appTrnId.ToString());
            OptReplace(ref newdestip, "%ptparams%", origReq.ptparams);
            OptReplace(ref newdestip, "%itrn%", origReq.ichTrnId.ToString());
        }
        #endregion Methods

        private bool _forMe = false;
        public bool IsForMe() => _forMe;
        public void SetIsForMe(bool isForMe) { _forMe = isForMe; }

        /// <summary>
        /// Every placeholder the template lacks is left alone.
        /// </summary>
        public IchRequest(object ctx, string rawUrl, string src, string dst, string sfunc, string protocolMethod)
        {
            RawUrl = rawUrl;
            RefObj = ctx;
            this.src = src;
            this.dst = dst;
            // The destination and the outgoing method start equal to the incoming ones. They stay
            // so unless the template or later code changes them.
            this.newdestip = dst;
            this.httpMethod = protocolMethod; this.newHttpMethod = protocolMethod;
            this._forMe = false;
            // The user and session ids start empty rather than null, so string use needs no null
            // check.
            userid = "";
            se_uid = "";
            se_sid = "";
        }

        public string ToDebugString()
        {
            return "";
        }
    }
}
