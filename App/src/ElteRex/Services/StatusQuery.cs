/*
 * Builds a status dictionary of process, version, working directory, uptime, timestamps and caller
 * details, and serves it as JSON. API reads the request's headers, sets a 200 JSON response and
 * calls GetStatusInfo. GetStatusInfo also accepts a null context, in which case the query-based
 * entries and the caller address fall back to default values.
 */
using ElteRex.Proxy;

namespace ElteRex.Services
{
    public static class StatusQuery
    {
        /// <summary>
        /// A null context skips the header and query lookups, and the two header-based entries are
        /// added only when headers were found.
        /// </summary>
        public static Dictionary<string, object> GetStatusInfo(HttpContext? http)
        {
            var netcoHeaders =  http != null ? ProxyUtil.GetNetcoHeaders(http) : null;

			// The caller address prefers a value stored in the context's Items, then the
			// connection's remote IP.
			Dictionary<string, object> map = new()
			{
				[net.er.de()] = http != null && http.Request.Query.TryGetValue(net.er.de(), out var compId) ? compId.ToString() : net.er.Zv(),
				[net.er.j()] = Environment.ProcessId,
				[net.er.n()] = net.er.hx(),
				[net.er.u()] = http != null && http.Request.Query.TryGetValue(net.er.u(), out var appName) ? appName.ToString() : net.er.Zv(),

				[net.er.hx()] = net.er.iI(),
				[net.er.ad()] = net.er.Zv(),
				[net.er.fs()] = FenvaNo.Info.AppInfo.ProcessBaseName.ToUpper() + net.er.ea(),

				[net.er.gz()] = FenvaNo.Info.AppInfo.ProcessBaseName,
				[net.er.iX()] = FenvaNo.Info.AppInfo.ProcessName,

				[net.er.jf()] = FenvaNo.Info.AppInfo.Version,
				[net.er.gH()] = FenvaNo.Info.AppInfo.VcsVersion,
				[net.er.hS()] = Directory.GetCurrentDirectory(),

				[net.er.fo()] = FenvaNo.Info.AppInfo.Uptime.ToString(net.er.cz()),
				[net.er.fp()] = Math.Round(FenvaNo.Info.AppInfo.Uptime.TotalSeconds, 1),

				[net.er.fq()] = FenvaNo.Info.AppInfo.StartTime.ToString(net.er.dg()),
				[net.er.ed()] = DateTimeOffset.UtcNow.ToString(net.er.dg()),
				[net.er.ha()] = http?.Items[net.er.hj()]?.ToString() ?? http?.Connection.RemoteIpAddress?.ToString() ?? ya.yy.QB()
			};

			var map2 = map;

			if(netcoHeaders is not null)
            {
				map2[net.er.et()] = netcoHeaders.itrn.ToString();
				map2[net.er.fn()] = netcoHeaders.atrn.ToString();
			}

			return map2;
        }

        public static async Task API([AsParameters] FenvaNo.Services.ApiContext ctx)
        {
            var netcoHeaders = ProxyUtil.GetNetcoHeaders(ctx.Http);

			// Status and content type are set before the body is written, because they cannot
			// change once the response has started.
			ctx.Http.Response.StatusCode = 200;
			ctx.Http.Response.ContentType = FenvaNo.Util.Defs.ContentTypeJson;

			var map = GetStatusInfo(ctx.Http);
            await ctx.Http.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(map), ctx.Ct);
        }
    }
}
