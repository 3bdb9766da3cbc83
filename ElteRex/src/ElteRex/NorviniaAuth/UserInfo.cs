using Norvinia.Protocol;

namespace ElteRex.NorviniaAuth
{
    /// <summary>
    /// A user as the NML user backend describes it (IAuthFrame.GetUserInfo).
    /// </summary>
    public class UserInfo
    {
        public int id;
        public string username;
        public string password;
        public string password_hash;
        public string firstname;
        public string lastname;
        public string group;
        public string group_is_admin;
        public int tmo_session_s;
        public string url_landing;
        public string url_last;
        public string um_hash_alg;
        public string um_salt;
        public string um_netco_hash_alg;
        public string um_netco_salt;

        /// <summary>The user as a JSON object, without password, hash and salts; s: layout text put before each field.</summary>
        public string ToJSONString(string s)
        {
            string outs = "{";
            LightJsmn.AddIntField(false, ref outs, "_id", id, s);
            LightJsmn.AddTextField(true, ref outs, "username", username, s);
            LightJsmn.AddTextField(true, ref outs, "user_firstname", firstname, s);
            LightJsmn.AddTextField(true, ref outs, "user_lastname", lastname, s);
            LightJsmn.AddIntField(true, ref outs, "user_tmo_session_s", tmo_session_s, s);
            LightJsmn.AddTextField(true, ref outs, "user_url_landing", url_landing, s);
            LightJsmn.AddTextField(true, ref outs, "user_url_last", url_last, s);
            return outs + "}";
        }
    }
}
