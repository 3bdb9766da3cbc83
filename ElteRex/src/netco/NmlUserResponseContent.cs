/*
 * Holds dotted key paths for the get-user response. The user and group fields sit under
 * "action.data.", and the hash algorithm and salt settings sit under "action.um_settings". The
 * field values are inherited from the base class and filled in by NmlUserResponseFrame.
 */
namespace netco
{
    public class NmlUserResponseContent : ElteRex.NorviniaAuth.AuthGetUserRespContentBase
    {
		public const string cread = "action.data.";
		
		/// <summary>
		/// Each user path adds a field name to cread, so c_u_id becomes "action.data._id".
		/// </summary>
		public const string c_u_id = cread + "_id";
		public const string c_u_username = cread + "username";
		public const string c_u_password = cread + "user_password";
		public const string c_u_password_hash = cread + "user_password_hash";
		public const string c_u_password_device_hash = cread + "user_password_device_hash";
		public const string c_u_firstname = cread + "user_firstname";
		public const string c_u_lastname = cread + "user_lastname";
		public const string c_u_tmo_session = cread + "user_tmo_session_s";
        public const string c_u_url_landing = cread + "user_url_landing";
        public const string c_u_url_last = cread + "user_url_last";

        // User group
		public const string c_ugrp = cread + "group";
		public const string c_ugrp_id = c_ugrp + "._id";
		public const string c_ugrp_uiname = c_ugrp + ".grp_ui_name";
		public const string c_ugrp_is_admin = c_ugrp + ".grp_is_admin";

		/// <summary>
		/// This prefix does not start with cread, so these settings are read from outside the data
		/// object.
		/// </summary>
		public const string c_um_settings = "action.um_settings";
        public const string c_um_hash_alg = c_um_settings + ".um_hash_alg";
        public const string c_um_salt = c_um_settings + ".um_salt";
        public const string c_um_netco_hash_alg = c_um_settings + ".um_netco_hash_alg";
        public const string c_um_netco_salt = c_um_settings + ".um_netco_salt";


        public NmlUserResponseContent() 
		{
		}
	}
}
