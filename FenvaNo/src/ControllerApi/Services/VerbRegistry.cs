namespace ControllerApi.Services;

/// <summary>
/// Verbs of the controller route.
/// </summary>
public static class VerbRegistry
{
    public const string GET_BACKUPS = "getbackups";
    public const string TAKE_BACKUP = "takebackup";
    public const string TAKE_BACKUP_SYNC = "takebackupsync";
    public const string RESTORE_BACKUP_SYNC = "restorebackupsync";
    public const string CHECK_UPDATE = "checkupdate";
    public const string VALIDATE_UPDATE = "validateupdate";
    public const string DO_UPDATE = "doupdate";
    public const string GET_PACKAGE_CONFIG = "getpackageconfig";
    public const string STATUS = "status";
    public const string GET_STATUS = "getstatus";
    public const string SHUTDOWN = "shutdown";
}

/// <summary>
/// Names of the packaged binaries.
/// </summary>
public static class PcktNames
{
    public const string ControllerServiceBin = "pelvilio";
}
