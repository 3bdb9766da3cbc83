/*
 * Maps request verbs to the controller handler that serves each one, with a lookup that ignores
 * letter case.
 */
using System.Collections.Generic;

namespace ControllerApi.Services;

/// <summary>
/// Verb-to-method delegate and API config.
/// </summary>
public delegate Task VerbApiDelegate(FenvaNo.Services.ApiContext ctx);

public static class VerbAPIConfig
{

    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "status" and "STATUS" reach the same entry, and
    /// STATUS and GET_STATUS both route to StatusAPI. The initializer uses the indexer, so a
    /// duplicate verb constant overwrites the earlier entry instead of throwing.
    /// </summary>
    public static readonly Dictionary<string, VerbApiDelegate> VerbToApiMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [VerbRegistry.GET_BACKUPS] = ControllerAPI.GetBackupsAPI,
            [VerbRegistry.TAKE_BACKUP] = ControllerAPI.TakeBackupAPI,
            [VerbRegistry.TAKE_BACKUP_SYNC] = ControllerAPI.TakeBackupSyncAPI,
            [VerbRegistry.RESTORE_BACKUP_SYNC] = ControllerAPI.RestoreBackupSyncAPI,
            [VerbRegistry.CHECK_UPDATE] = ControllerAPI.CheckUpdateAPI,
            [VerbRegistry.VALIDATE_UPDATE] = ControllerAPI.ValidateUpdateAPI,
            [VerbRegistry.DO_UPDATE] = ControllerAPI.DoUpdateAPI,
            [VerbRegistry.GET_PACKAGE_CONFIG] = ControllerAPI.GetPackageConfigAPI,
            [VerbRegistry.STATUS] = ControllerAPI.StatusAPI,
            [VerbRegistry.GET_STATUS] = ControllerAPI.StatusAPI,
            [VerbRegistry.SHUTDOWN] = ControllerAPI.ShutdownAPI,
        };

    /// <summary>
    /// Get the API handler for a given verb (case-insensitive).
    /// Returns null if verb is not registered.
    /// </summary>
    public static VerbApiDelegate GetApiHandler(string verb)
    {
        // Unknown verbs return null, so callers must check the result before invoking it. A null
        // verb makes TryGetValue throw ArgumentNullException.
        return VerbToApiMap.TryGetValue(verb, out var handler)
            ? handler
            : null;
    }
}
