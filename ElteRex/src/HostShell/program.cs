/*
 * Configures and runs an ASP.NET Core host. It sets the working directory early, builds
 * configuration from a required JSON file with environment, command-line and in-memory overrides,
 * sets Kestrel limits, enables optional Windows-service hosting and logging, and forwards the
 * trace facility's messages to Serilog. A middleware copies caller details from headers and the
 * query string into HttpContext.Items and prints a console line before each request goes on to the
 * mapped endpoints. Most routes hand off to handler classes, while a few are written inline,
 * including a stop endpoint that only loopback callers may use. The shutdown hooks and the Ctrl+C
 * handler turn tracing off, and the Ctrl+C handler also flushes Serilog.
 */
namespace HostShell;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Hosting.WindowsServices;

using Serilog;
using Serilog.Extensions.Hosting;
using Norvinia.Diagnostics;
using FenvaNo.Info;
using FenvaNo.Config;
using FenvaNo.Services;
using FenvaNo.Traces;

using ElteRex.Services;

internal class Program
{
    static void Main(string[] args)
    {
        // Option names that are printed to the console, one per line, just before the host starts
        // running.
        var env = new[] {
                EnvOpts.NETCO_OPTION_VERSION,
                EnvOpts.NETCO_OPTION_LEGACY,
                EnvOpts.NETCO_OPTION_STANDALONE,
                EnvOpts.NETCO_OPTION_NONSTANDARD_URLS,
                EnvOpts.NETCO_OPTION_USE_DBG_INFON,
                EnvOpts.NETCO_OPTION_USE_AUTH,
                EnvOpts.NETCO_OPTION_CFG_INI_CFG,
                EnvOpts.NETCO_OPTION_ANTIMAGIC2_CALLS
            };

        var componentName = "ich";

        // windows-1251 (Protector key, decrypted config files) comes from the code-pages provider of the shared framework
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // The directory set is captured once and reused by the early directory change, the startup
        // dump and the /api/dump endpoint.
        var appInfoDirectories = AppInfo.GetDirectories(); 

        // Runs before CreateBuilder, so the content root, which the builder takes from the current
        // directory by default, reflects any change made here.
        FenvaNo.Info.AppInfo.EarlyChangeCurrentDirectory(args, appInfoDirectories);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions {
            Args = args
        });

        builder.Services.Configure<HostOptions>(opts => opts.ShutdownTimeout = TimeSpan.FromSeconds(5));

        // Clearing the default sources drops the builder's own providers. Among the sources added
        // next, a later source wins on equal keys: the in-memory overrides beat the command line,
        // which beats environment variables, which beat the JSON file.
        builder.Configuration.Sources.Clear();
        // The JSON file is required and is not reloaded on change. GetPortOverride is evaluated
        // after the earlier sources are added, so the builder.Configuration it receives already
        // holds them.
        builder.Configuration.AddJsonFile       (AppInfo.ConfigFileName, false, false) 
                             .AddEnvironmentVariables()
                             .AddCommandLine(args, switchMappings: FenvaNo.Config.ConfigExtensions.GetSwitchMappings())
                             .AddInMemoryCollection (FenvaNo.Config.ConfigExtensions.GetEnvPrefixOverrides())
                             .AddInMemoryCollection (FenvaNo.Config.ConfigExtensions.GetPortOverride(args, builder.Configuration))
                             ;

        builder.WebHost.ConfigureKestrel((context, options)
                =>
                {
                    options.Configure(context.Configuration.GetSection("Kestrel"));
                    // 650 * 1024 * 1024 = 681,574,400 bytes allowed per request body.
                    options.Limits.MaxRequestBodySize = 650 * 1024 * 1024;
                });

        // The service name and Event Log logging apply only when the process runs as a Windows
        // service; console runs skip both.
        if(OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService())
        {
            builder.Host.UseWindowsService(options => options.ServiceName = AppInfo.ProcessName + "_Service");
            builder.Logging.AddEventLog();
        }

        // BackendConfig is bound from the configuration root, not from a named section.
        builder.Services.Configure<BackendConfig>(builder.Configuration);
        LoggerConfig.Configure(builder);

        Norvinia.Diagnostics.Trace.Enabled = true;

        Norvinia.Diagnostics.Trace.Configure(AppInfo.TraceFilter, AppInfo.ProcessName);

