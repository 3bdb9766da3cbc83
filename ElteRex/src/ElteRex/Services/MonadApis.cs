/*
 * Holds two small endpoints that take their HTTP context, configuration, log and cancellation
 * token from an ApiContext. Health answers 200 with a small JSON status object. DemoGetItem hands
 * a route value to ProxyUtil, which builds an OK response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenvaNo.Config;
using FenvaNo.Services;
using Norvinia.Diagnostics;
using ElteRex.Proxy;

namespace ElteRex.Services
{
    public static class Health
    {

        public static async Task API([AsParameters] ApiContext ctx)
        {
            var http = ctx.Http;
            var ct = ctx.Ct;

            ctx.Log.LogInformation("Health API from {IP}", http.Connection.RemoteIpAddress);
            http.Response.StatusCode = 200;
            http.Response.ContentType = "application/json; charset=utf-8";
            // The utc entry uses the round-trip "O" format, an ISO 8601 timestamp with offset, and
            // version comes from the application info.
            var health = new Dictionary<string, object>
            {
                ["ok"] = true,
                ["service"] = "Domain.Api.Ich",
                ["version"] = FenvaNo.Info.AppInfo.Version,
                ["utc"] = DateTimeOffset.UtcNow.ToString("O")
            };
            await http.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(health), ct);
        }
    }

    public static class DemoGetItem
    {
        public static async Task API([AsParameters] ApiContext ctx)
        {
            var http = ctx.Http;
            var cfg = ctx.Cfg;      // Конфиг бэкенда

            var ct = ctx.Ct;

            // A missing Demo route value ends up as an empty id, which makes the path just
            // "/item/".
            string id = Convert.ToString(http.Request.RouteValues["Demo"]) ?? "";
            Trace.Info("DemoGetItem", "Demo called by: "+id);

            // Для примера вернём «переработанный» объект
            await ProxyUtil.SendOkResponse(http, cfg, "/item/" + id, ct);
        }
    }

}
