/*
 * Relays one incoming ASP.NET Core request to a backend endpoint and streams the backend's reply
 * back to the caller. ForwardAsync builds the target URI and copies the caller's headers, then
 * adds one header taken from http.Items and the routing values gathered by ProxyUtil. A body is
 * attached only for the single method matched by fa.fm.o(). The reply's status and headers are
 * copied before its body is streamed, and failures other than caller cancellation become a 502
 * with the exception message.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using FenvaNo.Config;

namespace ElteRex.Proxy;

public static class ProxyForwarder
{
    public static async Task ForwardAsync(HttpContext http, IHttpClientFactory factory, BackendEndpoint backend, CancellationToken ct)
    {
        var targetUri = ProxyUtil.BuildForwardedUri(http.Request, backend);
        var netcoHeaders = ProxyUtil.GetNetcoHeaders(http);

        using var requestMessage = new HttpRequestMessage
        {
            Method = new HttpMethod(http.Request.Method),
            RequestUri = targetUri
        };

        ProxyUtil.CopyRequestHeaders(http.Request, requestMessage);

        // The header named by fa.fm.Ed() is added only when header copying did not already bring
        // it; its value comes from http.Items under the same key and may be null.
        if (!requestMessage.Headers.Contains(fa.fm.Ed()))
        {
            requestMessage.Headers.Add(fa.fm.Ed(), http.Items[fa.fm.Ed()]?.ToString());
        }

        ProxyUtil.AddNetcoHeaders(http.Request, requestMessage, netcoHeaders.itrn, netcoHeaders.atrn,
            netcoHeaders.src, netcoHeaders.dst, netcoHeaders.userid, netcoHeaders.se_uid, netcoHeaders.se_sid);

        // Methods are compared case-insensitively, and every other method is sent with no content
        // at all.
        if (http.Request.Method.Equals(fa.fm.o(), StringComparison.OrdinalIgnoreCase))
        {
            requestMessage.Content = new StreamContent(http.Request.Body);

            // Content headers have to sit on Content.Headers, because HttpRequestMessage.Headers
            // rejects them; hop-by-hop ones are left out.
            foreach (var header in http.Request.Headers)
            {
                if (!ProxyUtil.HopByHopHeaders.Contains(header.Key) && ProxyUtil.IsContentHeader(header.Key))
                    requestMessage.Content.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }

            // This is the fallback for when header copying set no ContentType; Parse sits outside
            // the try, so a malformed value escapes ForwardAsync instead of becoming a 502.
            if (!string.IsNullOrWhiteSpace(http.Request.ContentType) && requestMessage.Content.Headers.ContentType == null)
            {
                requestMessage.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(http.Request.ContentType);
            }
        }

        var client = factory.CreateClient(fa.fm.G());

        HttpResponseMessage? response = null;
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // through rather than buffered first.
            response = await client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, ct);
            http.Response.StatusCode = (int)response.StatusCode;

            foreach (var header in response.Headers)
                http.Response.Headers[header.Key] = header.Value.ToArray();

            foreach (var header in response.Content.Headers)
                http.Response.Headers[header.Key] = header.Value.ToArray();

            // The header named by fa.fm.Fo() is dropped only after both header sets are copied, so
            // neither source can put it back.
            http.Response.Headers.Remove(fa.fm.Fo());

            await using var upstreamStream = await response.Content
                .ReadAsStreamAsync(ct);

            await upstreamStream.CopyToAsync(http.Response.Body, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation of ct is swallowed by the filter above and leaves the response
            // unchanged; any other exception, including a cancellation while ct is still live,
            // yields 502.
            http.Response.StatusCode = StatusCodes.Status502BadGateway;
            await http.Response.WriteAsync(fa.fm.FP() + ex.Message, cancellationToken: ct);
        }
        finally
        {
            // Releases the reply on every exit path; it stays null when SendAsync threw.
            response?.Dispose();
        }
    }
}
