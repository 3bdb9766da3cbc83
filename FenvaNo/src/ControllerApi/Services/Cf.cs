namespace ControllerApi.Services;

/// <summary>
/// Configuration keys (under ThisService) and constants of the controller API.
/// </summary>
public static class Cf
{
    public static class ConfigKeys
    {
        public const string ControllerTargetPath = "ControllerTargetPath";
        public const string DataKey = ControllerApi.Proxy.AppConst.Key_BodyAsJson;
        public const string ActionJsonKey = "action";
        public const string ControllerUpdateApp = "ControllerUpdateApp";
        public const string ControllerEmbConfigApp = "ControllerEmbConfigApp";
        public const string ControllerBackupDir = "ControllerBackupDir";
        public const string ControllerApp = "ControllerApp";
        public const string TakingBackupMessage = "Taking backup";
        public const string ControllerRestoreDir = "ControllerRestoreDir";
        public const string ControllerRestoreApp = "ControllerRestoreApp";
        public const string ControllerCheckUpdateApp = "ControllerCheckUpdateApp";
        public const string ControllerValidateUpdateApp = "ControllerValidateUpdateApp";
        public const string ControllerDoUpdateCmd = "ControllerDoUpdateCmd";
        public const string ControllerEmbConfig = "ControllerEmbConfig";
        public const string ControllerFilesDir = "ControllerFilesDir";
        public const string BaseSourceKey = "BaseSource";
        public const string DestinationKey = "Destination";
    }

    public static class ControllerConsts
    {
        public const string EmptyString = "";
        public const string EmptyJsonArray = "[]";
        public const string ConfigDir = "config";
        public const string PackageConfigFileName = "package.json";
        public const string SourceComputing = "ControllerAPI.Execute";
        public const string ContentTypePlain = "text/plain; charset=utf-8";
        public const string ContentTypeJson = "application/json";
        public const string DefaultBeforeStart = "package_config.json";
        public const string SourceBeforeStart = "ControllerAPI.BeforeStart";
        public const string ArchiveTimestampSeparator = "_";
        public const string TimestampFormat = "yyyyMMddHHmmss";
        public const string BackupFileSearchPattern = "*";
        public const string BackupReplaceName_FileName = "FileName";
        public const string BackupReplaceName_CreationTime = "CreationTime";
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public const string SourceBackupList = "ControllerAPI.GetBackups";
        public const string DefaultBackupApp = "backup";
        public const string SourceBackup = "ControllerAPI.TakeBackup";
        public const string BackupDoneMessage = "Backup done";
        public const string DefaultRestoreApp = "restore";
        public const string ArgumentSeparator = " ";
        public const string RestoreDoneMessage = "Restore done";
        public const string DefaultCheckUpdateCommand = "checkupdate";
        public const string NoUpdateMessage = "No update available";
        public const string DefaultValidateUpdateApp = "validateupdate";
        public const string NoChangesMessage = "No changes";
        public const string DefaultDoUpdateCommand = "doupdate";
        public const string DoUpdateStartedMessage = "Update started";
        public const string SourceUpdate = "ControllerAPI.DoUpdate";
        public const string SourceAPIs = "ControllerAPI";
        public const string ReadingPackageConfigMsg = "Reading package config: ";
        public const string WhitespaceChars = "\r";
        public const string NewlineChars = "\n";
        public const string PayloadPrefix = "{\"packageconfig\":";
        public const string PayloadSuffix = "}";
        public const string FailedToReadPackageConfigMsg = "Failed to read package config: ";
        public const string FailedToReadFilePrefix = "{\"error\":\"failed to read file ";
        public const string FailedToReadFileSuffix = "\"}";
        public const string DefaultFilesDir = "data_in";
        public const string BackslashString = "\\";
        public const string DefaultFileNamePrefix = "upload_";
        public const string SourceUpload = "ControllerAPI.Upload";
        public const string FileSavedMessagePrefix = "File '";
        public const string FileSavedMessageSuffix = "' saved";
        public const string UploadFailedMessage = "Upload failed: ";
        public const string UnknownValue = "unknown";
        public const string ShutdownMessage = "Shutting down";
    }
}
