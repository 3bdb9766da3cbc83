/*
 * Registers a middleware that stores per-request data in HttpContext.Items and then calls the next
 * stage. The data is a new request number, the caller IP, several query fields with defaults, and
 * any routing keys that are present. Each request is logged with its Token query parameter
 * removed.
 */
using ControllerApi.Proxy;
using FenvaNo.Info;
using Serilog;

using Microsoft.AspNetCore.Http;


namespace ControllerApi.Services.Utils;


public static class MiddlewareInterface
{
    public static void Register(Microsoft.AspNetCore.Builder.IApplicationBuilder app)
    {
        // Entries are written before next() is awaited, so components registered after this one
        // can rely on them being set.
        app.Use(async (ctx,  next) =>
        {
            ctx.Items["IsAuthenticated"] = false;
            // Reading IchRequestCounter increments it, so each request stores a distinct number;
            // the first is 1001.
            ctx.Items[nameof(AppInfo.IchRequestCounter)] = AppInfo.IchRequestCounter;
            // An IP request header wins over the socket address; with neither, the stored entry is
            // null.
            ctx.Items["IP"] =
                ctx.Request.Headers.TryGetValue("IP", out var ip)
                ? ip.ToString()
                : ctx.Connection.RemoteIpAddress?.ToString();
            ctx.Items["UserName"] =
                ctx.Request.Query.TryGetValue("UserName", out var userName)
                    ? userName.ToString()
                    : string.Empty;
            ctx.Items["Token"] =
                ctx.Request.Query.TryGetValue("Token", out var token)
                    ? token.ToString()
                    : string.Empty;
            ctx.Items["AppContextIdentifier"] =
                ctx.Request.Query.TryGetValue("AppContextIdentifier", out var appContextIdentifier)
                    ? appContextIdentifier.ToString()
                    : string.Empty;
            ctx.Items["AppContextSequence"] =
                ctx.Request.Query.TryGetValue("AppContextSequence", out var appContextSequence)
                    ? appContextSequence.ToString()
                    : string.Empty;
            // A missing or non-integer DeviceId, e.g. ?DeviceId=abc, stores -1.
            if (ctx.Request.Query.TryGetValue("DeviceId", out var devId) &&
                int.TryParse(devId, out var w)){
                ctx.Items["DeviceId"] = w;
            }else{
                ctx.Items["DeviceId"] = -1;
            }
            // These keys are added only when present in the query, so readers must handle their
            // absence rather than expect an empty string.
            foreach (var key in new[] { AppConst.Key_DstApp, AppConst.Key_DstFile, AppConst.Key_SrcFunc, AppConst.Key_SrcApp, AppConst.Key_NctpTurnAsk, AppConst.Key_NctpTurnIs })
                if (ctx.Request.Query.TryGetValue(key, out var field))
                    ctx.Items[key] = field.ToString();
            // Token is dropped in any letter case before logging; the log line shows the socket
            // address, not the IP header.
            var loggedQuery = QueryString.Create(
                ctx.Request.Query.Where(q => !string.Equals(q.Key, "Token", StringComparison.OrdinalIgnoreCase)));
            Log.Information("HTTP {Method} {Path}{Query} from {Ip}",
                ctx.Request.Method, 
                ctx.Request.Path, 
                loggedQuery, 
                ctx.Connection.RemoteIpAddress);

            await next();            
        });
    }
}
