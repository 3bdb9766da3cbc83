namespace ElteRex.NorviniaAuth
{
    /// <summary>
    /// Fields of an NML answer to the change-user call (NmlUpdateResponseFrame.ExtractContent fills them).
    /// </summary>
    public class AuthUpdateUserRespContentBase
    {
        public string status;
        public string error;
        public string read;

        public int user_id;
        public string user_username;
        public string user_password;
        public string user_password_hash;
        public string user_firstname;
        public string user_lastname;
        public string user_group;
        public int user_tmo_session_s;
        public string user_url_landing;
        public string user_url_last;
    }

    /// <summary>
    /// Fields of an NML answer to the user-list call (NmlUserResponseFrame.ExtractContent fills them):
    /// those of the change-user answer, the user's group and the hash settings.
    /// </summary>
    public class AuthGetUserRespContentBase : AuthUpdateUserRespContentBase
    {
        public string user_group_id;
        public string user_group_is_admin;

        public string um_hash_alg;
        public string um_salt;
        public string um_netco_hash_alg;
        public string um_netco_salt;
    }
}
