using FenvaNo.Messages;

namespace ElteRex.fa
{
    /// <summary>
    /// HostShell's string table (Authenticate, ProxyForwarder); where ChangePwd.cs has the same text in plain
    /// form, the value is that one.
    /// </summary>
    public static class fm
    {
        public static string E() => "";
        public static string G() => NetcoConsts.HttpClientName;
        public static string o() => "POST";
        public static string Ed() => "x-ich-method";
        public static string Fo() => "Transfer-Encoding";
        public static string FP() => "Bad gateway: ";
        public static string dp() => ElteRex.Services.Constants.JSON_BODY_KEY;
        public static string ds() => "application/json";
        public static string bM() => NetcoConsts.HttpJsonContentType;

        // request
        public static string EE() => "expected a JSON body {\"username\",\"password\",\"servicename\",\"originip\",\"trnid\",\"verbattr\"}";
        public static string cK() => NetcoConsts.CfgNamePlatformService;
        public static string Ee() => NetcoConsts.CfgNamePlatformServiceDefaultVal;
        public static string bb() => "username";
        public static string dF() => "password";
        public static string de() => "servicename";
        public static string dE() => NetcoConsts.OriginIpMsgPropName;
        public static string bg() => NetcoConsts.TrnIdMsgPropName;
        public static string bf() => NetcoConsts.NmlVerbAttrName;

        // traces
        public static string EF() => NetcoConsts.ReqIchGuid;
        public static string Ef() => "api_version=";
        public static string EG() => " username ";
        public static string Eg() => " servicename=";
        public static string EH() => " origin_ip=";
        public static string bK() => "";
        public static string EJ() => "forward to IchGroup ";
        public static string EK() => "IchGroup forward error: ";
        public static string Ek() => "IchGroup forward error: ";
        public static string Ej() => "{}";

        // IchGroup: ThisService key of the URL the whole request is forwarded to, and its "off" value
        public static string EI() => "IchGroup";
        public static string Ei() => "none";

        // answer
        public static string Eh() => ApiMessages.IchParamInvalidUsernameError;
        public static string bQ() => "authenticateuser";
        public static string bG() => ApiMessages.NmlStatusError;
        public static string bL() => ApiMessages.NmlStatusSuccess;
        public static string ET() => ApiMessages.IchParamErrorChangePassword;
        public static string eD() => "user authenticated on ";

        // NML backend
        public static string EL() => NetcoConsts.NmlBackend__Host__ServiceName;
        public static string El() => NetcoConsts.NmlBackend__Host__DefaultServiceName;
        public static string EM() => "NML BACKEND ENDPOINT: ";
        public static string Em() => " - not exists";
        public static string EN() => " NOT EXISTS";
        public static string En() => "NML userlist call ERROR: ";
        public static string EO() => "NML userlist call ERROR: ";
        public static string Eo() => "NML answer length ";
        public static string EP() => "NML userlist answer parsing error";
        public static string Ep() => "NML userlist asnwer parsing error";
        public static string EQ() => "NML userlist command returns: ";
        public static string Eq() => ", ";
        public static string ER() => "NML userlist command returns: ";
        public static string Er() => "NML returns username ";
        public static string ES() => " does not equal to username specified ";
        public static string Es() => "";
        public static string Et() => "password_hash len=";
        public static string EU() => " recalculated len=";
        public static string Eu() => "password from user ";
        public static string EV() => "authenticated user ";
        public static string Ev() => " session id length ";
        public static string EW() => "\\";
        public static string Ew() => "\\\\";
        public static string EX() => "'";
        public static string Ex() => "\\'";
        public static string EY() => "\"";
        public static string Ey() => "\\\"";
        // user-list body: JSON (Authenticate encodes the name with JsonEncodedText and sends it as ds())
        public static string EZ() => "{\"username\":\"";
        public static string Ez() => "\"}";
        public static string eA() => "://";
        public static string ea() => ":";
        public static string eB() => "/";
        public static string eb() => "?host=";
        public static string eC() => "&atrn=";
        public static string ec() => "nml userlist req: ";
        public static string bz() => NetcoConsts.HttpSrcHeader;
        public static string CA() => NetcoConsts.HttpAtrnHeader;
        public static string Ca() => NetcoConsts.HttpHostHeader;
        public static string CB() => NetcoConsts.HttpOriginalHostHeader;
        public static string bU() => "00";
        public static string bu() => "X8";
    }
}
