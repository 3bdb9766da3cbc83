/*
 * Holds a per-thread trace context string and a simple log record that pairs such a context with a
 * message.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Threading;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;


namespace Norvinia.Diagnostics
{
    public static class TraceContext
    {
        /// <summary>
        /// Each thread sees its own value, which is null until that thread sets it.
        /// </summary>
        public static ThreadLocal<string> TraceCtx = new ThreadLocal<string>();
    }

    public class LogEntry
    {
        public string ctx;
        public string message;

        public LogEntry( string _ctx, string _message )
        {
            ctx = _ctx;
            message = _message;
        }
    }
}