        // Maps numeric trace levels to Serilog levels: 0 to Fatal, 1 to Error, 2 to Warning, 5 and
        // 8 to Debug, and 3, 4, 6 and 7 to Information; any other value is dropped. The source
        // becomes a literal prefix in the template, while the message goes through the {Message}
        // property, so braces inside a message are not parsed as template holes.
        Norvinia.Diagnostics.Trace.SetSemanticTraceMonitor((source, level, message) =>
        {
            var leveText = "[" + source + "] {Message}";

            switch (level)
            {
                case 0:
                    Log.Fatal(leveText, message);
                    break;

                case 1:
                    Log.Error(leveText, message);
                    break;

                case 2:
                    Log.Warning(leveText, message);
                    break;

                case 3:
                    Log.Information(leveText, message);
                    break;

                case 4:
                    Log.Information(leveText, message);
                    break;

                case 5:
                    Log.Debug(leveText, message);
                    break;

                case 6:
                    Log.Information(leveText, message);
                    break;

                case 7:
                    Log.Information(leveText, message);
                    break;

                case 8:
                    Log.Debug(leveText, message);
                    break;
                default:
                    break;
            }

        });

        // Redirects are passed back to the caller instead of being followed, and responses in any
        // supported encoding are decompressed. Pooled connections are replaced after two minutes,
        // which lets changed DNS entries take effect, and each server gets at most 512 concurrent
        // connections.
        builder.Services.AddHttpClient("ZettaProxy")
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                AllowAutoRedirect           = false,
                AutomaticDecompression      = DecompressionMethods.All,
                PooledConnectionLifetime    = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer     = 512
            });

        WebApplication app = builder.Build();

        // Stores caller details for each request under fixed Items keys. RemoteIp prefers a
        // RemoteIp request header over the socket address and is null when neither exists. A
        // missing query value becomes an empty string.
        app.Use(async (context, next) =>
        {
            context.Items["RequestCounter"] = AppInfo.IchRequestCounter;
            context.Items["RemoteIp"]       = context.Request.Headers.TryGetValue("RemoteIp",  out var remoteIp) ? remoteIp.ToString() : context.Connection.RemoteIpAddress?.ToString();
            context.Items["Protocol"]       = context.Request.Query.TryGetValue("Protocol",    out var protocol) ? protocol.ToString() : ""; 
            context.Items["UserId"]         = context.Request.Query.TryGetValue("UserId",      out var userId) ? userId.ToString() : "";
            
            // ObjectId falls back to -1 when it is absent or not an integer; for example,
            // ?ObjectId=42 gives 42 and ?ObjectId=abc gives -1.
            if(context.Request.Query.TryGetValue("ObjectId",   out var objectId) && int.TryParse(objectId, out var objectIdInt)) {
                context.Items["ObjectId"]   = objectIdInt;
            } else {
                context.Items["ObjectId"]   = -1;
            }

            context.Items["UserName"]       = context.Request.Query.TryGetValue("UserName",    out var userName) ? userName.ToString() : "";
            context.Items["Department"]     = context.Request.Query.TryGetValue("Department",  out var department) ? department.ToString() : "";

            // The timestamp is in UTC, so the offset prints as +00:00. This line logs the socket
            // address, not the RemoteIp header value.
            Console.WriteLine(
                $"[{DateTimeOffset.UtcNow:dd/MM/yyyy HH:mm:ss zzz}] " +
                $"{context.Request.Method} " +
                $"{context.Request.Path}{context.Request.QueryString} " +
                $"{context.Connection.RemoteIpAddress}"
            );

            await next();
        });

        app.MapGet("/api/ping",  ElteRex.Services.Health.API);
        app.MapGet("/api/info",  ElteRex.Services.StatusQuery.API);
        // Shares the /api/info handler, so both paths return the same response.
        app.MapGet("/v2/checkServerLife", ElteRex.Services.StatusQuery.API);
        app.MapPost("/api/auth", ElteRex.Services.Authenticate.API);
        app.MapPost("/api/change_password/12", ElteRex.Services.ChangePwd.API);
        app.MapPost("/api/make_hash", ElteRex.Services.MakePwdHash.API);
        app.MapPost("/api/make_hash_std", ElteRex.Services.MakePwdHashStd.API);
        app.MapPost("/api/decrypt_conf", ElteRex.Services.DecryptCfg.API);
        app.MapPost("/api/decrypt_saxd", ElteRex.Services.DecryptSaxd.API);
        app.MapPost("/api/decrypt_conf_file", ElteRex.Services.DecryptCsf.API);
        app.MapPost("/api/state", ElteRex.Services.SessionState.API);
        // Because {Demo?} is optional, a plain /api/get_obj also matches this route.
        app.MapGet("/api/get_obj/{Demo?}", ElteRex.Services.DemoGetItem.API);
        // Reads the whole body as text and parses it as JSON, then prints a top-level command
        // property if there is one. The reply does not depend on the body.
        app.MapPost("/api/post_obj", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();

            var json = JsonDocument.Parse(body).RootElement;

            if(json.TryGetProperty("command", out var command))
            {
                Console.WriteLine($"POST[command]: {command}:{command.GetString()}");
            }

            return Results.Ok(new { status = "ok", echo = "" });
        });

        // Lists the directories captured at startup next to live values, so a change of working
        // directory after startup shows up as a difference between Cwd and
        // Directory.GetCurrentDirectory().
        app.MapGet("/api/dump", (HttpRequest request) =>
        {
            return Results.Ok(new Dictionary<string, string> {
                { "CommonApplicationData", appInfoDirectories.CommAppData },
                { "Cwd", appInfoDirectories.Cwd },
                { "BaseDirectory", appInfoDirectories.BaseDirectory },
                { "Directory.GetCurrentDirectory()", Directory.GetCurrentDirectory() },
                { "AppContext.BaseDirectory", AppContext.BaseDirectory },
                { "env.ContentRootPath", app.Environment.ContentRootPath }
            });
        });

        // Only GET and DELETE match this route; requests with other methods get no match here.
        app.MapMethods("/testc/c/{object}", new[] { "GET", "DELETE" }, ElteRex.Proxy.ProxyEndpoint.HandleAsync);

        app.MapGet("/stop", (HttpContext context, IHostApplicationLifetime lifetime) =>
        {
            var remoteAddress = context.Connection.RemoteIpAddress;
            // Only loopback callers may stop the host. A connection with no remote address is also
            // refused with 403.
            if (remoteAddress == null || !IPAddress.IsLoopback(remoteAddress))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            // Run in background so HTTP response completes first
            Task.Run(async () =>
            {
                await Task.Delay(100); // give time to return response
                // StopApplication raises ApplicationStopping, which runs OnStopping, and the
                // five-second shutdown timeout set on HostOptions then applies.
                lifetime.StopApplication();
            });

            return Results.Ok(new { status = "ok", echo = "" });
        });

        // Both hooks switch tracing off: OnStopping runs when shutdown begins and OnStopped runs
        // after it completes.
        app.Lifetime.ApplicationStopping.Register(OnStopping);
        app.Lifetime.ApplicationStopped .Register(OnStopped);

        Console.CancelKeyPress += OnCancel;


        foreach (var line in env) {
            Console.WriteLine(line);
        }

        // Started without awaiting, so the trace line comes about two seconds later, independent
        // of app.Run.
        _ = Task.Run(() => TraceReconfigure(componentName));

        FenvaNo.Info.AppInfo.DumpDirectoryInfo(app, appInfoDirectories);

        // Read from builder.Configuration, which holds the sources set up above; the value is
        // printed only when it is non-empty.
        var commonApplicationData = builder.Configuration[FenvaNo.Info.ConstantAgrigator.STANDARD_COMMON_APPLICATION_DATA];
        if(!string.IsNullOrEmpty(commonApplicationData))
        {
            Console.WriteLine(commonApplicationData);
        }

        // Blocks until the host stops, for example through /stop, Ctrl+C or a service stop.
        app.Run();
    }

    private static async Task TraceReconfigure(string componentName)
    {
        await Task.Delay(TimeSpan.FromSeconds(2));
        Norvinia.Diagnostics.Trace.Info("group", "New configuration information for " + componentName + ", version: " + AppInfo.Version);
    }

    private static void OnStopping()
    {
        Norvinia.Diagnostics.Trace.Enabled = false;
        Console.WriteLine("es> Stopping...");
    }

    private static void OnStopped()
    {
        Norvinia.Diagnostics.Trace.Enabled = false;
        Console.WriteLine("es> Stopped.");
    }

    /// <summary>
    /// Leaves e.Cancel untouched, so whether the process ends is decided by other handlers and the
    /// default behaviour.
    /// </summary>
    private static void OnCancel(object? sender, ConsoleCancelEventArgs e)
    {
        Console.WriteLine("es> Ctrl+C pressed — cleaning up...");
        Norvinia.Diagnostics.Trace.Enabled = false;
        // Writes out buffered Serilog events before the process may exit.
        Log.CloseAndFlush();
    }
}
