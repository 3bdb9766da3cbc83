/*
 * Models the JSON frames of the Ich messaging protocol: content classes hold the fields, and frame
 * classes fill them from a LightJsmn parse and write them back out as JSON text. A frame is filled
 * either by FromJSONMessage, which parses a string, or by FromParsedJSON, which adopts a parser
 * that has already been run. Both paths end in ExtractContent, which copies each known key into
 * the content object. The auth frame overrides GetContent, so the base extraction and
 * serialisation act on its own IchMsgAuthContent, and then it handles the auth fields.
 * ToStringJSON wraps the header fields and the data part in braces.
 */
using FenvaNo.IchProtocol;
using Norvinia.Protocol;
using CybeBexObject = ElteRex.IchMessages.IchMsgBaseContent;

namespace ElteRex.IchMessages
{
    /// <summary>
    /// Header fields shared by every frame. The c-prefixed constants are the JSON key names, used
    /// both when reading and when writing.
    /// </summary>
    public class IchMsgBaseContent
    {
        public const string ctrnid = "trnid";
        public const string cverb = "verb";
        public const string cverbattr = "verbattr";
        public const string cstatus = "status";
        public const string cerror = "error";
        public const string cmessage = "message";

        /// <summary>
        /// The frame classes here neither read this field from JSON nor write it out.
        /// </summary>
        public DateTime c_ts;
        public string trnid;
        public string verb;
        public string verbattr;
        public string status;
        public string error;
        public string message;
    }

    /// <summary>
    /// Adds the authentication and hashing fields. Of these, ha, salt and hashlength feed
    /// MakeGenericHash in the hash service.
    /// </summary>
    public class IchMsgAuthContent : IchMsgBaseContent
    {
        public const string coriginip = "originip";
        public const string cservicename = "servicename";
        public const string cusername = "username";
        public const string cpassword = "password";
        public const string cforusername = "for_username";
        public const string cnewpassword = "newpassword";
        public const string cauthstatus = "authstatus";
        public const string csecuresessionid = "securesessionid";
        public const string cgroupinfo = "groupinfo";
        public const string cuserinfo = "userinfo";
        public const string cha = "ha";
        public const string csalt = "salt";
        public const string chashlength = "hashlength";

        public string origin_ip;
        public string servicename;
        public string username;
        public string password;
        public string for_username;
        public string newpassword;
        public string authstatus;
        public string securesessionid;
        public string groupinfo_json;
        public string userinfo_json;
        public string ha;
        public string salt;
        /// <summary>
        /// Set to 0 when the key is missing, and MakeGenericHash then keeps the full digest.
        /// </summary>
        public int hashlength;
    }

    public class CybeBexBaseFrame
    {
        /// <summary>
        /// Holds the parser for the current message. FromParsedJSON replaces it with the caller's
        /// own instance rather than copying it.
        /// </summary>
        public LightJsmn jsonp;
        /// <summary>
        /// Read only by the base GetContent. The auth frame's SetContent also stores its object
        /// here, so both lookups see the same content.
        /// </summary>
        IchMsgBaseContent content;
        public CybeBexBaseFrame()
        {
            jsonp = new LightJsmn();
        }

        public void SetContent(IchMsgBaseContent content)
        {
            this.content = content;
        }
        
        /// <summary>
        /// Virtual, so a derived frame can point extraction and serialisation at its own content
        /// object.
        /// </summary>
        public virtual IchMsgBaseContent GetContent()
        {
            return content;
        }

        /// <summary>
        /// Creates a content object on first use, then overwrites each header field with whatever
        /// TryGetStringValue returns for that key.
        /// </summary>
        protected virtual void ExtractContent()
        {
            IchMsgBaseContent content = GetContent();
            if (content == null)
            {
                content = new IchMsgBaseContent();
                SetContent(content);
            }
            content.verb = jsonp.TryGetStringValue(CybeBexObject.cverb);
            content.verbattr = jsonp.TryGetStringValue(CybeBexObject.cverbattr);
            content.error = jsonp.TryGetStringValue(CybeBexObject.cerror);
            content.trnid = jsonp.TryGetStringValue(CybeBexObject.ctrnid);
            content.message = jsonp.TryGetStringValue(CybeBexObject.cmessage);
            content.status = jsonp.TryGetStringValue(CybeBexObject.cstatus);
        }

