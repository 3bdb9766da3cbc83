/*
 * Declares a listener contract that writes log entries, and a callback delegate taking one string.
 */
namespace Norvinia.Diagnostics {
    public interface IContextAwareTraceListener
    {
        void WriteLE(LogEntry le);
        void WriteLineLE(LogEntry le);
    }
}

namespace Norvinia.Configuration {
    public delegate void InfoHandler(string data);
}
