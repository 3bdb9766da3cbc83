/*
 * Builds and runs an ASP.NET Core web host. Configuration is rebuilt from explicit sources,
 * Kestrel and optional Windows-service hosting are set up, and options, logging and a named
 * HttpClient are registered before health, status and proxy endpoints are mapped. Shutdown hooks
 * turn off tracing and flush Serilog, a banner and directory details are printed, and a version
 * trace is written two seconds later in the background. Everything before builder.Build()
 * configures services; everything after works on the built app until app.Run() blocks.
 */
using System;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using FenvaNo.Config;
using FenvaNo.Services;
using FenvaNo.Services.Utils;
using ControllerApi.Proxy;
using ControllerApi.Services.Utils;
using FenvaNo.Info;
using System.Threading.Tasks;
using ControllerApi.Services;

namespace PelviLio
{
    class Program
    {
        static void Main(String[] args)
        {
            String[] banner = { fa.fl.A(), fa.fl.a(), fa.fl.B(), fa.fl.b(), fa.fl.C(), fa.fl.c(), fa.fl.D(), fa.fl.d(), };

            var productName = fa.fl.E();

            var directories = AppInfo.GetDirectories();


            // This runs before CreateBuilder, whose default content root is the current directory,
            // and relative paths such as the JSON config file resolve against that root.
            AppInfo.EarlyChangeCurrentDirectory(args, directories);

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, });

            // Dropping the default sources leaves only the chain below, where each later source
            // overrides keys from earlier ones; the JSON file is not optional, so startup throws
            // if it is missing.
            builder.Configuration.Sources.Clear();

            // GetPortOverride receives the configuration as assembled by the earlier calls in this
            // chain, and its result is added last so it takes precedence.
            builder.Configuration
                .AddJsonFile(AppInfo.ConfigFileName, optional: false, reloadOnChange: false)
                .AddEnvironmentVariables()
                .AddCommandLine(args, ConfigExtensions.GetSwitchMappings(null, fa.fl.e()))
                .AddInMemoryCollection(ConfigExtensions.GetEnvPrefixOverrides(fa.fl.F()))
                .AddInMemoryCollection(ConfigExtensions.GetPortOverride(args, builder.Configuration));

            builder.WebHost.ConfigureKestrel(
                (context, options) =>
                {
                    options.Configure(context.Configuration.GetSection(fa.fl.Eo()));
                });

            if (OperatingSystem.IsWindows())
            {
                if (WindowsServiceHelpers.IsWindowsService())
                {
                    builder.Host.UseWindowsService(
                        options =>
                        {
                            options.ServiceName = AppInfo.ProcessName + fa.fl.EP();
                        });

                    builder.Logging.AddEventLog();
                }
            }

            // Binds BackendConfig to the whole configuration root rather than to a section.
            builder.Services.Configure<BackendConfig>(builder.Configuration);

            LoggerConfig.Configure(builder);

            NorviniaTraceMapper.Configure();

            // Redirect responses are returned as they are instead of being followed, pooled
            // connections are replaced after two minutes so DNS changes get picked up, and at most
            // 64 connections are opened per server.
            builder.Services.AddHttpClient(fa.fl.f())
                .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
                {
                    AllowAutoRedirect = false,
                    AutomaticDecompression = DecompressionMethods.All,
                    PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                    MaxConnectionsPerServer = 64,
                });

            var app = builder.Build();

            MiddlewareInterface.Register(app);

            app.MapGet(fa.fl.G(), Health.API);
            app.MapGet(fa.fl.g(), StatusQuery.API);
            app.MapGet(fa.fl.H(), StatusQuery.API);
            app.MapMethods(
                fa.fl.h(), 
                new[]
                {
                    fa.fl.I(),
                    fa.fl.i(),
                }, 
                ProxyEndpoint.HandleAsync
            );

            // Tracing is switched off as soon as shutdown begins.
            app.Lifetime.ApplicationStopping.Register(() => { Norvinia.Diagnostics.Trace.Enabled = false; });

            app.Lifetime.ApplicationStopped.Register(
                () =>
                {
                    Serilog.Log.Information(fa.fl.Ep());
                });

            Console.CancelKeyPress += (sender, _) =>
            {
                Serilog.Log.Information(fa.fl.EQ());
                Norvinia.Diagnostics.Trace.Enabled = false;
                Serilog.Log.CloseAndFlush();
            };

            foreach (var line in banner)
            {
                Console.WriteLine(line);
            }
            
            // Nothing awaits this task, so Main continues to app.Run at once.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(2)); 
                Norvinia.Diagnostics.Trace.Info(fa.fl.Fw(), productName + fa.fl.FX() + AppInfo.Version);
            });

            AppInfo.DumpDirectoryInfo(app, directories);

            var additionalRequestedMessage = builder.Configuration[fa.fl.J()];
            if (!string.IsNullOrEmpty(additionalRequestedMessage))
            {
                Console.WriteLine(additionalRequestedMessage);
            }
            
            // Blocks until the host shuts down.
            app.Run();
        }
    }
}