        /// <summary>
        /// Returns false and leaves the content unchanged when the parser reports anything other
        /// than success. On success it refreshes the content.
        /// </summary>
        protected bool Parse(string jsonMsg)
        {
            LightJsmn.jsmnerr_t ret = jsonp.Parse(jsonMsg);
            if (ret != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
            {
                return false;
            }
            ExtractContent();
            return true;
        }
        public virtual bool FromJSONMessage(string jsonMsg) 
		{
            return Parse(jsonMsg);
        }
        public virtual void FromParsedJSON(LightJsmn parsedJson)
        {
            // Nothing is parsed here; the given parser is kept by reference and read straight away
            // by ExtractContent.
            jsonp = parsedJson;
            ExtractContent();
        }

        /// <summary>
        /// Writes the six header fields as JSON members with no braces, passing s through as the
        /// format argument. The first AddTextField call passes false and the rest pass true. The
        /// auth override appends a comma itself and then starts again with false.
        /// </summary>
        public virtual string ToStringJSONOnlyHeaders(string s)
        {
            string outs = "";
            LightJsmn.AddTextField(false, ref outs, CybeBexObject.ctrnid, GetContent().trnid, s);
            LightJsmn.AddTextField(true, ref outs, CybeBexObject.cverb, GetContent().verb, s);
            LightJsmn.AddTextField(true, ref outs, CybeBexObject.cverbattr, GetContent().verbattr, s);
            LightJsmn.AddTextField(true, ref outs, CybeBexObject.cstatus, GetContent().status, s);
            LightJsmn.AddTextField(true, ref outs, CybeBexObject.cerror, GetContent().error, s);
            LightJsmn.AddTextField(true, ref outs, CybeBexObject.cmessage, GetContent().message, s);
            return outs;
        }

        /// <summary>
        /// Empty in the base frame, so ToStringJSON there yields only the header fields.
        /// </summary>
        public virtual string ToStringJSONOnlyData(string s)
        {
            string outs = "";
            return outs;
        }

        /// <summary>
        /// Calls the virtual parts, so a derived frame's extra fields land inside the same braces.
        /// This overload passes a null format.
        /// </summary>
        public string ToStringJSON()
        {
            string outs = "{";
            outs += ToStringJSONOnlyHeaders(null);
            outs += ToStringJSONOnlyData(null);
            outs += "}";
            return outs;
        }
        public string ToStringJSON(string sformat)
        {
            string outs = "{";
            outs += ToStringJSONOnlyHeaders(sformat);
            outs += ToStringJSONOnlyData(sformat);
            outs += "}";
            return outs;
        }
    }

    public class CybeBexAuthFrame : CybeBexBaseFrame
    {
        /// <summary>
        /// Created with the frame, so the null branch in ExtractContent runs only after Content has
        /// been set to null.
        /// </summary>
        public IchMsgAuthContent Content = new IchMsgAuthContent();

        public CybeBexAuthFrame() : base() 
        {
        }

        /// <summary>
        /// Parses immediately, but a failed parse is not reported and leaves Content as newly
        /// created.
        /// </summary>
        public CybeBexAuthFrame(string fromJsonMessage) : base()
        {
            FromJSONMessage(fromJsonMessage);
        }

        public override IchMsgBaseContent GetContent()
        {
            return Content;
        }

        /// <summary>
        /// An overload rather than an override: it updates both the typed Content field and the
        /// base field, so either lookup returns the same object.
        /// </summary>
        public void SetContent(IchMsgAuthContent newContent)
        {
            Content = newContent;
            base.SetContent(Content);
        }

