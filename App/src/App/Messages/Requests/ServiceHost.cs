/*
 * Sets up a service host: the constructor fills default values held by the base class, the two
 * logging overrides write StringTable text through Logger, and Start builds a TraceFilterHandler
 * from the inherited ichIf and settings and runs it.
 */
using Messaging;
using App.Resources;
using App.Contracts;
namespace App.Messages.Requests
{
    internal class ServiceHost : ServiceConfigBase
    {
        public ServiceHost()
            : base()
        {
            // ComponentName is a static field, so its StringTable value is already set before this
            // instance constructor runs.
            defaultSoftwareName = ComponentName;
            defaultProcessName = StringTable.GetProcessName();
            defaultPort = 8104;
            defaultTracePort = 20100;
            defaultIchIfWorkThreads = 8;
            defaultIchIfComplThreads = 6;
        }

        public override void LogDiagnostics()
        {
            Logger.Write(StringTable.GetString192());
            Logger.Write(StringTable.GetString192() + ComponentFullName);
            Logger.Write(StringTable.GetString192());
            Logger.Write(StringTable.GetString192());
            Logger.Write(StringTable.GetDiagnosticsLine());
        }

        public override void LogStartup(string f)
        {
            Logger.Write(StringTable.GetStartupMessage());
        }

        public override void Start(bool f)
        {
            // The handler is stored in the inherited service field before Run is called.
            this.service = new TraceFilterHandler(ichIf, settings);
            this.service.Run();
        }

        public static string ComponentName = StringTable.GetComponentName();
        public static string ComponentFullName = StringTable.GetComponentFullName();
    }
}
