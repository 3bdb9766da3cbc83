using Norvinia;
using Norvinia.Diagnostics;

namespace Norvinia.Diagnostics
{
	public class DepratecatedTraceCompatibilityAdapter
	{
		/// <summary>
		/// Forwards to Trace; append is passed through unchanged.
		/// </summary>
		public void Add(string fileName, bool append)
		{ // func Add
			Trace.AddListenerFileOutput(fileName, append);
		} // func Add

		public void Close()
		{ // func Close
			Trace.Close();
		} // func Close
	}
}
