namespace FenvaNo.Messages;

/// <summary>
/// Names shared by the ICH services that talk to the NML user backend (ChangePwd, Authenticate).
/// </summary>
public static class NetcoConsts
{
    public const string ReqIchGuid = "/ich";                          // trace source
    public const string HttpClientName = "ZettaProxy";                // the client HostShell registers
    public const string HttpFormUrlencoded = "application/x-www-form-urlencoded";
    public const string HttpJsonContentType = "application/json; charset=utf-8";

    // ThisService keys: name of this platform service, name of the Backends entry of the NML user backend
    public const string CfgNamePlatformService = ElteRex.Services.Constants.BACKEND_NAME_ICH;
    public const string CfgNamePlatformServiceDefaultVal = ElteRex.Services.Constants.BACKEND_NAME_ICH_DEFAULT;
    public const string NmlBackend__Host__ServiceName = "NmlBackend";
    public const string NmlBackend__Host__DefaultServiceName = "nml";

    // headers of the calls to the NML backend
    public const string HttpSrcHeader = "x-ich-trn";
    public const string HttpAtrnHeader = "x-ich-appref";
    public const string HttpHostHeader = "x-ich-src";
    public const string HttpOriginalHostHeader = "x-ich-dst";

    // request JSON properties
    public const string OriginIpMsgPropName = "originip";
    public const string TrnIdMsgPropName = "trnid";
    public const string NmlVerbAttrName = "verbattr";
}

public static class ChangePasswordConsts
{
    public const string InputJsonItemKey = ElteRex.Services.Constants.JSON_BODY_KEY;
    public const string VerbName = "changedevicepassword";
    public const string UserNamePropName = "username";
    public const string OldPasswordPropName = "password";
    public const string ForUserNamePropName = "for_username";
    public const string NewPasswordPropName = "newpassword";
    public const string ServiceNamePropName = "servicename";
    public const string ExpectedRequestFormat = "expected a JSON body {\"username\",\"password\",\"for_username\",\"newpassword\",\"servicename\",\"originip\",\"trnid\",\"verbattr\"}";
    public const string SuccessMessage = "password changed on ";
}

public static class ApiMessages
{
    public const string NmlStatusSuccess = "ok";
    public const string NmlStatusError = "error";
    public const string True = "true";
    public const string IchParamInvalidUsernameError = "invalid parameter: username is empty";
    public const string IchParamInvalidNewPasswordError = "invalid parameter: newpassword is empty";
    public const string IchParamErrorChangePassword = "wrong username or password";
    public const string IchParamImpossibleChangePasswordInThisProfile = "the password of another user can't be changed in this profile";
}

/// <summary>
/// Verbs of the NML change_user call.
/// </summary>
public static class FileLibConsts
{
    public const string Unlock = "unlock";
    public const string DevicePassword = "device_password";
}
