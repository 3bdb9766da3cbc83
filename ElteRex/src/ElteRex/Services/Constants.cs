namespace ElteRex.Services
{
    /// <summary>
    /// Keys and values of the HostShell services (proxy route, decryption, session state).
    /// </summary>
    public static class Constants
    {
        public const string EMPTY = "";
        public const string SUCCESS = "ok";
        public const string TRNID = "trnid";
        public const string GID = "gid";
        public const string APP_JSON = "application/json; charset=utf-8";
        public const string LEGACY_ENCODING = "windows-1251";

        // HttpContext.Items keys: the parsed JSON body (VerbAPIMapper stores it under "json"),
        // the chosen decryption, and the target backend of the proxy route (HostShell's middleware
        // sets Items["Protocol"] from the query field ?Protocol=<backend>)
        public const string JSON_BODY_KEY = "json";
        public const string BACKEND_NAME_KEY = "backend";
        public const string VERB_PROPERTY_KEY = "Protocol";

        // decryptions (DecryptFile)
        public const string BACKEND_NAME_DECRYPT = "decrypt";
        public const string BACKEND_NAME_DEFAULT = "default";
        public const string BACKEND_NAME_OPTIONSDB = "optionsdb";

        // a Backends entry with this Host or Scheme is served in this process
        public const string BACKEND_NAME_LOCAL = "local";

        // ThisService key holding the name of this platform service, and its default
        public const string BACKEND_NAME_ICH = "PlatformService";
        public const string BACKEND_NAME_ICH_DEFAULT = "ich";

        public const string VERB_STATE_QUERRY = "getstate";
        public const string PROCESS_NAME_ERR = "process name not configured: set ThisService:ProcessName or start with --process <name>";
    }

    /// <summary>
    /// The names IchOperations uses; values shared with Constants are the same values (DecryptFile reads them there).
    /// </summary>
    public static class Consts
    {
        public const string NETCO_BACKEND_BODY = Constants.JSON_BODY_KEY;
        public const string NETCO_BACKEND = Constants.BACKEND_NAME_KEY;
        public const string MAKE_DECFILE = Constants.BACKEND_NAME_DECRYPT;
        public const string MAKE_SAXDFILE = Constants.BACKEND_NAME_DEFAULT;
        public const string MAKE_CSFFILE = Constants.BACKEND_NAME_OPTIONSDB;
        public const string MSG_STATUS_OK = Constants.SUCCESS;
        public const string APP_JSON = Constants.APP_JSON;

        public const string BACK_ICH_VERB = "ich_verb";
        public const string MAKE_PWDHASH = "makepwdhash";
        public const string VERBATTR_USEHASH = "makepwdhashstd";
        public const string VERB_UNDEFINED = "undefined";
        public const string HASH_COMPUTATION_ERROR = "HASH COMPUTATION ERROR: EMPTY JSON CONTENT";
        public const string DBG = "/makeHash";
        public const string COMPRESSED = "hash: ";
    }
}
