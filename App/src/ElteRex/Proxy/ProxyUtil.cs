/*
 * Helpers for a proxy that forwards HTTP requests. They pull routing values that earlier steps
 * stored in HttpContext.Items and copy them as custom headers onto an outgoing HttpRequestMessage.
 * They also read a POST or PUT body as text and JSON, and write JSON status replies of a fixed
 * shape. The error reply and the OK reply share one payload layout and differ only in status code,
 * response status and description.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using FenvaNo.Services;
using FenvaNo.Names;

namespace ElteRex.Proxy
{
    public static class ProxyUtil
    {
        /// <summary>
        /// Public set of header names that ignores case, so a name differing only in letter case
        /// from an entry still matches.
        /// </summary>
        public static readonly HashSet<string> HopByHopHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            FieldNames.content_length,
            FieldNames.Host,
            FieldNames.connection,
            FieldNames.Transfer_Encoding,
            FieldNames.keep_alive,
            FieldNames.Upgrade,
            FieldNames.Proxy_Authorization,
            FieldNames.Proxy_Authenticate
        };

        private static readonly HashSet<string> ContentHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            FieldNames.Allow,
            FieldNames.Content_Disposition,
            FieldNames.Content_Encoding,
            FieldNames.Content_Language,
            FieldNames.Content_Length,
            FieldNames.Content_Location,
            FieldNames.Content_MD5,
            FieldNames.Content_Range,
            FieldNames.Content_Type,
            FieldNames.Expires,
            FieldNames.Last_Modified,
        };
        /// <summary>
        /// Tests the name against ContentHeaders, ignoring case.
        /// </summary>
        public static bool IsContentHeader(string headerName)
        {
            return ContentHeaders.Contains(headerName);
        }

        /// <summary>
        /// Builds NetcoHeaders from values that earlier request handling stored in Items, and a
        /// missing string item becomes "". Each trace number takes a stored int as it is, otherwise
        /// parses the item's string form, and otherwise falls back to -1. For example, an Items
        /// value of "42" gives 42, while "abc" or no entry gives -1.
        /// </summary>
        public static NetcoHeaders GetNetcoHeaders(HttpContext http)
        {
            return new NetcoHeaders
            {
                src = http.Items[FieldNames.src]?.ToString() ?? "",
                dst = http.Items[FieldNames.dst]?.ToString() ?? "",
                atrn = http.Items[FieldNames.atrn] switch
                {
                    int i => i,
                    var v when (http.Items[FieldNames.atrn] is not null && int.TryParse(http.Items[FieldNames.atrn].ToString(), out var n)) => n,
                    _ => -1
                },
                itrn = http.Items[FieldNames.itrn] switch
                {
                    int i => i,
                    var v when (http.Items[FieldNames.itrn] is not null && int.TryParse(http.Items[FieldNames.itrn].ToString(), out var n)) => n,
                    _ => -1
                },
                sfunc = http.Items[FieldNames.sfunc]?.ToString() ?? "",
                dfile = http.Items[FieldNames.dfile]?.ToString() ?? "",
            };
        }

        /// <summary>
        /// Writes routing headers onto the outgoing request. itrn is always added, and
        /// TryAddWithoutValidation appends another value if that header already exists. atrn, src
        /// and dst are added only when the outgoing request lacks them, so values set earlier take
        /// precedence. userid, se_uid and se_sid are skipped when blank.
        /// </summary>
        public static void AddNetcoHeaders(HttpRequest incoming, HttpRequestMessage outgoing, int itrn, int atrn, string src, string dst,
            string userid="", string se_uid="", string se_sid="")
        {
            outgoing.Headers.TryAddWithoutValidation(FieldNames.itrn, itrn.ToString());
            if (!outgoing.Headers.Contains(FieldNames.atrn))
            {
                // -1 means no value, and any number from 0 up is used. Example: atrn = -1 with an
                // incoming atrn header of "7" forwards "7", while atrn = 3 forwards "3" whatever
                // the incoming header holds.
                if (atrn > -1)
                {
                    outgoing.Headers.TryAddWithoutValidation(FieldNames.atrn, atrn.ToString());
                }
                else if (!string.IsNullOrWhiteSpace((string)incoming.Headers[FieldNames.atrn]))
                {
                    // propagate incoming atrn if we didn't receive a value in the request body
                    outgoing.Headers.TryAddWithoutValidation(FieldNames.atrn, incoming.Headers[FieldNames.atrn].ToString());
                }
            }
            if (!outgoing.Headers.Contains(FieldNames.src))
            {
                outgoing.Headers.TryAddWithoutValidation(FieldNames.src, src);
            }
            if (!outgoing.Headers.Contains(FieldNames.dst))
            {
                outgoing.Headers.TryAddWithoutValidation(FieldNames.dst, dst);
            }
            if (!(string.IsNullOrWhiteSpace(userid)))
            {
                outgoing.Headers.TryAddWithoutValidation(FieldNames.userid, userid);
            }
            if (!(string.IsNullOrWhiteSpace(se_uid)))
            {
                outgoing.Headers.TryAddWithoutValidation(FieldNames.se_uid, se_uid);
            }
            if (!(string.IsNullOrWhiteSpace(se_sid)))
            {
                outgoing.Headers.TryAddWithoutValidation(FieldNames.se_sid, se_sid);
            }
        }

        /// <summary>
        /// Reads the body only for POST and PUT, and every other method returns (null, null). It
        /// returns both the raw text and the parsed root, so callers can tell a missing body (both
        /// null) from text that is blank or not JSON (text set, root null).
        /// </summary>
        public static async Task<(string bodyText, JsonElement? root)> GetJsonBody(HttpContext http, CancellationToken ct)
        {
            string? bodyText = null;
            JsonElement? root = null;
            bool validMethodWithContent = (HttpMethods.IsPost(http.Request.Method)
                    || HttpMethods.IsPut(http.Request.Method));

            if (!validMethodWithContent)
                return (null, null);

            // if no body, nothing to do
            if ((http?.Request?.Body == null) || (!http.Request.Body.CanRead))
                return (null, null);

            // Disposing the reader also disposes the request body stream, so the body cannot be
            // read again after this call.
            using var sr = new StreamReader(http.Request.Body);
            bodyText = await sr.ReadToEndAsync(ct);

            if (!string.IsNullOrWhiteSpace(bodyText))
            {
                // A parse failure leaves root null while bodyText is still returned.
                try
                {
                    // Parse bodyText as JSON and store it in a JsonElement
                    root = JsonDocument.Parse(bodyText).RootElement;
                }
                catch
                {
                    // handled by caller
                }
            }

            return (bodyText, root);
        }

        public static async Task SendBadRequestResponse(HttpContext http, Microsoft.Extensions.Options.IOptionsMonitor<FenvaNo.Config.BackendConfig> cfg, string errorText, CancellationToken ct)
        {
            // Calls SendErrorResponse with status 400.
            await SendErrorResponse(http, cfg, 400, errorText, ct);
        }

        /// <summary>
        /// Status and content type are set before WriteAsync because headers cannot change once the
        /// body has started. The http_status_code field echoes a query parameter of that name when
        /// one is present, and is "" otherwise. ch_netco is the process base name in upper case
        /// with a fixed suffix appended, timestamp is the current UTC time, and queryUrl_Base comes
        /// from Items.
        /// </summary>
        public static async Task SendErrorResponse(HttpContext http, Microsoft.Extensions.Options.IOptionsMonitor<FenvaNo.Config.BackendConfig> cfg, int httpStatusCode, string errorText, CancellationToken ct)
        {
            http.Response.StatusCode = httpStatusCode;
            http.Response.ContentType = ApiConstants.application_json_UTF8;

            var payload = new Dictionary<string, string?>
            {
                [FieldNames.http_status_code] =
                    http.Request.Query.TryGetValue(FieldNames.http_status_code, out var hsc)
                        ? hsc.ToString()
                        : "",  // We don't know what it should have been
                [FieldNames.response_status] = ApiConstants.ERROR,
                [FieldNames.response_description] = errorText,
                // General items passed back
                [FieldNames.ch_netco] = FenvaNo.Info.AppInfo.ProcessBaseName.ToUpper() + FieldNames.__NETCO,
                [FieldNames.bn_process_name] = FenvaNo.Info.AppInfo.ProcessName,
                [FieldNames.process_basename] = FenvaNo.Info.AppInfo.ProcessBaseName,
                [FieldNames.version] = FenvaNo.Info.AppInfo.Version,
                [FieldNames.timestamp] = DateTimeOffset.UtcNow.ToString(FormatStrings.DateTimeOffset_FromSpec),
                [FieldNames.queryUrl_Base] = http.Items[FieldNames.url_base]?.ToString() ?? ""
            };
            await http.Response.WriteAsync(JsonSerializer.Serialize(payload), ct);
        }

        /// <summary>
        /// Uses the same payload layout as SendErrorResponse, with status 200, the OK response
        /// status and an empty description.
        /// </summary>
        public static async Task SendOkResponse(HttpContext http, Microsoft.Extensions.Options.IOptionsMonitor<FenvaNo.Config.BackendConfig> cfg, string message, CancellationToken ct)
        {
            http.Response.StatusCode = 200;
            http.Response.ContentType = ApiConstants.application_json_UTF8;

            var payload = new Dictionary<string, string?>
            {
                [FieldNames.http_status_code] =
                    http.Request.Query.TryGetValue(FieldNames.http_status_code, out var hsc)
                        ? hsc.ToString()
                        : "",
                [FieldNames.response_status] = ApiConstants.OK,
                [FieldNames.response_description] = "",
                // General items passed back
                [FieldNames.ch_netco] = FenvaNo.Info.AppInfo.ProcessBaseName.ToUpper() + FieldNames.__NETCO,
                [FieldNames.bn_process_name] = FenvaNo.Info.AppInfo.ProcessName,
                [FieldNames.process_basename] = FenvaNo.Info.AppInfo.ProcessBaseName,
                [FieldNames.version] = FenvaNo.Info.AppInfo.Version,
                [FieldNames.timestamp] = DateTimeOffset.UtcNow.ToString(FormatStrings.DateTimeOffset_FromSpec),
                [FieldNames.queryUrl_Base] = http.Items[FieldNames.url_base]?.ToString() ?? ""
            };
            await http.Response.WriteAsync(JsonSerializer.Serialize(payload), ct);
        }
    }
}
