namespace Norvinia.Tools
{
    /// <summary>
    /// String table of the NML frames and of the Protector (keys are the NmlUserResponseContent paths).
    /// </summary>
    public static class Strings
    {
        public static class common
        {
            public const string CONST_EMPTY_ = "";
            public const string json_delim_open = "[";
            public const string json_delim_close = "]";
        }

        public static class nmlframe
        {
            public const string key_status = "status";
            public const string key_error = "error";
            public const string key_read = "action.data.";
            public const string key_user_id = key_read + "_id";
            public const string key_username = key_read + "username";
            public const string key_password = key_read + "user_password";
            public const string key_password_hash = key_read + "user_password_hash";
            public const string key_firstname = key_read + "user_firstname";
            public const string key_lastname = key_read + "user_lastname";
            public const string key_tmo_session = key_read + "user_tmo_session_s";
            public const string key_url_landing = key_read + "user_url_landing";
            public const string key_url_last = key_read + "user_url_last";
            public const string key_group = key_read + "group";
            public const string key_group_id = key_group + "._id";
            public const string key_group_is_admin = key_group + ".grp_is_admin";
            public const string key_um_hash_alg = "action.um_settings.um_hash_alg";
            public const string key_um_salt = "action.um_settings.um_salt";
            public const string key_um_netco_hash_alg = "action.um_settings.um_netco_hash_alg";
            public const string key_um_netco_salt = "action.um_settings.um_netco_salt";
            public const string json_open = "{";
            public const string json_close = "}";
            public const string ucrespf = "{";
            public const string ucrespc = "}";
        }

        public static class frNmlUserResponse
        {
            public const string request_template = "username={0}&";
            public const string parse_debug = "NML userlist answer without [ ], length ";
        }

        public static class frNmlUpdateResponse
        {
            public const string request_template = "username={0}&verb={1}&pass_hash={2}&";
            public const string request_template_1 = "username={0}&verb={1}&";
            public const string parse_debug = "NML change_user answer without [ ], length ";
        }

        public static class protector
        {
            public const string key_encoding = "windows-1251";
            public const string err_data_length = "Protector: wrong data length";
            public const string err_crc = "Protector: CRC error";
            public const string err_decompress = "Protector: decompression error";
        }
    }
}
