namespace ElteRex.Services;

/// <summary>
/// Keys and formats of the /api/info answer (StatusQuery).
/// </summary>
public static class CtNames
{
    public const string itrnCamel = "itrn";
    public const string atrnCamel = "atrn";
    public const string pidCamel = "pid";
    public const string service = "service";
    public const string orgnCamel = "origin";
    public const string identity = "identity";
    public const string roleCamel = "role";
    public const string natural = "natural";
    public const string authCheckCamel = "authCheck";
    public const string appNameCamel = "appName";
    public const string appNAme = "_HOME";
    public const string appCamel = "app";
    public const string processNameCamel = "processName";
    public const string versionCamel = "version";
    public const string vcsVersion = "vcsVersion";
    public const string statusCamel = "currentDirectory";
    public const string uptimeHmsCamel = "uptimeHms";
    public const string uptimeSecCamel = "uptimeSec";
    public const string startTimeCamel = "startTime";
    public const string utcNowCamel = "utcNow";
    public const string remoteHostCamel = "remoteHost";

    public const string remoteHostNameKey = "RemoteIp";   // Items key set by HostShell's middleware
    public const string uptimeFormat = @"h\:mm\:ss";
    public const string utcString = "o";
    public const string Empty = "";
    public const string Unknown = "unknown";
    public const string applicationJsonUtf8 = "application/json; charset=utf-8";
}