        /// <summary>
        /// The cast holds because GetContent returns Content. Base extraction runs first and fills
        /// the header fields of this same object, then the auth keys are read, with hashlength
        /// defaulting to 0.
        /// </summary>
        protected override void ExtractContent()
        {
            IchMsgAuthContent content = (IchMsgAuthContent)GetContent();
            if (content == null)
            {
                content = new IchMsgAuthContent();
                SetContent(content);
            }
            base.ExtractContent();
            content.origin_ip = jsonp.TryGetStringValue(IchMsgAuthContent.coriginip);
            content.servicename = jsonp.TryGetStringValue(IchMsgAuthContent.cservicename);
            content.username = jsonp.TryGetStringValue(IchMsgAuthContent.cusername);
            content.password = jsonp.TryGetStringValue(IchMsgAuthContent.cpassword);
            content.for_username = jsonp.TryGetStringValue(IchMsgAuthContent.cforusername);
            content.newpassword = jsonp.TryGetStringValue(IchMsgAuthContent.cnewpassword);
            content.authstatus = jsonp.TryGetStringValue(IchMsgAuthContent.cauthstatus);
            content.securesessionid = jsonp.TryGetStringValue(IchMsgAuthContent.csecuresessionid);
            content.groupinfo_json = jsonp.TryGetStringValue(IchMsgAuthContent.cgroupinfo);
            content.userinfo_json = jsonp.TryGetStringValue(IchMsgAuthContent.cuserinfo);
            content.ha = jsonp.TryGetStringValue(IchMsgAuthContent.cha);
            content.salt = jsonp.TryGetStringValue(IchMsgAuthContent.csalt);
            content.hashlength = jsonp.TryGetIntValue(IchMsgAuthContent.chashlength, 0);
        }

        public override bool FromJSONMessage(string jsonMsg) 
		{
            bool ret = Parse(jsonMsg);
            if (!ret)
                return ret;
            ExtractContent();
            return ret;
        }

        /// <summary>
        /// Continues the base header list after a comma. The auth string fields are always written
        /// through AddTextField. userinfo and groupinfo are added only when non-empty:
        /// userinfo_json goes in verbatim as a raw JSON value, and groupinfo_json goes inside
        /// quotes as a string.
        /// </summary>
        public override string ToStringJSONOnlyHeaders(string s)
        {
            string outs = base.ToStringJSONOnlyHeaders(s);
            outs += ",";
            LightJsmn.AddTextField(false, ref outs, IchMsgAuthContent.coriginip, Content.origin_ip, s);
            LightJsmn.AddTextField(true, ref outs, IchMsgAuthContent.cservicename, Content.servicename, s);
            LightJsmn.AddTextField(true, ref outs, IchMsgAuthContent.cusername, Content.username, s);
            LightJsmn.AddTextField(true, ref outs, IchMsgAuthContent.cpassword, Content.password, s);
            LightJsmn.AddTextField(true, ref outs, IchMsgAuthContent.cforusername, Content.for_username, s);
            LightJsmn.AddTextField(true, ref outs, IchMsgAuthContent.cnewpassword, Content.newpassword, s);
            LightJsmn.AddTextField(true, ref outs, IchMsgAuthContent.cauthstatus, Content.authstatus, s);
            LightJsmn.AddTextField(true, ref outs, IchMsgAuthContent.csecuresessionid, Content.securesessionid, s);
            if (!string.IsNullOrEmpty(Content.userinfo_json))
            {
                outs += ",\"" + IchMsgAuthContent.cuserinfo + "\":" + Content.userinfo_json;
            }
            if (!string.IsNullOrEmpty(Content.groupinfo_json))
            {
                outs += ",\"" + IchMsgAuthContent.cgroupinfo + "\":\"" + Content.groupinfo_json + "\"";
            }
            return outs;
        }

        /// <summary>
        /// Adds nothing beyond the base, which returns an empty string.
        /// </summary>
        public override string ToStringJSONOnlyData(string s)
        {
            string outs = base.ToStringJSONOnlyData(s);
            return outs;
        }
    }
}
