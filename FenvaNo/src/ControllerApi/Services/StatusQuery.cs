/*
 * Builds a status dictionary describing the running process and the calling request, then serves
 * it as JSON. GetStatusInfo reads query values, context items and proxy headers only when a
 * context is given, so it also works with null and falls back to placeholder values. API sets
 * status 200 and the JSON content type, then serializes that dictionary into the response body.
 */
using ControllerApi.Proxy;
using Microsoft.AspNetCore.Http;
using FenvaNo.Info;
using FenvaNo.Services;
using System.Text.Json;

namespace ControllerApi.Services;

/// <summary>
/// Status endpoint helper.
/// </summary>
public static class StatusQuery
{
    public static Dictionary<string, object> GetStatusInfo(HttpContext? http)
    {
        // Proxy headers are read only for a live request, so with a null context the agent and
        // backup token entries are never added.
        var netcoHeaders = (http is not null) ? ProxyUtil.GetNetcoHeaders(http) : null;

        // Missing operation_id or token query values become "notset". The client IP comes first
        // from an "IP" item on the context, then from the connection's remote address, and finally
        // falls back to "localhost".
        var state = new Dictionary<string, object>
        {
            ["operation_id"] = http != null && http.Request.Query.TryGetValue("operation_id", out var opId) ? opId.ToString() : "notset",
            ["pid"] = Environment.ProcessId,
            ["state"] = VerbRegistry.GET_STATUS,
            ["token"] = http != null && http.Request.Query.TryGetValue("token", out var tk) ? tk.ToString() : "notset",
            ["start_json"] = "success",
            ["__transid"] = "notset",
            ["__status"] = "okay",
            ["__process_base_name"] = AppInfo.ProcessBaseName,
            ["__process_name"] = AppInfo.ProcessName,
            ["__version"] = AppInfo.Version,
            ["__git_ver"] = AppInfo.VcsVersion,
            ["__current_directory"] = Directory.GetCurrentDirectory(),
            ["__uptime[h:mm:ss]"] = AppInfo.Uptime.ToString(@"h\:mm\:ss"),
            ["__uptime[secs]"] = Math.Round(AppInfo.Uptime.TotalSeconds, 1),
            ["__startime"] = AppInfo.StartTime.ToString("o"),
            ["__curtime"] = DateTimeOffset.UtcNow.ToString("o"),
            ["__client_ip"] = http?.Items["IP"]?.ToString()
                              ?? http?.Connection.RemoteIpAddress?.ToString()
                              ?? "localhost",
        };

        if (netcoHeaders is not null)
        {
            state["__agent_token"] = netcoHeaders.itrn.ToString();
            state["__backup_token"] = netcoHeaders.atrn.ToString();
        }

        return state;
    }

    /// <summary>
    /// Status endpoint: writes the status info as JSON.
    /// </summary>
    public static async Task API([AsParameters] ApiContext ctx)
    {
        ctx.Http.Response.StatusCode = 200;
        ctx.Http.Response.ContentType = "application/json";

        var state = GetStatusInfo(ctx.Http);
        await ctx.Http.Response.WriteAsync(JsonSerializer.Serialize(state), ctx.Ct);
    }
}
