using System;
using System.Diagnostics;

using System.Security;
using System.Security.Permissions;

namespace Norvinia.Diagnostics
{
    /// <summary>
    /// Provides a simple {@link System.Diagnostics.TraceListener} that
    /// redirects tracing output to a console
    /// </summary>
    public class TraceListenerConsole : System.Diagnostics.TraceListener
    {
        public TraceListenerConsole()
        {
        }

        /// <summary>
        /// When overridden in a derived class, writes the specified message to the listener you create in the derived class.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <PermissionSet>
        /// 	<IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Write="demand"/>
        /// </PermissionSet>
        public override void Write(string message)
        {
            // Output goes straight to Console, so it follows any Console.SetOut redirection. Base
            // indentation is never applied, because WriteIndent is empty.
            Console.Write(message);
        }

        /// <summary>
        /// When overridden in a derived class, writes a message to the listener you create in the derived class, 
        /// followed by a line terminator.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <filterpriority>1</filterpriority><PermissionSet><IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Write="demand"/></PermissionSet>

        public override void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Nothing to release here. Closing this listener leaves the console usable.
        /// </summary>
        public override void Close()
        {
            // NOP
        }


        /// <summary>
        /// No buffering is done here, so there is nothing to push out.
        /// </summary>
        public override void Flush()
        {
            // NOP
        }


        /// <summary>
        /// NOP for console.. might be needed worth of the file-logging.
        /// </summary>
        protected override void WriteIndent()
        {

        }

        /// NOP for console.. might be needed worth of the file-logging.
        /// <PermissionSet>
        /// 	<IPermission class="System.Diagnostics.PerformanceCounterPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true"/>
        /// </PermissionSet>
        private bool EnsureWriter()
        {
         
            // Always reports success, since the console needs no setup.
            return true;
        }
    }
}
