/*
 * Answers a status request with a JSON object describing the running process: its request IDs,
 * process and build details, uptime, timestamps and the caller's address. The status code and
 * content type are set first, then the dictionary is serialized and written in one call, honouring
 * the request's cancellation token.
 */
using System.Text.Json;
using ElteRex.Proxy;
using Microsoft.AspNetCore.Http;
using FenvaNo.Info;
using FenvaNo.Services;
using Serilog;


namespace ElteRex.Services;

public static class StatusQuery
{
  public static async Task API([AsParameters] ApiContext ctx)
  {
    var http = ctx.Http;
    var ct = ctx.Ct;

    // Only the itrn and atrn values of these headers go into the reply.
    var nh = ProxyUtil.GetNetcoHeaders(http);


    http.Response.StatusCode = 200;
    http.Response.ContentType = CtNames.applicationJsonUtf8;
    
    // Absent service or identity query parameters become the empty value rather than being
    // omitted. Uptime seconds are rounded to one decimal, so 3725.46 becomes 3725.5.
    var dict = new Dictionary<string, object>
    {
      [CtNames.itrnCamel] = nh.itrn,
      [CtNames.atrnCamel] = nh.atrn,
      [CtNames.pidCamel] = Environment.ProcessId,
      [CtNames.service] = http.Request.Query.TryGetValue(CtNames.service, out var l_service) ? l_service.ToString() : CtNames.Empty,
      [CtNames.orgnCamel] = CtNames.roleCamel,
      [CtNames.identity] = http.Request.Query.TryGetValue(CtNames.identity, out var l_identity) ? l_identity.ToString() : CtNames.Empty,
      [CtNames.roleCamel] = CtNames.natural,
      [CtNames.authCheckCamel] = CtNames.Empty,
      [CtNames.appNameCamel] = $"{AppInfo.ProcessBaseName.ToUpper()}{CtNames.appNAme}",
      [CtNames.appCamel] = AppInfo.ProcessBaseName,
      [CtNames.processNameCamel] = AppInfo.ProcessName,
      [CtNames.versionCamel] = AppInfo.Version,
      [CtNames.vcsVersion] = AppInfo.VcsVersion,
      [CtNames.statusCamel] = Directory.GetCurrentDirectory(),
      [CtNames.uptimeHmsCamel] = AppInfo.Uptime.ToString(CtNames.uptimeFormat),
      [CtNames.uptimeSecCamel] = Math.Round(AppInfo.Uptime.TotalSeconds, 1),
      [CtNames.startTimeCamel] = AppInfo.StartTime.ToString(CtNames.utcString),
      [CtNames.utcNowCamel] = DateTimeOffset.UtcNow.ToString(CtNames.utcString),
      [CtNames.remoteHostCamel] = http.Items[CtNames.remoteHostNameKey]?.ToString() ?? http.Connection.RemoteIpAddress?.ToString() ?? CtNames.Unknown
    };
    // The remote host falls back from the name stored in Items to the connection IP, then to
    // Unknown.
    await http.Response.WriteAsync(JsonSerializer.Serialize(dict), ct);
  }
}
