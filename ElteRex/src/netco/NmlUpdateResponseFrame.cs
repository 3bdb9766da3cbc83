/*
 * Wraps the JSON reply to an update request. Parse can strip outer delimiters before handing the
 * text to the LightJsmn parser, and ExtractContent then copies a fixed set of keys into Content.
 * FromJSONMessage runs these two steps in that order, while FromParsedJSON takes a parser that has
 * already been filled and only extracts. GetUserInfo, GetStatus and GetError read back from
 * Content. On output, only an empty JSON frame is produced.
 */
using Norvinia.Tools;
using Norvinia.Diagnostics;
using ElteRex.NorviniaAuth;
using Norvinia.Protocol;

namespace netco
{
    public class NmlUpdateResponseFrame : IAuthFrame
    {
        /// <summary>
        /// The parser state that ExtractContent reads from. FromParsedJSON replaces it with the
        /// caller's instance.
        /// </summary>
        public LightJsmn jsonp;


        public override string GetRequestTemplate(int index)
        {
            string req = Strings.common.CONST_EMPTY_;

            // Index 1 picks request_template_1, and any other index picks request_template.
            if (index == 1)
            {
                req = Strings.frNmlUpdateResponse.request_template_1;
            }
            else
            {
                req = Strings.frNmlUpdateResponse.request_template;
            }
            return req;
        }

        /// <summary>
        /// Created when the frame is created, so it exists even when parsing fails.
        /// </summary>
        public NmlUpdateResponseContent Content = new NmlUpdateResponseContent();

        public NmlUpdateResponseFrame()
        {
            jsonp = new LightJsmn();
        }

        /// <summary>
        /// The result of FromJSONMessage is not checked. On a parse failure the frame keeps a
        /// Content with default values.
        /// </summary>
        public NmlUpdateResponseFrame(string fromJsonMessage)
        {
            jsonp = new LightJsmn();
            FromJSONMessage(fromJsonMessage);
        }


        public NmlUpdateResponseContent GetContent()
        {
            return Content;
        }


        public void SetContent(NmlUpdateResponseContent newContent)
        {
            Content = newContent;
        }



        // Implementation of the IAuthFrame
        public override UserInfo GetUserInfo()
        {
            UserInfo newui = new UserInfo();

            // Copies whatever Content holds. ExtractContent in this class fills only id, username
            // and password hash among these fields, so the others keep their earlier values.
            newui.id = Content.user_id;
            newui.username = Content.user_username;
            newui.password = Content.user_password;
            newui.password_hash = Content.user_password_hash;
            newui.firstname = Content.user_firstname;
            newui.lastname = Content.user_lastname;
            newui.group = Content.user_group;
            newui.tmo_session_s = Content.user_tmo_session_s;
            newui.url_landing = Content.user_url_landing;
            newui.url_last = Content.user_url_last;
            return newui;
        }


        // Implementation of the IAuthFrame
        public override string GetStatus()
        {
            return Content.status;
        }


        // Implementation of the IAuthFrame
        public override string GetError()
        {
            return Content.error;
        }


        // Protected methods

        protected bool Parse(string jsonMsg)
        {
            // If the json message has delimitters on the beginning and the end
            if (jsonMsg.IndexOf(Strings.common.json_delim_open) == 0)
            {
                // Takes the text from index 1 up to the last close delimiter, which assumes the
                // open delimiter is one character long. If there is no close delimiter,
                // LastIndexOf returns -1 and Substring throws.
                int offs = jsonMsg.LastIndexOf(Strings.common.json_delim_close);
                jsonMsg = jsonMsg.Substring(1, offs - 1);

                Trace.Debug(Strings.frNmlUpdateResponse.parse_debug + jsonMsg.Length);
            }

            LightJsmn.jsmnerr_t res = jsonp.Parse(jsonMsg);
            // Any parser result other than JSMN_SUCCESS makes Parse return false, and no content
            // is extracted.
            if (res != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
            {
                return false;
            }
            return true;
        }

        protected void ExtractContent()
        {
            NmlUpdateResponseContent co = GetContent();

            co.status = jsonp.TryGetStringValue(Strings.nmlframe.key_status);
            co.error = jsonp.TryGetStringValue(Strings.nmlframe.key_error);

            co.read = jsonp.TryGetStringValue(Strings.nmlframe.key_read);

            // The user ID defaults to 0 when the key is missing or not an int.
            co.user_id = jsonp.TryGetIntValue(Strings.nmlframe.key_user_id, 0);
            co.user_username = jsonp.TryGetStringValue(Strings.nmlframe.key_username);

            co.user_password_hash = jsonp.TryGetStringValue(Strings.nmlframe.key_password_hash);
            // Status is lowercased last, so callers compare it against lowercase values.
            co.status = co.status.ToLower();
        }



        // Implementation of the IJsonable
        public override bool FromJSONMessage(string jsonMsg)
        {
            bool result = Parse(jsonMsg);
            if (!result)
            {
                return result;
            }

            // ExtractContent runs only after a successful parse, so a failed message leaves
            // Content unchanged.
            ExtractContent();

            return result;
        }


        // Implementation of the IJsonable
        public override void FromParsedJSON(LightJsmn parsedJson)
        {
            // Skips Parse completely, so the delimiter stripping does not happen on this path.
            jsonp = parsedJson;
            ExtractContent();
        }



        // Implementation of the IJsonable
        public override string ToStringJSONOnlyHeaders(string s)
        {
            // No header fields are written.
            string ret = Strings.common.CONST_EMPTY_;
            return ret;
        }


        // Implementation of the IJsonable
        public override string ToStringJSON()
        {
            // The output is just the open and close markers around the empty header string.
            string ret = Strings.nmlframe.json_open;
            ret += ToStringJSONOnlyHeaders(null);
            ret += Strings.nmlframe.json_close;
            return ret;
        }
    }
}
