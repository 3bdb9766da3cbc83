/*
 * Routes each incoming API request to a handler chosen by its verb. Map works out the verb and
 * stores it, the raw body and the parsed JSON in HttpContext.Items for the handler to read. It
 * then calls the matching delegate from VerbAPIConfig with the same ApiContext, or sends a
 * bad-request response when there is none.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenvaNo.Config;
using FenvaNo.Services;
using ElteRex.Proxy;

namespace ElteRex.Services
{
    public static class VerbAPIMapper
    {

        public static async Task Map([AsParameters] ApiContext ctx)
        {
            HttpContext http = ctx.Http;
            IHttpClientFactory hcf = ctx.HttpClientFactory;
            IOptionsMonitor<BackendConfig> cfg = ctx.Cfg;
            CancellationToken ct = ctx.Ct;

            string verb = "apicall"; // default AC verb
            var nh = ProxyUtil.GetNetcoHeaders(http);

            Console.WriteLine($"APIMapper: {DateTimeOffset.UtcNow:O} {http.Request.Method} {http.Request.Path}{http.Request.QueryString} from {http.Connection.RemoteIpAddress} {nh.src}->{nh.dst} atrn={nh.atrn} itrn={nh.itrn} func={nh.sfunc} file={nh.dfile}");

            // Verb precedence: a "status" already placed in Items wins, then a non-empty verb
            // query parameter, and otherwise the default "apicall" stays. For example,
            // ?verb=getstate skips reading the body, so Items["body"] and Items["json"] are null.
            if (http.Items["verb"] != null && http.Items["verb"].ToString() == "status")
            {
                verb = "status";
            }
            else if (http.Request.Query.TryGetValue("verb", out var verbqs) && !string.IsNullOrEmpty(verbqs.ToString()))
            {
                verb = verbqs.ToString();
            }

            (string raw, System.Text.Json.JsonElement? json) jsonPayload;
            string body = null;
            System.Text.Json.JsonElement? parsedJson = null;

            // Only the default verb reads the body, and its JSON "verb" property then names the
            // handler. If that property is absent the verb stays "apicall", which has no entry in
            // the map and so ends in a bad request.
            if (verb == "apicall")
            {
                jsonPayload = await ProxyUtil.GetJsonBody(http, ct);
                body = jsonPayload.raw;
                parsedJson = jsonPayload.json;

                if (parsedJson.HasValue && parsedJson.Value.TryGetProperty("verb", out var vnode))
                {
                    verb = vnode.GetString();
                }
            }

            http.Items["json"] = parsedJson;
            http.Items["body"] = body;
            http.Items["verb"] = verb;

            var handler = VerbAPIConfig.GetApiHandler(verb);
            if (handler != null)
            {
                await handler(ctx);
            }
            else
            {
                Console.WriteLine("Bad Request. VerbAPIMap didn't found a custom API");
                Console.WriteLine(body ?? "");
                // The verb is appended with no separator, giving for example "API not
                // found.apicall".
                await ProxyUtil.SendBadRequestResponse(http, cfg, "API not found." + verb, ct);
            }
        }
    }
}
