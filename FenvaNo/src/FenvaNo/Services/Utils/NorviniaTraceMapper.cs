/*
 * Connects the Norvinia trace library to Serilog and to an optional publisher. Configure enables
 * tracing with AppInfo's trace filter and process name, so values set by
 * AppInfo.EarlyChangeCurrentDirectory are used only if that runs first. It then installs a filter
 * hook and a monitor. Both hooks read FilterCallback and PublishTrace each time they fire, so
 * assigning either later still takes effect.
 */
using System.Text.Json;
using static Norvinia.Diagnostics.Trace;
using Serilog;
using FenvaNo.Info;

namespace FenvaNo.Services.Utils;

public static class NorviniaTraceMapper
{
    /// <summary>
    /// Optional publish callback: (eventType, message, payloadJson)
    /// Return Task to integrate with async publishers.
    /// </summary>
    public static Func<string, string, JsonElement, Task>? PublishTrace { get; set; }


    public static TraceFilterCb? FilterCallback { get; set; }

    public static void Configure()
    {
        Norvinia.Diagnostics.Trace.Enabled = true;
        Norvinia.Diagnostics.Trace.Configure(AppInfo.TraceFilter, AppInfo.ProcessName);
        // With no FilterCallback every trace passes; otherwise its result decides, and it may
        // rewrite the text through the ref parameter.
        Norvinia.Diagnostics.Trace.SetTraceFilterCb(
            (int category, int level, double elapsed, DateTime timestamp, string source, ref string text) =>
                FilterCallback is null || FilterCallback(category, level, elapsed, timestamp, source, ref text)
        );

        Norvinia.Diagnostics.Trace.SetSemanticTraceMonitor(
            (string sourceName, int traceType, string message) =>
            {
                var symbol = Norvinia.Diagnostics.Trace.GetTraceTypeSymbol(traceType);

                // The payload carries the type number, the first character of the type symbol and
                // the message; the returned task is not awaited.
                if (PublishTrace is not null)
                {
                    var payload = JsonSerializer.Serialize(new { type = traceType, level = symbol.Substring(0,1), message });
                    PublishTrace("NETCO_TRACE", symbol + " " + sourceName, JsonDocument.Parse(payload).RootElement);
                }

                string header = "[" + sourceName + ".cs]";
                // E.g. type 2 from source Pump logs a Warning prefixed "Norvinia Warning
                // [Pump.cs]". Types 6 to 8 log at Information, and other numbers are published but
                // not logged.
                switch (traceType)
                {
                    case 0:
                        Log.Fatal("Norvinia Fatal " + header + " {Message}", message);
                        break;
                    case 1:
                        Log.Error("Norvinia Error " + header + " {Message}", message);
                        break;
                    case 2:
                        Log.Warning("Norvinia Warning " + header + " {Message}", message);
                        break;
                    case 3:
                        Log.Information("Norvinia Log " + header + " {Message}", message);
                        break;
                    case 4:
                        Log.Information("Norvinia Info " + header + " {Message}", message);
                        break;
                    case 5:
                        Log.Debug("Norvinia Debug " + header + " {Message}", message);
                        break;
                    case 6:
                        Log.Information("Norvinia ERROR3 " + header + " {Message}", message);
                        break;
                    case 7:
                        Log.Information("Norvinia ERROR4 " + header + " {Message}", message);
                        break;
                    case 8:
                        Log.Information("Norvinia USR1 " + header + " {Message}", message);
                        break;
                }
            });
    }
}
