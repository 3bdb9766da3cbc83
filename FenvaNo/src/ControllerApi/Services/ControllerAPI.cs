/*
 * Exposes HTTP endpoint handlers that run configured external programs for backups, restores and
 * updates, list backup files, serve a package config, accept uploads, report status and stop the
 * host. Each handler reads settings through GetConfigValue and expands environment variables in
 * path values. It also resolves the package config path, whose directory is handed to
 * ProcessExecute. Some handlers reply first and run the program on an unawaited background task.
 * The sync variants await the program and answer with success or a 500 error. The static _updated
 * flag is shared by all requests, so once RunBeforeStart succeeds, or finds no update file, its
 * copy step is skipped for the rest of the process.
 */
using ControllerApi.Proxy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FenvaNo.Services;
using Norvinia.Diagnostics;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ControllerApi.Services;

public static class ControllerAPI
{
    /// <summary>
    /// Static, so it lives for the whole process and is shared by every request; RunBeforeStart
    /// sets it only after a successful copy or when no update file exists.
    /// </summary>
    private static bool _updated = false;

    /// <summary>
    /// Returns defaultValue both when the key is absent and when its stored value is null; an empty
    /// string stored under the key is returned unchanged.
    /// </summary>
    private static string GetConfigValue(ApiContext ctx, string key, string defaultValue = "")
    {
        if (!ctx.Cfg.CurrentValue.ThisService.TryGetValue(key, out var v))
            return defaultValue;
        return v ?? defaultValue;
    }

