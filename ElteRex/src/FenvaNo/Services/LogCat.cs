using System.Net.Http;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenvaNo.Config;

namespace FenvaNo.Services
{
    /// <summary>
    /// It has no members. It only serves as the category type for ILogger&lt;LogCat&gt;.
    /// </summary>
    public sealed class LogCat
    {
    }

    /// <summary>
    /// Properties are init-only: set once in the object initializer, then fixed for the request.
    /// </summary>
    public sealed class ApiContext
    {
        public HttpContext Http { get; init; }                  // current request context
        public IOptionsMonitor<BackendConfig> Cfg { get; init; }    // live config & hot-reload
        public IHttpClientFactory HttpClientFactory { get; init; }        // factory for outgoing HTTP clients
        public ILogger<LogCat> Log { get; init; }    // rich ILogger with scopes
        public CancellationToken Ct { get; init; }                  // propagate shutdown / client-abort
    }
}
