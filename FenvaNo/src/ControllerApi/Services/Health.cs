/*
 * Answers a health probe with HTTP 200 and a JSON object reporting success, the service binary
 * name, a fixed process base name and the application version.
 */
using Microsoft.AspNetCore.Http;
using FenvaNo.Info;
using FenvaNo.Services;
using System.Text.Json;

namespace ControllerApi.Services;

/// <summary>
/// Health check helper.
/// </summary>
public static class Health
{
    public static async Task API([AsParameters] ApiContext ctx)
    {
        ctx.Http.Response.StatusCode = 200;
        ctx.Http.Response.ContentType = "application/json";

        // The "created" value is taken at request time in round-trip "o" format, so each response
        // carries a fresh UTC timestamp.
        var healthInfo = new Dictionary<string, object>
        {
            ["success"] = true,
            ["service"] = PcktNames.ControllerServiceBin,
            ["__process_base_name"] = "pelvilio",
            ["version"] = AppInfo.Version,
            ["created"] = DateTimeOffset.UtcNow.ToString("o"),
        };

        await ctx.Http.Response.WriteAsync(JsonSerializer.Serialize(healthInfo), ctx.Ct);
    }
}
