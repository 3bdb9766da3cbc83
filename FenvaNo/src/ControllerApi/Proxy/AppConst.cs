namespace ControllerApi.Proxy
{
    /// <summary>
    /// Request item keys, query keys and answer fields of the controller route.
    /// </summary>
    public static class AppConst
    {
        public const string Key_SrcApp = "src";
        public const string Key_DstApp = "dst";
        public const string Key_NctpTurnAsk = "atrn";
        public const string Key_NctpTurnIs = "itrn";
        public const string Key_SrcFunc = "sfunc";
        public const string Key_DstFile = "dfile";
        public const string Q_ACTION = "verb";
        public const string ACTION_EXECUTE = "apicall";
        public const string NETCO_INVOKE_STATUS = "status";
        public const string Key_BodyAsJson = "json";
        public const string Key_BodyAltPost = "body";
        public const string Key_ActionVerb = "verb";
        public const string Key_BodyIsJsonChecked = "bodyIsJsonChecked";
        public const string Key_ProcessName = "processName";
        public const string Key_ProcessBaseName = "processBaseName";
        public const string Key_VersionString = "applicationVersion";
        public const string Key_Logid = "TraceId";
        public const string SvcKey_ControllerApi = "ControllerApi";
        public const string Role_ControllerApi = "controller api: ";
        public const string BECAUSE_NOT_MACHED_TO_MEMBER_APP_ID = "the destination '";
        public const string BECAUSE_NOT_MACHED_TO_MEMBER_APP_ID2 = "' is not this member's app id";
        public const string BAD_REQUEST_INVALID_VERB_API = "API not found.";
        public const string BAD_REQUEST_INVALID_VERB_API_END = "";
        public const string ContentType_JSON = "application/json; charset=utf-8";
        public const string HeaderKey_NetcoInvokeId = "dfunc";
        public const string HeaderKey_NetcoStatus = "status";
        public const string HeaderKey_NetcoErrorMessage = "error";
        public const string HeaderKey_NetcoStatusMsg = "message";
        public const string HeaderKey_NetcoSentAt = "timestamp";
        public const string HeaderKey_NetcoLogid = "traceId";
        public const string status_OK = "OK";
        public const string status_NG = "error";
        public const string ERR_MSG_PLEASE_CHK_SRC_LOG = "please check the log of the source";
        public const string FMT_DATETIME_LOG = "yyyy-MM-dd HH:mm:ss";
    }
}
