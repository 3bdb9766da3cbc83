/*
 * Helpers shared by the proxy handlers. They copy routing values that earlier steps stored in
 * HttpContext.Items into a header object, read a POST or PUT body once as raw text plus parsed
 * JSON, and write the fixed-shape JSON status reply. The error reply and the OK reply build the
 * same dictionary of invoke id, status, messages, process info, send time and log id. They differ
 * only in the status code, the status value and which message field is filled, and neither reads
 * its cfg argument.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Options;
using FenvaNo.Config;
using FenvaNo.Info;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace ControllerApi.Proxy
{
    using Microsoft.AspNetCore.Http;

    /// <summary>
    /// Holder for the forwarded routing values, in which strings default to empty and the turn
    /// counters to zero.
    /// </summary>
    public class NetcoHeaders
    {
        public string src { get; set; } = System.String.Empty;
        public string dst { get; set; } = System.String.Empty;
        public int itrn { get; set; } = 0;
        public int atrn { get; set; } = 0;
        public string sfunc { get; set; } = System.String.Empty;
        public string dfile { get; set; } = System.String.Empty;
        public bool is_sync { get; set; } = false;
        public string userid { get; set; } = System.String.Empty;
        public string se_uid { get; set; } = System.String.Empty;
        public string se_sid { get; set; } = System.String.Empty;
    }

    public static class ProxyUtil
    {
        public static NetcoHeaders GetNetcoHeaders(HttpContext http)
        {
            // Only src, dst, both turn counters, sfunc and dfile are filled here, so the remaining
            // fields keep their defaults.
            var headers = new NetcoHeaders();
            // X-Ncc-... 系のヘッダ情報の転送
            headers.src = http.Items[AppConst.Key_SrcApp]?.ToString() ?? "";
            headers.dst = http.Items[AppConst.Key_DstApp]?.ToString() ?? "";
            // Each turn counter accepts a boxed int or text that parses as an int, and a missing
            // or unparsable value becomes -1, so "3" gives 3 and "x" gives -1.
            headers.atrn = http.Items[AppConst.Key_NctpTurnAsk] is int n ? n :
                       (http.Items[AppConst.Key_NctpTurnAsk] != null && int.TryParse(http.Items[AppConst.Key_NctpTurnAsk].ToString(), out var p) ? p : -1);
            headers.itrn = http.Items[AppConst.Key_NctpTurnIs] is int m ? m :
                       (http.Items[AppConst.Key_NctpTurnIs] != null && int.TryParse(http.Items[AppConst.Key_NctpTurnIs].ToString(), out var q) ? q : -1);
            headers.sfunc = http.Items[AppConst.Key_SrcFunc]?.ToString() ?? "";
            headers.dfile = http.Items[AppConst.Key_DstFile]?.ToString() ?? "";
            return headers;
        }

        public static async Task<(string? raw, JsonElement? json)> GetJsonBody(HttpContext http, CancellationToken ct)
        {
            JsonElement? json = null;
            string? rawBody = null;

            // bodyを取得して File もしくは Processへ
            var isJsonMethod = HttpMethods.IsPost(http.Request.Method) || HttpMethods.IsPut(http.Request.Method);
            // Bodies of other methods are left unread, and the caller gets (null, null).
            if (!isJsonMethod) return (null, null);
            if (http?.Request?.Body == null || !http.Request.Body.CanRead) return (null, null);

            // Disposing the reader also disposes the request body stream, which has already been
            // read to its end, so the body can't be read again and callers must keep the returned
            // values.
            using var reader = new StreamReader(http.Request.Body);
            rawBody = await reader.ReadToEndAsync(ct);

            if (!string.IsNullOrWhiteSpace(rawBody))
            {
                // A parse failure still returns the raw text with null JSON, and whitespace-only
                // bodies are never parsed.
                try { json = JsonDocument.Parse(rawBody).RootElement; } catch { json = null; }
            }
            return (rawBody, json);
        }

        public static async Task SendBadRequestResponse(HttpContext http, IOptionsMonitor<BackendConfig> cfg, string errorText, CancellationToken ct)
        {
            // Fixes the status code at 400 and otherwise behaves like SendErrorResponse.
            await SendErrorResponse(http, cfg, 400, errorText, ct);
        }

        public static async Task SendErrorResponse(HttpContext http, IOptionsMonitor<BackendConfig> cfg, int httpStatusCode, string errorText, CancellationToken ct)
        {
            http.Response.StatusCode = httpStatusCode;
            http.Response.ContentType = AppConst.ContentType_JSON;
            // The invoke id is echoed from the query string, not from a header, and is empty when
            // that key is absent.
            var result = new Dictionary<string, string>()
            {
                [AppConst.HeaderKey_NetcoInvokeId] = http.Request.Query.TryGetValue(AppConst.HeaderKey_NetcoInvokeId, out var invokeId) ? invokeId.ToString() : "",
                [AppConst.HeaderKey_NetcoStatus] = AppConst.status_NG,
                [AppConst.HeaderKey_NetcoErrorMessage] = errorText,
                [AppConst.HeaderKey_NetcoStatusMsg] = AppConst.ERR_MSG_PLEASE_CHK_SRC_LOG,
                [AppConst.Key_ProcessName] = AppInfo.ProcessName,
                [AppConst.Key_ProcessBaseName]     = AppInfo.ProcessBaseName,
                [AppConst.Key_VersionString] = AppInfo.Version,
                [AppConst.HeaderKey_NetcoSentAt] = DateTimeOffset.UtcNow.ToString(AppConst.FMT_DATETIME_LOG),
            };
            // The log id falls back to an empty string when no earlier step stored one in Items.
            result[AppConst.HeaderKey_NetcoLogid] = http.Items[AppConst.Key_Logid]?.ToString() ?? "";
            string responseBody = JsonSerializer.Serialize(result);
            await http.Response.WriteAsync(responseBody, ct);
        }

        /// <summary>
        /// Always answers 200 with the OK status and an empty error message, and puts the caller's
        /// text in the status-message field.
        /// </summary>
        public static async Task SendOkResponse(HttpContext http, IOptionsMonitor<BackendConfig> cfg, string message, CancellationToken ct)
        {
            http.Response.StatusCode = 200;
            http.Response.ContentType = AppConst.ContentType_JSON;
            var result = new Dictionary<string, string>()
            {
                [AppConst.HeaderKey_NetcoInvokeId] = http.Request.Query.TryGetValue(AppConst.HeaderKey_NetcoInvokeId, out var invokeId) ? invokeId.ToString() : "",
                [AppConst.HeaderKey_NetcoStatus] = AppConst.status_OK,
                [AppConst.HeaderKey_NetcoErrorMessage] = "",
                [AppConst.HeaderKey_NetcoStatusMsg] = message,
                [AppConst.Key_ProcessName] = AppInfo.ProcessName,
                [AppConst.Key_ProcessBaseName]     = AppInfo.ProcessBaseName,
                [AppConst.Key_VersionString] = AppInfo.Version,
                [AppConst.HeaderKey_NetcoSentAt] = DateTimeOffset.UtcNow.ToString(AppConst.FMT_DATETIME_LOG),
            };
            result[AppConst.HeaderKey_NetcoLogid] = http.Items[AppConst.Key_Logid]?.ToString() ?? "";
            string responseBody = JsonSerializer.Serialize(result);
            await http.Response.WriteAsync(responseBody, ct); 
        }
    }
}
