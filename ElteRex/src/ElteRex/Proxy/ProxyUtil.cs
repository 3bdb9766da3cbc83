/*
 * Helpers for a reverse proxy that forwards an incoming ASP.NET Core request to a backend endpoint
 * or answers the client directly with JSON. A forwarded call is built in steps: BuildForwardedUri
 * gives the target address, CopyRequestHeaders copies the client's ordinary headers, and
 * AddNetcoHeaders then writes the x-ich-* headers. AddNetcoHeaders takes its values as arguments,
 * and GetNetcoHeaders can supply them from HttpContext.Items under the keys src, dst, atrn, itrn,
 * sfunc and dfile. GetJsonBody reads a POST or PUT body once. SendBadRequestResponse and
 * SendOkResponse write a status envelope that carries process details and the TraceId item.
 */
using FenvaNo.Config;
using FenvaNo.Info;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System.Net;
using System.Text;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using System.Net.Http;

namespace ElteRex.Proxy
{
    public static class ProxyUtil
    {
        /// <summary>
        /// Headers that describe one connection rather than the message, so CopyRequestHeaders does
        /// not pass them on to the backend. Lookups ignore case, so "connection" also matches.
        /// </summary>
        public static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
        {
            "Connection",
            "Keep-Alive",
            "Proxy-Authenticate",
            "Proxy-Authorization",
            "TE",
            "Trailers",
            "Transfer-Encoding",
            "Upgrade"
        };

        /// <summary>
        /// In System.Net.Http these names belong to HttpContent.Headers rather than the request
        /// headers, so CopyRequestHeaders skips them and they would have to be set on the outgoing
        /// content.
        /// </summary>
        private static readonly HashSet<string> ContentHeaders = new(StringComparer.OrdinalIgnoreCase)
        {
            "Content-Length", "Content-Type", "Content-Encoding",
            "Content-Language", "Content-Location", "Content-MD5",
            "Content-Range", "Content-Disposition", "Expires", "Last-Modified",
            "Allow"
        };

        /// <summary>
        /// The headers that AddNetcoHeaders writes; CopyRequestHeaders drops the client's copies so
        /// they are not forwarded as-is.
        /// </summary>
        private static readonly HashSet<string> NetcoHeaderNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "x-ich-trn", "x-ich-appref", "x-ich-src", "x-ich-dst",
            "x-ich-userid", "x-ich-se_uid", "x-ich-se_sid"
        };

        public static bool IsContentHeader(string headerName)
        {
            return ContentHeaders.Contains(headerName);
        }

        public static Uri BuildForwardedUri(HttpRequest request, BackendEndpoint backend)
        {
            // A request with no path goes to the backend root.
            string path = request.Path.HasValue ? request.Path.Value : "/";
            string query = request.QueryString.HasValue ? request.QueryString.Value : "";

            var scheme = string.IsNullOrWhiteSpace(backend.Scheme) ? "http" : backend.Scheme;

            var uri = new UriBuilder(scheme, backend.Host, backend.Port)
            {
                Path = path,
                Query = query.StartsWith("?") ? query.Substring(1) : query
            };

            return uri.Uri;
        }

