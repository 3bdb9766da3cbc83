/*
 * Wraps the JSON reply to a get-user request. Parse removes optional outer delimiters and fills
 * the LightJsmn parser, and ExtractContent then copies user, group and hash setting keys into
 * Content. FromJSONMessage runs parse and then extract, and FromParsedJSON takes a parser that has
 * already been filled and only extracts. GetUserInfo maps Content into a UserInfo, including the
 * group admin flag and both hash algorithm and salt pairs. ToStringUserInfo writes a subset of
 * Content back out as JSON, and ToStringJSON produces an empty frame.
 */
using Norvinia.Tools;
using Norvinia.Diagnostics;
using ElteRex.NorviniaAuth;
using Norvinia.Protocol;

namespace netco
{
    public class NmlUserResponseFrame : IAuthFrame
    {
        /// <summary>
        /// The parser state that ExtractContent reads from. FromParsedJSON replaces it with the
        /// caller's instance.
        /// </summary>
        public LightJsmn jsonp;


        public override string GetRequestTemplate(int index)
        {
            string req = Strings.common.CONST_EMPTY_;

            // Both branches return request_template, so the index does not change the result.
            if (index == 1)
            {
                req = Strings.frNmlUserResponse.request_template;
            }
            else
            {
                req = Strings.frNmlUserResponse.request_template;
            }
            return req;
        }

        /// <summary>
        /// Created when the frame is created, so the getters work even if parsing never succeeds.
        /// </summary>
        public NmlUserResponseContent Content = new NmlUserResponseContent();

        public NmlUserResponseFrame()
        {
            jsonp = new LightJsmn();
        }

        /// <summary>
        /// The parse result is ignored. If the message is invalid, Content stays at its defaults.
        /// </summary>
        public NmlUserResponseFrame(string fromJsonMessage)
        {
            jsonp = new LightJsmn();
            FromJSONMessage(fromJsonMessage);
        }


        public NmlUserResponseContent GetContent()
        {
            return Content;
        }


        public void SetContent(NmlUserResponseContent newContent)
        {
            Content = newContent;
        }



        // Implementation of the IAuthFrame
        public override UserInfo GetUserInfo()
        {
            UserInfo newui = new UserInfo();

            // Copies every field that ExtractContent fills except read and user_group_id, along
            // with the password and hash settings. For this reason UserInfo carries secret values
            // such as the password hash and the salts.
            newui.id = Content.user_id;
            newui.username = Content.user_username;
            newui.password = Content.user_password;
            newui.password_hash = Content.user_password_hash;
            newui.firstname = Content.user_firstname;
            newui.lastname = Content.user_lastname;
            newui.group = Content.user_group;
            newui.group_is_admin = Content.user_group_is_admin;
            newui.tmo_session_s = Content.user_tmo_session_s;
            newui.url_landing = Content.user_url_landing;
            newui.url_last = Content.user_url_last;
            
            newui.um_hash_alg = Content.um_hash_alg;
            newui.um_salt = Content.um_salt;

            newui.um_netco_hash_alg = Content.um_netco_hash_alg;
            newui.um_netco_salt = Content.um_netco_salt;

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
                // Keeps the text from index 1 up to the last close delimiter, which assumes a
                // one-character open delimiter. If the close delimiter is missing, offs is -1 and
                // Substring throws.
                int offs = jsonMsg.LastIndexOf(Strings.common.json_delim_close);
                jsonMsg = jsonMsg.Substring(1, offs - 1);

                Trace.Debug(Strings.frNmlUserResponse.parse_debug + jsonMsg.Length);
            }

            LightJsmn.jsmnerr_t res = jsonp.Parse(jsonMsg);
            // A parse failure returns false before any content is touched.
            if (res != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
            {
                return false;
            }
            return true;
        }

