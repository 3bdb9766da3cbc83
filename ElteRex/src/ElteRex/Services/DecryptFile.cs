/*
 * Decrypts a request body and returns it as UTF-8 text. The backend name in the request's Items
 * selects the Protector key and file-id flags. The body is buffered and checked for emptiness,
 * then decrypted with compression enabled and a fixed file id, then converted from a legacy code
 * page to UTF-8. Read, empty-body and unknown-operation problems are answered through
 * ProxyUtil.SendBadRequestResponse. A decryption failure is answered with a JSON error body
 * instead.
 */
#pragma warning disable CS8618
#pragma warning disable CS0219
#pragma warning disable CS8603
#pragma warning disable CS8604
using System.Text.Json;
using ElteRex.Proxy;
using FenvaNo.Config;
using FenvaNo.Services;
using Norvinia.Cryptography;
using Norvinia.Diagnostics;

namespace ElteRex.Services;

// Сервіс розшифровування даних
public static class DecryptFile
{
    public static async Task Decrypt([AsParameters] ApiContext ctx)
    {
        var http = ctx.Http;
        var cfg = ctx.Cfg;
        var ct = ctx.Ct;

        // The as-cast yields null for a missing or non-string item, so such requests fall to
        // BACKEND_NAME_DEFAULT and take the default settings below rather than the
        // undefined-operation error.
        var backend = http.Items[Constants.BACKEND_NAME_KEY] as string ?? Constants.BACKEND_NAME_DEFAULT;
        var operation = backend;

        Trace.Info("/decryptFileGET", $"START OPERATIONetFileGET, backend={operation}");

        byte[] requestBody;

        try
        {
            // The whole body is buffered so its length can be checked and the protector receives
            // one array, so memory use grows with request size.
            using var memoryStream = new MemoryStream();
            await http.Request.Body.CopyToAsync(memoryStream, ct);
            requestBody = memoryStream.ToArray();
        }
        catch (Exception ex)
        {
            Trace.Error("/decryptFileGET", $"ERROR READ V2 DATA: {ex.Message}");
            await ProxyUtil.SendBadRequestResponse(http, cfg, "ERROR READ V2 DATA", ct);
            return;
        }

        // An empty body is rejected before any Protector is created or configured.
        if (requestBody.Length == 0)
        {
            await ProxyUtil.SendBadRequestResponse(http, cfg, "ERROR EMPTY V2 DATA", ct);
            return;
        }

        Trace.Info("/decryptFileGET", $"INCOMING FILE IN V2 DATA FORMAT, SIZE={requestBody.Length}, backend={operation}");

        // --- Decryption ---
        var protector = new Protector();

        switch (operation)
        {
            // Only this operation uses the file id actively and may decompress without a key. The
            // default and options-database cases set identical flags and differ only in Key.
            case Constants.BACKEND_NAME_DECRYPT:
                protector.Key = "DECRYPT_KEY_PLACEHOLDER";
                protector.UseFileId = true;
                protector.PassiveFileId = false;
                protector.DecompressWithoutKey = true;
                break;
            case Constants.BACKEND_NAME_DEFAULT:
                protector.Key = "DEFAULT_KEY_PLACEHOLDER";
                protector.UseFileId = false;
                protector.PassiveFileId = true;
                protector.DecompressWithoutKey = false;
                break;
            case Constants.BACKEND_NAME_OPTIONSDB:
                protector.Key = "OPTIONSDB_KEY_PLACEHOLDER";
                protector.UseFileId = false;
                protector.PassiveFileId = true;
                protector.DecompressWithoutKey = false;
                break;
            // Reached only by a string backend name that matches none of the cases above.
            default:
                await ProxyUtil.SendBadRequestResponse(http, cfg, $"OPERATION CANNOT BE UNDEFINED={operation}", ct);
                return;
        }

        // These are set after the switch, so they apply to every accepted operation, and FileId is
        // the same fixed value for all requests.
        protector.IsDataCompressed = true;
        protector.FileId = "1";

        byte[] decrypted;

        try
        {
            decrypted = protector.Decryption(requestBody, false);
        }
        catch (Exception ex)
        {
            Trace.Error("/decryptFileGET", $"ERROR DECRYPTION: {ex.Message}");

            // A decryption failure is reported with status 200 and a JSON body whose Result is
            // "error", so callers must inspect the body, not the status code.
            http.Response.StatusCode = 200;
            http.Response.ContentType = "application/json";

            await http.Response.WriteAsync(
                JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["Result"] = "error",
                    ["error"] = "Decryption error"
                }),
                ct);
            return;
        }

        // --- Decoding from Windows-1251 to UTF8 ---
        var encoding = System.Text.Encoding.GetEncoding(Constants.LEGACY_ENCODING);
        // The bytes are decoded with the legacy code page and re-encoded as UTF-8. With a
        // single-byte code page, each byte above 127 that maps to a non-ASCII character becomes
        // two or three bytes. For example, 10 such bytes turn into at least 20, so responseBody
        // can be longer than decrypted.
        var decryptedString = encoding.GetString(decrypted);
        var responseBody = System.Text.Encoding.UTF8.GetBytes(decryptedString);

        Trace.Info("/decryptFileGET",
            $"DECRYPTION FINISH SIZE={decrypted.Length}, " +
            $"COMPRESSED SIZE={responseBody.Length}, " +
            $"charset=windows-1251");

        http.Response.StatusCode = 200;
        http.Response.ContentType = "text/plain; charset=UTF-8";
        // ContentLength comes from the UTF-8 array, so it matches exactly the bytes written below.
        http.Response.ContentLength = responseBody.Length;

        await http.Response.Body.WriteAsync(responseBody, ctx.Ct);
    }
}
