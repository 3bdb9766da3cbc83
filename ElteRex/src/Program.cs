/*
 * Hosts the proxy as a web application that can run as a Windows service. Setup runs in a fixed
 * order. It requires appsettings.json beside the executable and exits with a fatal log if that
 * file is missing. It loads the network config and registers it as a singleton, then sets up
 * Serilog, binds Kestrel listeners from the config, and registers a named HttpClient with no
 * timeout. Controllers get a route convention and a custom validation response. One middleware
 * buffers request bodies and stamps two headers before routing runs.
 */
using System.Net;
using ElteRex.Proxy;
using ElteRex.Routing;
using ElteRex.Util;
using Microsoft.AspNetCore.Mvc;
using FenvaNo.Config;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Logging.AddSerilog();

builder.Host.UseWindowsService();

// The path is resolved against the executable's folder rather than the working directory, which
// for a Windows service is not the install folder.
var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
if (!File.Exists(configPath))
{
    Log.Fatal("네트워크 설정 파일({ConfigPath})을 찾을 수 없습니다.", configPath);
    return;
}

var configLoader = new NetworkConfigLoader(configPath);
var config = configLoader.Load();
builder.Services.AddSingleton(config);

builder.Host.UseSerilog((context, services, cfg) =>
    cfg.WriteTo.File("log.log", Serilog.Events.LogEventLevel.Information,
            outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3}] {Message:lj}{NewLine}{Exception}")
        .WriteTo.Console());

var httpsPort = config.Info.HttpsPort;
var httpPort = config.Info.Port;

builder.WebHost.ConfigureKestrel((ctx, opts) =>
{
    var limits = ctx.Configuration.GetSection("Kestrel:Limits");
    if (limits.Exists())
    {
        // A missing setting or a 0 leaves the Kestrel default; only positive values override it.
        var maxHeaders = limits.GetValue("MaxRequestHeaders", 0);
        var maxBuffer = limits.GetValue("MaxRequestBufferSize", 0);
        if (maxHeaders > 0) opts.Limits.MaxRequestHeaderCount = maxHeaders;
        if (maxBuffer > 0) opts.Limits.MaxRequestBufferSize = maxBuffer;
    }

    // The HTTPS port is bound only when UseHttps is set and the port is positive; with an empty
    // SslPath the port is still bound, but as plain HTTP with a warning.
    if (config.Info.UseHttps && httpsPort > 0)
    {
        var sslPath = ResolveSslPath(config.Info.SslPath, AppContext.BaseDirectory);
        opts.ListenAnyIP(httpsPort, listenOptions =>
        {
            if (!string.IsNullOrWhiteSpace(sslPath))
                listenOptions.UseHttps(sslPath, config.Info.SslPass);
            else
                Log.Warning("HTTPS 사용이 설정되어 있지만 SSL 인증서 경로가 없습니다. appsettings.json 의 Info.SslPath 를 확인하세요.");
        });
        Log.Information("HTTPS 수신 포트 {Port}", httpsPort);
    }

    // The HTTP port is skipped only when UseHttps is true and UseHttp is false; with both false,
    // for example, Port still listens as HTTP.
    if (config.Info.UseHttps && !config.Info.UseHttp)
    {
        Log.Information("사용 프로토콜: HTTPS 만 사용 (HTTP 포트 {Port} 미사용)", httpPort);
    }
    else
    {
        Log.Information("사용 프로토콜: HTTP 포함");
        opts.ListenAnyIP(httpPort);
        Log.Information("HTTP 수신 포트 {Port}", httpPort);
    }
});

builder.Services.AddHttpClient(fa.fg.Fi(), c =>
{
    // With no timeout, only the token passed to SendAsync can end a long streamed transfer;
    // turning off Expect: 100-continue sends bodies without waiting for an interim reply.
    c.Timeout = Timeout.InfiniteTimeSpan;
    c.DefaultRequestHeaders.ExpectContinue = false;
});

ServicePointManager.DefaultConnectionLimit = 2048;
// A minimum of 256 worker and IO threads lets the pool grow that far at once under bursts, without
// its gradual ramp-up.
ThreadPool.SetMinThreads(256, 256);
ServicePointManager.SecurityProtocol =
    SecurityProtocolType.Tls12 |
    SecurityProtocolType.Tls13;

builder.Services
    .AddControllers(o => { o.Conventions.Add(new RouteTableConvention(config)); })
    .ConfigureApiBehaviorOptions(options =>
    {
        // When Items holds a value under fa.fm.Ed() that TryStringToICHMethod accepts, ICHStatus
        // becomes FAIL and Detail joins the error values with "; "; otherwise the plain details
        // are returned.
        options.InvalidModelStateResponseFactory = context =>
        {
            var validationResult = new ValidCheckProblemDetails(context.ModelState);
            var ich_method = context.HttpContext.Items[fa.fm.Ed()]?.ToString();
            if (!string.IsNullOrEmpty(ich_method) && FenvaNo.Util.FormatConverter.TryStringToICHMethod(ich_method, out _))
            {
                validationResult.ICHStatus = "FAIL";
                validationResult.Detail = string.Join("; ", validationResult.Errors.Select(x => x.Value)) + ". Please check the request body and try again.";
            }
            return new BadRequestObjectResult(validationResult);
        };
    })
    .AddJsonOptions(o =>
        ElteRex.Json.JsonDefaults.ConfigureForNetcoNetworks(o.JsonSerializerOptions));

var app = builder.Build();

app.Use(async (ctx, next) =>
{
    // Buffering makes the request body seekable, so it can be read again after model binding.
    ctx.Request.EnableBuffering();
    // TryAdd keeps any value the client already sent; the site and the UTC timestamp formatted by
    // nc.ic.Cq() fill in only missing headers.
    ctx.Request.Headers.TryAdd(fa.fm.FN(), config.Info.Site);
    ctx.Request.Headers.TryAdd(fa.fm.FR(), DateTime.UtcNow.ToString(nc.ic.Cq()));
    await next.Invoke();
});

app.UseRouting();
app.MapControllers();

await app.RunAsync();

static string ResolveSslPath(string sslPath, string appBase)
{
    // An empty result leaves the HTTPS listener without a certificate; a path passing the Appro
    // check is used as given, and any other path is joined to appBase, so certs\site.pfx resolves
    // under the executable's folder.
    if (string.IsNullOrWhiteSpace(sslPath)) return string.Empty;
    if (fa.fm.FS().Appro(sslPath)) return sslPath;
    return Path.GetFullPath(Path.Combine(appBase, sslPath));
}