        protected void ExtractContent()
        {
            NmlUserResponseContent co = GetContent();

            co.status = jsonp.TryGetStringValue(Strings.nmlframe.key_status);
            co.error = jsonp.TryGetStringValue(Strings.nmlframe.key_error);

            co.read = jsonp.TryGetStringValue(Strings.nmlframe.key_read);

            // The user ID defaults to 0 when the key is absent or not an int.
            co.user_id = jsonp.TryGetIntValue(Strings.nmlframe.key_user_id, 0);
            co.user_username = jsonp.TryGetStringValue(Strings.nmlframe.key_username);

            co.user_password = jsonp.TryGetStringValue(Strings.nmlframe.key_password);
            co.user_password_hash = jsonp.TryGetStringValue(Strings.nmlframe.key_password_hash);

            co.user_firstname = jsonp.TryGetStringValue(Strings.nmlframe.key_firstname);
            co.user_lastname = jsonp.TryGetStringValue(Strings.nmlframe.key_lastname);

            // The session timeout defaults to 600 when the key is absent or not an int.
            co.user_tmo_session_s = jsonp.TryGetIntValue(Strings.nmlframe.key_tmo_session, 600);

            co.user_url_landing = jsonp.TryGetStringValue(Strings.nmlframe.key_url_landing);
            co.user_url_last = jsonp.TryGetStringValue(Strings.nmlframe.key_url_last);

            co.user_group = jsonp.TryGetStringValue(Strings.nmlframe.key_group);
            co.user_group_id = jsonp.TryGetStringValue(Strings.nmlframe.key_group_id);
            // The admin flag is read as a string, not as a boolean.
            co.user_group_is_admin = jsonp.TryGetStringValue(Strings.nmlframe.key_group_is_admin);

            // The hash settings are read from the separate um_settings keys and are later passed
            // through GetUserInfo.
            co.um_hash_alg = jsonp.TryGetStringValue(Strings.nmlframe.key_um_hash_alg);
            co.um_salt = jsonp.TryGetStringValue(Strings.nmlframe.key_um_salt);

            co.um_netco_hash_alg = jsonp.TryGetStringValue(Strings.nmlframe.key_um_netco_hash_alg);
            co.um_netco_salt = jsonp.TryGetStringValue(Strings.nmlframe.key_um_netco_salt);

            // Status is lowercased last, so it is compared in lowercase.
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

            // Extraction runs only after a successful parse, so a failed message leaves Content as
            // it was.
            ExtractContent();

            return result;
        }


        // Implementation of the IJsonable
        public override void FromParsedJSON(LightJsmn parsedJson)
        {
            // Skips Parse, so the delimiter stripping is not applied on this path.
            jsonp = parsedJson;
            ExtractContent();
        }


        /// <summary>
        /// Builds a JSON object from ucrespf and ucrespc with seven Content fields, and the key
        /// names are made by removing key_read from each full key. The password, hash, group and
        /// hash settings are left out. The first field is added with false and the rest with true,
        /// and s is passed through to every call.
        /// </summary>
        public string ToStringUserInfo(string s)
        {
            string ret = Strings.nmlframe.ucrespf;

            // Replace removes every occurrence of key_read in the key, not only a leading one.
            LightJsmn.AddIntField(false, ref ret, Strings.nmlframe.key_user_id.Replace(Strings.nmlframe.key_read, Strings.common.CONST_EMPTY_),
                Content.user_id, s);
            LightJsmn.AddTextField(true, ref ret, Strings.nmlframe.key_username.Replace(Strings.nmlframe.key_read, Strings.common.CONST_EMPTY_),
                Content.user_username, s, true);

            LightJsmn.AddTextField(true, ref ret, Strings.nmlframe.key_firstname.Replace(Strings.nmlframe.key_read, Strings.common.CONST_EMPTY_),
                Content.user_firstname, s, true);
            LightJsmn.AddTextField(true, ref ret, Strings.nmlframe.key_lastname.Replace(Strings.nmlframe.key_read, Strings.common.CONST_EMPTY_),
               Content.user_lastname, s, true);

            LightJsmn.AddIntField(true, ref ret, Strings.nmlframe.key_tmo_session.Replace(Strings.nmlframe.key_read, Strings.common.CONST_EMPTY_),
                Content.user_tmo_session_s, s);

            LightJsmn.AddTextField(true, ref ret, Strings.nmlframe.key_url_landing.Replace(Strings.nmlframe.key_read, Strings.common.CONST_EMPTY_),
                Content.user_url_landing, s, true);
            LightJsmn.AddTextField(true, ref ret, Strings.nmlframe.key_url_last.Replace(Strings.nmlframe.key_read, Strings.common.CONST_EMPTY_),
               Content.user_url_last, s, true);

            ret += Strings.nmlframe.ucrespc;

            return ret;
        }


        // Implementation of the IJsonable
        public override string ToStringJSONOnlyHeaders(string s)
        {
            // No header fields are produced.
            string ret = Strings.common.CONST_EMPTY_;
            return ret;
        }


        // Implementation of the IJsonable
        public override string ToStringJSON()
        {
            // The result is just the open and close markers around the empty header string, and no
            // user fields are included.
            string ret = Strings.nmlframe.json_open;
            
            ret += ToStringJSONOnlyHeaders(null);

            ret += Strings.nmlframe.json_close;

            return ret;
        }
    }
}
