/*
 * Exposes HTTP endpoints that take a list of data items, convert each value to a downstream hex
 * form, and pass the request to CsCommsAPI's set, get or transparent handler. The request can
 * arrive as a JSON body or as query parameters. SendDataApiAsync is the shared path: it makes sure
 * the NmsIdFile is loaded, builds a request JSON string into HttpContext.Items, and captures the
 * handler's output in a memory stream. It then parses that output back into a DataApiResponse,
 * converting values in the reverse direction, and writes it as JSON. The loaded id file and any
 * load error sit in static fields shared by all requests.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using FenvaNo.Services;
using NmsConverter;
using Norvinia.Data;

namespace ElteRex.Services;

using FenvaNo.Model;
using Utils;

public static partial class CsDataAPI
{
    /// <summary>
    /// Set by CheckNmsIdInit; stays null until a load succeeds and remains null after a failed
    /// load.
    /// </summary>
    private static IPresentationProvider? _nmsIdFile = null;
    /// <summary>
    /// Non-empty once a load has failed; CheckNmsIdInit then returns it on every later call and
    /// does not try again.
    /// </summary>
    private static string _lastLoadError = string.Empty;
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false
    };

    #region API
    /// <summary>
    /// This endpoint and the next two pass no request object, so the request is read from the HTTP
    /// body; they differ only in the key that picks the comms handler.
    /// </summary>
    public static async Task SetDataAPI([AsParameters] ApiContext ctx)
    {
        await SendDataApiAsync(ctx, SetKey);
    }

    public static async Task GetDataAPI([AsParameters] ApiContext ctx)
    {
        await SendDataApiAsync(ctx, GetKey);
    }

    public static async Task TranspDataAPI([AsParameters] ApiContext ctx)
    {
        await SendDataApiAsync(ctx, TranspKey);
    }

    public static async Task DataCliAPI([AsParameters] ApiContext ctx)
    {
        // Takes the first of the two query keys that has a non-empty value and lowercases it
        // before the comparisons below; a missing verb falls back to get.
        string method = GetRequestParam(ctx.Http.Request.Query, m_verbKey, m_verbKeySat).ToLower();
        if (method.Length == 0) method = GetKey;
        // Only get and set are allowed here, so the transparent handler cannot be reached through
        // this endpoint.
        if (method != GetKey && method != SetKey)
        {
            ctx.Http.Response.StatusCode = StatusCodes.Status400BadRequest;
            await ctx.Http.Response.WriteAsync(m_err_method_query, ctx.Ct);
            return;
        }

        var media = GetRequestParam(ctx.Http.Request.Query, m_mediaJKey, m_mediaKey);
        var prot = GetRequestParam(ctx.Http.Request.Query, m_protJKey, m_protKeySat);
        var bodyStr = GetRequestParam(ctx.Http.Request.Query, m_dataJKey, m_dataKeySat);
        // With no data parameter, m_empty_data is used instead; it still has to deserialize to a
        // list, or the request is rejected below.
        if (bodyStr.Length == 0) bodyStr = m_empty_data;

        List<DataApiItem>? data = null;
        // Exceptions are swallowed so that malformed JSON and a literal JSON null both end in the
        // same 400 response.
        try { data = JsonSerializer.Deserialize<List<DataApiItem>>(bodyStr, _jsonOptions); } catch { }
        if (data is null)
        {
            ctx.Http.Response.StatusCode = StatusCodes.Status400BadRequest;
            await ctx.Http.Response.WriteAsync(m_err_method_data, ctx.Ct);
            return;
        }

        // Setting Verb matters later: ParseDataApiJson copies the verb into the response only when
        // the request carried one.
        var reqObj = new DataApiRequest { Verb = method, Media = media, Prot = prot, Data = data };
        await SendDataApiAsync(ctx, method, reqObj);
    }
    #endregion

    #region IB
    public static async Task GetIBMetaAPI([AsParameters] ApiContext ctx)
    {
        var err = CheckNmsIdInit();
        if (err.Length > 0)
        {
            ctx.Http.Response.StatusCode = StatusCodes.Status404NotFound;
            await ctx.Http.Response.WriteAsync(err + m_log_append, ctx.Ct);
            return;
        }
        string netcoVersion = m_empty_string;
        string specVersion = m_empty_string;
        string ibMetaLastDate = m_empty_string;
        // The three strings are filled by ref; any the provider leaves untouched stay
        // m_empty_string.
        _nmsIdFile!.GetInformationBaseVersion(ref netcoVersion, ref specVersion, ref ibMetaLastDate);
        var info = m_log_net_info_prefix + netcoVersion + m_endl_prefix +
                   m_log_spec_info_prefix + specVersion + m_endl_prefix +
                   m_log_IBMeta_info_prefix + ibMetaLastDate + m_endl_prefix;
        ctx.Http.Response.ContentType = s_http_ct_text;
        await ctx.Http.Response.WriteAsync(info, ctx.Ct);
    }
    #endregion

    /// <summary>
    /// path selects the comms handler and also becomes the verb in the built JSON; a null reqBody
    /// means the request is read from the HTTP body.
    /// </summary>
    private static async Task SendDataApiAsync(ApiContext ctx, string path, DataApiRequest? reqBody = null)
    {
        var err = CheckNmsIdInit();
        if (err.Length > 0)
        {
            ctx.Http.Response.StatusCode = StatusCodes.Status404NotFound;
            await ctx.Http.Response.WriteAsync(err + m_log_append, ctx.Ct);
            return;
        }

        DataApiRequest body;
        if (reqBody is not null)
        {
            body = reqBody;
        }
        else
        {
            using var sr = new StreamReader(ctx.Http.Request.Body);
            var json = await sr.ReadToEndAsync(ctx.Ct);
            DataApiRequest? parsed = null;
            try { parsed = JsonSerializer.Deserialize<DataApiRequest>(json, _jsonOptions); } catch { }
            if (parsed is null)
            {
                ctx.Http.Response.StatusCode = StatusCodes.Status400BadRequest;
                await ctx.Http.Response.WriteAsync(m_err_data_return, ctx.Ct);
                return;
            }
            body = parsed;
        }

        // The built JSON string is handed to the comms handler through Items, under two keys,
        // together with the path and the msgpack flag.
        ctx.Http.Items[m_headerObject] = BuildDataApiJson(body, path);
        ctx.Http.Items[m_headerJsonStr] = ctx.Http.Items[m_headerObject];
        ctx.Http.Items[m_headerSat] = path;
        ctx.Http.Items[m_useMsgpackKey] = true;

        // The response body is swapped for a memory stream so the handler's output is captured
        // instead of reaching the client. The original stream is put back before the final
        // response is written.
        var memStream = new MemoryStream();
        var origStream = ctx.Http.Response.Body;
        ctx.Http.Response.Body = memStream;
        // For a path that matches none of the three keys, no handler runs and the captured text is
        // empty. Parsing then fails, and the response carries m_retvalBad.
        if (path == SetKey)
            await CsCommsAPI.SetAPI(ctx);
        else if (path == GetKey)
            await CsCommsAPI.GetAPI(ctx);
        else if (path == TranspKey)
            await CsCommsAPI.TranspAPI(ctx);

        // The handler left the position at the end of what it wrote, so the stream is rewound
        // before reading.
        memStream.Seek(0, SeekOrigin.Begin);
        var data = await new StreamReader(memStream).ReadToEndAsync(ctx.Ct);

        ctx.Http.Response.Body = origStream;
        var respObj = ParseDataApiJson(data, body);

        ctx.Http.Response.ContentType = s_http_ct_text;
        await ctx.Http.Response.WriteAsync(System.Text.Json.JsonSerializer.Serialize(respObj, _jsonOptions), ctx.Ct);
    }

    /// <summary>
    /// A load is tried only when there is neither a loaded file nor a recorded error, so one
    /// failure stays for the life of the process.
    /// </summary>
    private static string CheckNmsIdInit()
    {
        if (_nmsIdFile is null && _lastLoadError.Length == 0)
        {
            // The file is looked up relative to the current working directory, not the application
            // base path.
            var file = Path.Combine(Directory.GetCurrentDirectory(), m_nms_bin_file);
            if (!File.Exists(file))
                _lastLoadError = m_err_nms_bin_missing;
            try
            {
                if (_lastLoadError.Length == 0)
                    _nmsIdFile = new NmsConverter.NmsIdFile(file);
            }
            catch (Exception e)
            {
                _lastLoadError = m_err_nms_bin_load + e.Message;
            }
        }
        return _lastLoadError;
    }

    /// <summary>
    /// The first key wins; an empty value counts as absent, so the second key is tried next.
    /// </summary>
    private static string GetRequestParam(IQueryCollection query, string key, string key_sat)
    {
        if (query.TryGetValue(key, out var val) && !string.IsNullOrEmpty(val))
            return val!;
        if (query.TryGetValue(key_sat, out var val_sat) && !string.IsNullOrEmpty(val_sat))
            return val_sat!;
        return string.Empty;
    }

    /// <summary>
    /// The JSON is assembled by string concatenation. String values go through
    /// JsonSerializer.Serialize for quoting and escaping, while ErrorBudget, TimeoutMs and Idx are
    /// appended as raw numbers.
    /// </summary>
    private static string BuildDataApiJson(DataApiRequest request, string method)
    {
        var dataItems = request.Data.Select(item =>
        {
            var value = item.V;
            // A known function code takes precedence, and if its conversion returns null the
            // original value is kept. Otherwise the id file converts the value when it supports
            // the id, and any other value is passed through unchanged.
            if (ConversionFunctions.IsKnownFunctionCode(item.F))
            {
                var hex = ConversionFunctions.ValueToDownstreamHex(item.F, item.V);
                if (hex is not null) value = hex;
            }
            else if (_nmsIdFile is not null && _nmsIdFile.IsIdSupported(item.Id))
            {
                value = _nmsIdFile.TextToBinHex(item.Id, item.V, null, out int _);
            }

            var itemProps = new List<string>
            {
                m_headerDataId + JsonSerializer.Serialize(item.Id, _jsonOptions),
                m_headerDataV + JsonSerializer.Serialize(value, _jsonOptions)
            };
            // A missing or negative Idx is left out of the item entirely.
            if (item.Idx.HasValue && item.Idx.Value >= 0)
                itemProps.Add(m_headerDataIdx + item.Idx.Value);
            if (!string.IsNullOrEmpty(item.IOpt))
                itemProps.Add(m_headerIO + JsonSerializer.Serialize(item.IOpt, _jsonOptions));
            return m_headerBraceL + string.Join(m_endl_prefix, itemProps) + m_headerBraceR;
        });

        return m_headerBraceL +
               m_headerVerb + JsonSerializer.Serialize(method, _jsonOptions) +
               m_headerMedia + JsonSerializer.Serialize(request.Media, _jsonOptions) +
               m_headerProt + JsonSerializer.Serialize(request.Prot, _jsonOptions) +
               m_endl_prefix +
               m_headerErrorBudget + request.ErrorBudget + m_endl_prefix +
               m_headerTimeout + request.TimeoutMs + m_endl_prefix +
               m_headerDataArr +
               string.Join(m_endl_prefix, dataItems) +
               m_headerDataArrEnd +
               m_headerBraceR;
    }

    private static DataApiResponse ParseDataApiJson(string json, DataApiRequest request)
    {
        var result = new DataApiResponse();

        // Function codes are remembered per (Id, Idx or -1), so reply items can be converted back.
        // For example, a request item with Id "A", no Idx and a known code is stored under ("A",
        // -1). A reply element with id "A" and no idx then finds that code.
        var dataMap = request.Data
            .Where(item => ConversionFunctions.IsKnownFunctionCode(item.F))
            .ToDictionary(
                item => (item.Id, item.Idx ?? -1),
                item => item.F!);

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // The verb is copied only for requests that carried one, such as those built by
            // DataCliAPI.
            if (!string.IsNullOrEmpty(request.Verb))
                result.Verb = root.TryGetProperty(m_headerVerb, out var vp) ? (vp.GetString() ?? m_empty_string) : m_empty_string;

            result.Status = root.TryGetProperty(m_headerStatus, out var sp) ? (sp.GetString() ?? m_empty_string) : m_empty_string;
            result.Error = root.TryGetProperty(m_headerError, out var ep) ? (ep.GetString() ?? m_empty_string) : m_empty_string;
            result.Media = root.TryGetProperty(m_headerMedia, out var mp) ? (mp.GetString() ?? m_empty_string) : m_empty_string;
            result.Prot = root.TryGetProperty(m_headerProt, out var pp) ? (pp.GetString() ?? m_empty_string) : m_empty_string;

            result.API = m_headerDataArr;

            if (root.TryGetProperty(m_headerDataArr, out var dArr) && dArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in dArr.EnumerateArray())
                {
                    var id = el.TryGetProperty(m_headerDataId, out var idp) ? (idp.GetString() ?? m_empty_string) : m_empty_string;
                    var val = el.TryGetProperty(m_headerDataV, out var vpv) ? (vpv.GetString() ?? m_empty_string) : m_empty_string;
                    // A missing or non-integer idx becomes -1, the same default used when building
                    // dataMap, so the lookups line up.
                    var idx = el.TryGetProperty(m_headerDataIdx, out var idxp) && idxp.TryGetInt32(out var idxVal) ? idxVal : -1;

                    var respFcStr = dataMap.GetValueOrDefault((id, idx));
                    // This mirrors BuildDataApiJson in reverse: the remembered function code is
                    // tried first, then the id file.
                    if (respFcStr is not null)
                    {
                        var conv = Utils.ConversionFunctions.DownstreamHexToValue(respFcStr, val);
                        if (conv is not null) val = conv;
                    }
                    else if (_nmsIdFile is not null && _nmsIdFile.IsIdSupported(id))
                    {
                        int dummy = 0;
                        val = _nmsIdFile.BinHexToText(id, val, null, out dummy);
                    }

                    // F is set only for items matched in dataMap; for all others it is null.
                    var dataItem = new DataApiItem
                    {
                        Id = id,
                        V = val,
                        F = respFcStr
                    };
                    // As on the request side, Idx is left unset rather than stored as -1.
                    if (idx >= 0) dataItem.Idx = idx;

                    if (el.TryGetProperty(m_headerIO, out var iop) && iop.ValueKind == JsonValueKind.String)
                    {
                        var ioStr = iop.GetString();
                        if (!string.IsNullOrEmpty(ioStr))
                            dataItem.IOpt = ioStr;
                    }

                    result.Data.Add(dataItem);
                }
            }
        }
        catch
        {
            result.Status = m_retvalBad;
            result.Error = m_err_data_parse;
        }

        return result;
    }
}