    /// <summary>
    /// Null or empty input is returned as is; otherwise %NAME% references are replaced with
    /// environment values, and unknown names are left in place.
    /// </summary>
    private static string ExpandPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        return Environment.ExpandEnvironmentVariables(path);
    }

    // Compute the absolute path to the package config using configured keys
    private static string GetPackageConfigPath(ApiContext ctx)
    {
        // A relative configured path is resolved against AppContext.BaseDirectory and normalized,
        // so "..\pkg.json" with base "C:\app\bin\" gives "C:\app\pkg.json"; an absolute path is
        // returned as expanded, without normalization.
        var pkgPathRel = GetConfigValue(ctx, Cf.ConfigKeys.ControllerTargetPath, Cf.ControllerConsts.EmptyString);
        if (!string.IsNullOrEmpty(pkgPathRel))
        {
            var expanded = ExpandPath(pkgPathRel);
            if (!Path.IsPathRooted(expanded))
                return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, expanded));
            return expanded;
        }

        return Path.Combine(AppContext.BaseDirectory, Cf.ControllerConsts.ConfigDir, Cf.ControllerConsts.PackageConfigFileName);
    }

    // Extract the action from the JSON data field of the request
    private static string GetParamFromData(ApiContext ctx)
    {
        // Only a JsonElement stored in HttpContext.Items under DataKey is read; a missing entry,
        // another type or a missing property yields the empty-string constant. GetString returns
        // null for a JSON null but throws if the property is a number, object or array.
        if (ctx.Http.Items[Cf.ConfigKeys.DataKey] is JsonElement data &&
            data.TryGetProperty(Cf.ConfigKeys.ActionJsonKey, out var actionProp))
        {
            return actionProp.GetString() ?? Cf.ControllerConsts.EmptyString;
        }
        return Cf.ControllerConsts.EmptyString;
    }

    /// <summary>
    /// Synchronous, so callers wrap it in Task.Run; the directory of the package config is passed
    /// to ExecuteExt, and a null output becomes the empty-string constant so callers can test its
    /// length.
    /// </summary>
    private static string ProcessExecute(string command, string arguments, string packageConfig)
    {
        const string source = Cf.ControllerConsts.SourceComputing;
        Trace.Info(source, $"Executing '{command}' '{arguments}' '{packageConfig}'" + Environment.NewLine);
        var executeExt = new ExecuteExt();
        var output = executeExt.ExecuteCommandWithOutput(command, arguments, Path.GetDirectoryName(packageConfig)) ?? Cf.ControllerConsts.EmptyString;
        Trace.Info(source, $"Execute output length: {output.Length}");
        return output;
    }

    private static async Task SendResponseAsync(ApiContext ctx, string output)
    {
        // Status and content type are set before the write, because headers can no longer change
        // once the body starts.
        ctx.Http.Response.StatusCode = 200;
        ctx.Http.Response.ContentType = Cf.ControllerConsts.ContentTypePlain;
        await ctx.Http.Response.WriteAsync(output, ctx.Ct);
    }

    private static void RunBeforeStart(ApiContext ctx)
    {
        if (_updated)
            return;

        var updateApp = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerUpdateApp, Cf.ControllerConsts.EmptyString));
        if (string.IsNullOrEmpty(updateApp))
            updateApp = Path.Combine(AppContext.BaseDirectory, Cf.ControllerConsts.DefaultBeforeStart);

        // When the key is missing, the default is the bare DefaultBeforeStart value, not combined
        // with the base directory, so File.Exists resolves it against the current working
        // directory.
        var controllerApp = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerEmbConfigApp, Cf.ControllerConsts.DefaultBeforeStart));

        Trace.Info(Cf.ControllerConsts.SourceBeforeStart, $"BeforeStart: runApp={updateApp} self-file={controllerApp}" + Environment.NewLine);

        // No update source: the flag is set so later requests skip these file checks.
        if (!File.Exists(updateApp))
        {
            _updated = true;
            return;
        }

        // Archiving happens only when the target exists and its write time differs from the update
        // file's; the overwrite copy below runs in either case.
        if (File.Exists(controllerApp) && File.GetLastWriteTime(updateApp) != File.GetLastWriteTime(controllerApp))
        {
            // Only a file name is built, so File.Copy writes the archive into the current working
            // directory rather than next to the target.
            var archiveName = Path.GetFileNameWithoutExtension(controllerApp) +
                              Cf.ControllerConsts.ArchiveTimestampSeparator +
                              DateTime.Now.ToString(Cf.ControllerConsts.TimestampFormat) +
                              Path.GetExtension(controllerApp);
            try
            {
                // With overwrite false, a second archive in the same timestamp unit fails; the
                // error is only logged and the update copy still runs.
                File.Copy(controllerApp, archiveName, false);
            }
            catch (Exception ex)
            {
                Trace.Error(Cf.ControllerConsts.SourceBeforeStart, $"Archive failed: {ex.Message}");
            }
        }

        try
        {
            Trace.Info(Cf.ControllerConsts.SourceBeforeStart, $"Applying BeforeStart: POC takes place {updateApp} -> {controllerApp}" + Environment.NewLine);
            // Overwrites the target; _updated is set only after this succeeds, so a failed copy is
            // retried on the next call.
            File.Copy(updateApp, controllerApp, true);
            _updated = true;
        }
        catch (Exception ex)
        {
            Trace.Error(Cf.ControllerConsts.SourceBeforeStart, $"BeforeStart failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Answers 200 with a JSON array of file name and creation time pairs, or the empty-array
    /// constant when the directory is unset, missing or listing throws.
    /// </summary>
    public static async Task GetBackupsAPI([AsParameters] ApiContext ctx)
    {
        var backupDir = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerBackupDir, Cf.ControllerConsts.EmptyString));
        var targetMsg = Cf.ControllerConsts.EmptyJsonArray;

        try
        {
            if (!string.IsNullOrEmpty(backupDir) && Directory.Exists(backupDir))
            {
                var files = Directory.GetFiles(backupDir, Cf.ControllerConsts.BackupFileSearchPattern, SearchOption.TopDirectoryOnly);
                var list = files.Select(f => new System.Collections.Generic.Dictionary<string, string>
                {
                    [Cf.ControllerConsts.BackupReplaceName_FileName] = Path.GetFileName(f),
                    [Cf.ControllerConsts.BackupReplaceName_CreationTime] = File.GetCreationTime(f).ToString(Cf.ControllerConsts.DateTimeFormat)
                }).ToList();
                targetMsg = JsonSerializer.Serialize(list);
            }
        }
        catch (Exception ex)
        {
            Trace.Error(Cf.ControllerConsts.SourceBackupList, $"Listing backup-dir failed: {ex.Message}");
        }

        await SendResponseAsync(ctx, targetMsg);
    }

    /// <summary>
    /// Settings are read before replying, then the backup runs fire-and-forget; its failure is only
    /// logged, and the client has already received OK.
    /// </summary>
    public static async Task TakeBackupAPI([AsParameters] ApiContext ctx)
    {
        var packageConfig = GetPackageConfigPath(ctx);
        var controllerBackupApp = GetConfigValue(ctx, Cf.ConfigKeys.ControllerApp, Cf.ControllerConsts.DefaultBackupApp);
        var controllerBackupDir = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerBackupDir, Cf.ControllerConsts.EmptyString));

        await ProxyUtil.SendOkResponse(ctx.Http, ctx.Cfg, Cf.ConfigKeys.TakingBackupMessage, ctx.Ct);

        // Exceptions are caught inside the task, so none go unobserved on the discarded Task.
        _ = Task.Run(() =>
        {
            try
            {
                ProcessExecute(controllerBackupApp, controllerBackupDir, packageConfig);
            }
            catch (Exception ex)
            {
                Trace.Error(Cf.ControllerConsts.SourceBackup, $"Background TakeBackup failed: {ex.Message}");
            }
        });
    }

    public static async Task TakeBackupSyncAPI([AsParameters] ApiContext ctx)
    {
        var packageConfig = GetPackageConfigPath(ctx);
        var controllerBackupApp = GetConfigValue(ctx, Cf.ConfigKeys.ControllerApp, Cf.ControllerConsts.DefaultBackupApp);
        var controllerBackupDir = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerBackupDir, Cf.ControllerConsts.EmptyString));

        try
        {
            // Exceptions from ProcessExecute surface through this await into the catch below; the
            // program's output is discarded.
            await Task.Run(() => ProcessExecute(controllerBackupApp, controllerBackupDir, packageConfig));
            await ProxyUtil.SendOkResponse(ctx.Http, ctx.Cfg, Cf.ControllerConsts.BackupDoneMessage, ctx.Ct);
        }
        catch (Exception ex)
        {
            await ProxyUtil.SendErrorResponse(ctx.Http, ctx.Cfg, 500, $"Backup failed, error: {ex.Message}", ctx.Ct);
        }
    }

    public static async Task RestoreBackupSyncAPI([AsParameters] ApiContext ctx)
    {
        var packageConfig = GetPackageConfigPath(ctx);
        var controllerBackupDir = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerBackupDir, Cf.ControllerConsts.EmptyString));
        var controllerRestoreDir = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerRestoreDir, Cf.ControllerConsts.EmptyString));
        var controllerRestoreApp = GetConfigValue(ctx, Cf.ConfigKeys.ControllerRestoreApp, Cf.ControllerConsts.DefaultRestoreApp);
        var action = GetParamFromData(ctx);
        // Trim removes only leading and trailing whitespace, so an empty action or directory still
        // leaves its separator in the string unless the separator is whitespace.
        var arguments = string.Join(Cf.ControllerConsts.ArgumentSeparator, new[] { controllerRestoreDir, controllerBackupDir, action }).Trim();

        try
        {
            await Task.Run(() => ProcessExecute(controllerRestoreApp, arguments, packageConfig));
            await ProxyUtil.SendOkResponse(ctx.Http, ctx.Cfg, Cf.ControllerConsts.RestoreDoneMessage, ctx.Ct);
        }
        catch (Exception ex)
        {
            await ProxyUtil.SendErrorResponse(ctx.Http, ctx.Cfg, 500, $"Restore failed, error: {ex.Message}", ctx.Ct);
        }
    }

    /// <summary>
    /// The action field from the request data becomes the argument string; exceptions from the
    /// program are not caught here.
    /// </summary>
    public static async Task CheckUpdateAPI([AsParameters] ApiContext ctx)
    {
        var packageConfig = GetPackageConfigPath(ctx);
        var checkUpdateApp = GetConfigValue(ctx, Cf.ConfigKeys.ControllerCheckUpdateApp, Cf.ControllerConsts.DefaultCheckUpdateCommand);
        var checkUpdateCmd = GetParamFromData(ctx);

        var output = await Task.Run(() => ProcessExecute(
            checkUpdateApp,
            checkUpdateCmd,
            packageConfig));

        // Empty output is replaced so the client never gets an empty 200 body.
        if (string.IsNullOrEmpty(output))
            output = Cf.ControllerConsts.NoUpdateMessage;

        await SendResponseAsync(ctx, output);
    }

    public static async Task ValidateUpdateAPI([AsParameters] ApiContext ctx)
    {
        var packageConfig = GetPackageConfigPath(ctx);
        var validateUpdateApp = GetConfigValue(ctx, Cf.ConfigKeys.ControllerValidateUpdateApp, Cf.ControllerConsts.DefaultValidateUpdateApp);
        var validateUpdateCmd = GetParamFromData(ctx);

        var output = await Task.Run(() => ProcessExecute(
            validateUpdateApp,
            validateUpdateCmd,
            packageConfig));

        if (string.IsNullOrEmpty(output))
            output = Cf.ControllerConsts.NoChangesMessage;

        await SendResponseAsync(ctx, output);
    }

    /// <summary>
    /// The started message goes out as plain 200 before the update runs; later failures are only
    /// logged.
    /// </summary>
    public static async Task DoUpdateAPI([AsParameters] ApiContext ctx)
    {
        var packageConfig = GetPackageConfigPath(ctx);
        var dodateUpdateApp = GetConfigValue(ctx, Cf.ConfigKeys.ControllerDoUpdateCmd, Cf.ControllerConsts.DefaultDoUpdateCommand);
        var doUpdateCmd = GetParamFromData(ctx);
        var mesg = Cf.ControllerConsts.DoUpdateStartedMessage;

        await SendResponseAsync(ctx, mesg);

        _ = Task.Run(() =>
        {
            try
            {
                ProcessExecute(dodateUpdateApp, doUpdateCmd, packageConfig);
            }
            catch (Exception ex)
            {
                Trace.Error(Cf.ControllerConsts.SourceUpdate, $"Background DoUpdate failed: {ex.Message}");
            }
        });
    }

    public static async Task GetPackageConfigAPI([AsParameters] ApiContext ctx)
    {
        // Runs first so any pending file copy is applied before the config is read.
        RunBeforeStart(ctx);

        var path = GetConfigValue(ctx, Cf.ConfigKeys.ControllerEmbConfig, Cf.ControllerConsts.DefaultBeforeStart);
        path = ExpandPath(path);

        if (!File.Exists(path))
        {
            // Falls back to the update source file when the configured embedded config does not
            // exist.
            var candidate = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerUpdateApp, Cf.ControllerConsts.EmptyString));
            if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                path = candidate;
        }

        Trace.Debug(Cf.ControllerConsts.SourceAPIs, Cf.ControllerConsts.ReadingPackageConfigMsg + path + Environment.NewLine);

        string payload;
        try
        {
            var content = File.ReadAllText(path);
            // Replace with a string argument removes every occurrence of each constant from the
            // whole content.
            content = content.Replace(Cf.ControllerConsts.WhitespaceChars, Cf.ControllerConsts.EmptyString)
                .Replace(Cf.ControllerConsts.NewlineChars, Cf.ControllerConsts.EmptyString);
            payload = Cf.ControllerConsts.PayloadPrefix + content + Cf.ControllerConsts.PayloadSuffix;
        }
        catch (Exception ex)
        {
            Trace.Error(Cf.ControllerConsts.SourceAPIs, Cf.ControllerConsts.FailedToReadPackageConfigMsg + ex.Message);
            // A read failure still answers 200, with the attempted path inside the message.
            payload = Cf.ControllerConsts.FailedToReadFilePrefix + path + Cf.ControllerConsts.FailedToReadFileSuffix;
        }

        await SendResponseAsync(ctx, payload);
    }

    public static async Task HandleFileUploadAPI(
        [AsParameters] ApiContext ctx,
        string dfile
    )
    {
        // Raises the limit to 650 MiB (650 × 1024 × 1024 = 681,574,400 bytes); the feature is
        // skipped when absent or read-only, for example once the body has started being read.
        var bodySizeFeature = ctx.Http.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (bodySizeFeature != null && !bodySizeFeature.IsReadOnly)
            bodySizeFeature.MaxRequestBodySize = 650L * 1024 * 1024;
        var saveDir = ExpandPath(GetConfigValue(ctx, Cf.ConfigKeys.ControllerFilesDir, Cf.ControllerConsts.DefaultFilesDir));

        try
        {
            if (!Directory.Exists(saveDir))
                Directory.CreateDirectory(saveDir);

            // Backslashes are removed before taking the file name, so "a\b\c.txt" becomes
            // "abc.txt" while "dir/c.txt" becomes "c.txt".
            var filename = Path.GetFileName(dfile.Replace(Cf.ControllerConsts.BackslashString, Cf.ControllerConsts.EmptyString));
            if (string.IsNullOrEmpty(filename))
                filename = Cf.ControllerConsts.DefaultFileNamePrefix + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            var file = Path.Combine(saveDir, filename);
            // The whole body is buffered in memory before being written, so memory use grows with
            // upload size.
            using var ms = new MemoryStream();
            await ctx.Http.Request.Body.CopyToAsync(ms, ctx.Ct);
            // An existing file with the same name in saveDir is overwritten.
            await File.WriteAllBytesAsync(file, ms.ToArray(), ctx.Ct);

            Trace.Msg(Cf.ControllerConsts.SourceUpload, $"Received upload '{file}' -> {ms.Length} bytes");
            await ProxyUtil.SendOkResponse(ctx.Http, ctx.Cfg, Cf.ControllerConsts.FileSavedMessagePrefix + filename + Cf.ControllerConsts.FileSavedMessageSuffix, ctx.Ct);
        }
        catch (Exception ex)
        {
            Trace.Error(Cf.ControllerConsts.SourceUpload, $"Upload handler failed: {ex.Message}");
            await ProxyUtil.SendErrorResponse(ctx.Http, ctx.Cfg, 500, Cf.ControllerConsts.UploadFailedMessage + ex.Message, ctx.Ct);
        }
    }

    public static async Task StatusAPI([AsParameters] ApiContext ctx)
    {
        // The two config values overwrite any entries with the same keys returned by StatusQuery.
        var info = StatusQuery.GetStatusInfo(ctx.Http);
        info[Cf.ConfigKeys.BaseSourceKey] = GetConfigValue(ctx, Cf.ConfigKeys.BaseSourceKey, Cf.ControllerConsts.UnknownValue);
        info[Cf.ConfigKeys.DestinationKey] = GetConfigValue(ctx, Cf.ConfigKeys.DestinationKey, Cf.ControllerConsts.UnknownValue);

        ctx.Http.Response.StatusCode = 200;
        ctx.Http.Response.ContentType = Cf.ControllerConsts.ContentTypeJson;
        await ctx.Http.Response.WriteAsync(JsonSerializer.Serialize(info), ctx.Ct);
    }

    public static async Task ShutdownAPI([AsParameters] ApiContext ctx)
    {
        await ProxyUtil.SendOkResponse(ctx.Http, ctx.Cfg, Cf.ControllerConsts.ShutdownMessage, ctx.Ct);

        // Resolved before the background task starts, while the request's service provider is
        // still available.
        var appLifetime = ctx.Http.RequestServices.GetRequiredService<IHostApplicationLifetime>();
        _ = Task.Run(async () =>
        {
            // The 500 ms delay gives the OK response time to finish before StopApplication begins
            // the host shutdown.
            await Task.Delay(500);
            appLifetime.StopApplication();
        });
    }
}
