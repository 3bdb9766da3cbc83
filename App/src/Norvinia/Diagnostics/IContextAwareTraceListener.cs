/*
 * Contract for listeners that write whole LogEntry objects, with or without ending the line.
 */
namespace Norvinia.Diagnostics
{
    public interface IContextAwareTraceListener
    {
        void WriteLE(LogEntry le);

        void WriteLineLE(LogEntry le);
    }
}
