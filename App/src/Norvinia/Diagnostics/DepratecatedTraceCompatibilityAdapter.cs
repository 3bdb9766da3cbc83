/*
 * Forwards file-listener setup and closing to the static Trace class.
 */
namespace Norvinia.Diagnostics
{
    public class DepratecatedTraceCompatibilityAdapter
    {
        public void Add( string fileName, bool append )
        {
             Norvinia.Diagnostics.Trace.AddListenerFileOutput( fileName, append );
        }

        public void Close()
        {
            Norvinia.Diagnostics.Trace.Close();
        }
    }
}