        /// <summary>
        /// Copies each header except hop-by-hop, Host, content and x-ich-* ones; leaving Host out
        /// lets HttpClient take it from the outgoing URI. All values of a multi-valued header are
        /// added together and are not parsed or validated.
        /// </summary>
        public static void CopyRequestHeaders(HttpRequest incoming, HttpRequestMessage outgoing)
        {
            foreach (var h in incoming.Headers)
            {
                if (HopByHopHeaders.Contains(h.Key)) continue;
                if (h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)) continue;
                if (IsContentHeader(h.Key)) continue;
                if (NetcoHeaderNames.Contains(h.Key)) continue;

                outgoing.Headers.TryAddWithoutValidation(h.Key, h.Value.ToArray());
            }
        }

        /// <summary>
        /// Missing src, dst, sfunc and dfile become empty strings. atrn and itrn accept a stored
        /// int or text that parses as one; anything else gives -1, e.g. "42" gives 42 and "abc"
        /// gives -1.
        /// </summary>
        public static NetcoHeaders GetNetcoHeaders(this HttpContext http)
        {
            // Get Netco headers from HttpContext.Items for forwarding
            var netcoHeaders = new NetcoHeaders
            {
                src = http.Items["src"]?.ToString() ?? "",
                dst = http.Items["dst"]?.ToString() ?? "",
                atrn = http.Items["atrn"] is int atrn ? atrn : (http.Items["atrn"] != null && int.TryParse(http.Items["atrn"].ToString(), out var atrnVal) ? atrnVal : -1),
                itrn = http.Items["itrn"] is int itrn ? itrn : (http.Items["itrn"] != null && int.TryParse(http.Items["itrn"].ToString(), out var itrnVal) ? itrnVal : -1),
                sfunc = http.Items["sfunc"]?.ToString() ?? "",
                dfile = http.Items["dfile"]?.ToString() ?? ""
            };
            return netcoHeaders;
        }

        /// <summary>
        /// Always adds x-ich-trn from itrn. x-ich-appref, x-ich-src and x-ich-dst are added only
        /// when the outgoing message lacks them, so values set earlier win. The user and session
        /// headers are added only when not blank.
        /// </summary>
        public static void AddNetcoHeaders(HttpRequest incoming, HttpRequestMessage outgoing, int itrn, int atrn, string src, string dst, string userid = "", string se_uid = "", string se_sid = "")
        {
            // Add Netco headers to outgoing request
            outgoing.Headers.TryAddWithoutValidation("x-ich-trn", itrn.ToString());
            if (!outgoing.Headers.Contains("x-ich-appref"))
            {
                // 0 or more counts as a real application reference; the -1 that GetNetcoHeaders
                // gives for a missing atrn falls back to the incoming header. Example: atrn -1
                // with an incoming appref of 7 forwards 7. If neither is present, the header is
                // left out.
                if (atrn > -1)
                {
                    outgoing.Headers.TryAddWithoutValidation("x-ich-appref", atrn.ToString());
                }
                else if (!string.IsNullOrWhiteSpace(incoming.Headers["x-ich-appref"]))
                {
                    outgoing.Headers.TryAddWithoutValidation("x-ich-appref", incoming.Headers["x-ich-appref"].ToString());
                }
            }
            if (!outgoing.Headers.Contains("x-ich-src"))
            {
                outgoing.Headers.TryAddWithoutValidation("x-ich-src", src);
            }
            if (!outgoing.Headers.Contains("x-ich-dst"))
            {
                outgoing.Headers.TryAddWithoutValidation("x-ich-dst", dst);
            }
            // Add optional user headers if provided
            if (!string.IsNullOrWhiteSpace(userid))
            {
                outgoing.Headers.TryAddWithoutValidation("x-ich-userid", userid);
            }
            if (!string.IsNullOrWhiteSpace(se_uid))
            {
                outgoing.Headers.TryAddWithoutValidation("x-ich-se_uid", se_uid);
            }
            if (!string.IsNullOrWhiteSpace(se_sid))
            {
                outgoing.Headers.TryAddWithoutValidation("x-ich-se_sid", se_sid);
            }
        }

        /// <summary>
        /// Only POST and PUT are read; other methods return (null, null). The body is read to its
        /// end as text, so this call consumes the request stream.
        /// </summary>
        public static async Task<(string raw, JsonElement? elem)> GetJsonBody(this HttpContext http, CancellationToken ct)
        {
            // Handle JSON body for POST or PUT
            string? bodyText = null;
            JsonElement? jsonBody = null;
            if (HttpMethods.IsPost(http.Request.Method) || HttpMethods.IsPut(http.Request.Method))
            {
                // A missing or unreadable body returns before any read.
                if (http?.Request?.Body == null || !http.Request.Body.CanRead)
                {
                    return (null, jsonBody);
                }
                using var reader = new StreamReader(http.Request.Body);
                bodyText = await reader.ReadToEndAsync(ct);
                // A blank body, or text that is not valid JSON, returns the raw text with a null
                // element, so the text is still available to the caller.
                if (!string.IsNullOrWhiteSpace(bodyText))
                {
                    try
                    {
                        var jsonDoc = JsonDocument.Parse(bodyText);
                        jsonBody = jsonDoc.RootElement;
                    }
                    catch
                    {
                        // Not valid JSON, keep as string
                    }
                }
            }
            return (bodyText, jsonBody);
        }

        /// <summary>
        /// Status and content type are set before writing, because they cannot change once the body
        /// has started. dfunc is echoed from the query string, or is empty. applicationPath is the
        /// upper-cased base name plus _HOME, e.g. svc gives SVC_HOME. The timestamp is in UTC with
        /// no zone marker.
        /// </summary>
        public static async Task SendBadRequestResponse(this HttpContext http, IOptionsMonitor<BackendConfig> cfg, string errorText, CancellationToken ct)
        {
            http.Response.StatusCode = StatusCodes.Status400BadRequest;
            http.Response.ContentType = "application/json; charset=utf-8";
            var responseBody = new Dictionary<string, object?>
            {
                ["dfunc"] = http.Request.Query.TryGetValue("dfunc", out var df) ? df.ToString() : "",
                ["status"] = "error",
                ["error"] = errorText,
                ["applicationPath"] = AppInfo.ProcessBaseName.ToUpper() + "_HOME",
                ["processName"] = AppInfo.ProcessName,
                ["processBaseName"] = AppInfo.ProcessBaseName,
                ["applicationVersion"] = AppInfo.Version,
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ["traceId"] = http.Items["TraceId"]?.ToString() ?? ""
            };
            // Default serializer options are used, so the keys keep the casing written above.
            await http.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(responseBody), ct);
        }

        /// <summary>
        /// Writes the same envelope as SendBadRequestResponse, but with status 200, "OK", an empty
        /// error and an extra message field. It is not an extension method.
        /// </summary>
        public static async Task SendOkResponse(HttpContext http, IOptionsMonitor<BackendConfig> cfg, string message, CancellationToken ct)
        {
            http.Response.StatusCode = StatusCodes.Status200OK;
            http.Response.ContentType = "application/json; charset=utf-8";
            var responseBody = new Dictionary<string, object?>
            {
                ["dfunc"] = http.Request.Query.TryGetValue("dfunc", out var df) ? df.ToString() : "",
                ["status"] = "OK",
                ["error"] = "",
                ["message"] = message,
                ["applicationPath"] = AppInfo.ProcessBaseName.ToUpper() + "_HOME",
                ["processName"] = AppInfo.ProcessName,
                ["processBaseName"] = AppInfo.ProcessBaseName,
                ["applicationVersion"] = AppInfo.Version,
                ["timestamp"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                ["traceId"] = http.Items["TraceId"]?.ToString() ?? ""
            };
            await http.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(responseBody), ct);
        }
    }
}
