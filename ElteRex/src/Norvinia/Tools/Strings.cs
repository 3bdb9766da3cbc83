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
            public const string key_read = netco.NmlUserResponseContent.cread;
            public const string key_user_id = netco.NmlUserResponseContent.c_u_id;
            public const string key_username = netco.NmlUserResponseContent.c_u_username;
            public const string key_password = netco.NmlUserResponseContent.c_u_password;
            public const string key_password_hash = netco.NmlUserResponseContent.c_u_password_hash;
            public const string key_firstname = netco.NmlUserResponseContent.c_u_firstname;
            public const string key_lastname = netco.NmlUserResponseContent.c_u_lastname;
            public const string key_tmo_session = netco.NmlUserResponseContent.c_u_tmo_session;
            public const string key_url_landing = netco.NmlUserResponseContent.c_u_url_landing;
            public const string key_url_last = netco.NmlUserResponseContent.c_u_url_last;
            public const string key_group = netco.NmlUserResponseContent.c_ugrp;
            public const string key_group_id = netco.NmlUserResponseContent.c_ugrp_id;
            public const string key_group_is_admin = netco.NmlUserResponseContent.c_ugrp_is_admin;
            public const string key_um_hash_alg = netco.NmlUserResponseContent.c_um_hash_alg;
            public const string key_um_salt = netco.NmlUserResponseContent.c_um_salt;
            public const string key_um_netco_hash_alg = netco.NmlUserResponseContent.c_um_netco_hash_alg;
            public const string key_um_netco_salt = netco.NmlUserResponseContent.c_um_netco_salt;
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
