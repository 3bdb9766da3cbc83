/*
 * Bundles the request, a logger categorised by LogCat, a cancellation token, monitored backend
 * settings and an HTTP client factory; each member is init-only and null until set.
 */
using System.Net.Http;

using FenvaNo.Config;
using FenvaNo.Info;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;


namespace FenvaNo.Services;


public sealed class ApiContext
{
    public HttpContext Http { get; init; } = default!;
    public ILogger<LogCat> Log { get; init; } = default!;
    public CancellationToken Ct { get; init; } = default!;
    public IOptionsMonitor<BackendConfig> Cfg { get; init; } = default!;
    public IHttpClientFactory HttpClientFactory { get; init; } = default!;
}
