/*
 * Supplies the NETCO CS values and console output for the shared CoreBase start-up. The
 * constructor fills CoreBase's default name, process name, ports and thread counts.
 * StartTheService builds the NetcoService and then calls its KeepStillRunning.
 */
using System.ServiceProcess;

using Norvinia.Diagnostics;


namespace netco
{
    class Core : CoreBase
    {
        public static string ComponentName = "NETCO-CS";

        public static string ComponentFullName = "NETCO System Field Communication Server (CS)";

        public Core()
        {
            defaultSoftwareName = ComponentName;

            defaultProcessName = "cs_0";

            // Default HTTP port of the ICH interface; the trace output has its own default port,
            // 20100.
            defaultPort = 8104;

            defaultTracePort = 20100;

            // Default thread counts for the ICH interface: 8 work threads and 6 completion
            // threads.
            defaultIchIfWorkThreads = 8;
            defaultIchIfComplThreads = 6;
        }

        public override void PrintLogo()
        {
            FlexConsole.WriteLine("  ");
            FlexConsole.WriteLine("  " + ComponentFullName);
            FlexConsole.WriteLine("  ");

            FlexConsole.WriteLine("  ");
            FlexConsole.WriteLine("  _   _ _____ _____ ____ ___     ____ ____  \r\n" +
                " | \\ | | ____|_   _/ ___/ _ \\   / ___/ ___| \r\n" +
                " |  \\| |  _|   | || |  | | | | | |   \\___ \\ \r\n" +
                " | |\\  | |___  | || |__| |_| | | |___ ___) |\r\n" +
                " |_| \\_|_____| |_| \\____\\___/   \\____|____/ \r\n");
        }

        public override void PrintHelpAppSpecific(string progname)
        {
            // Adds the one option only this component has to the help text that CoreBase prints.
            FlexConsole.WriteLine("--defmedia      <mediaConnStr> Set global default media (used only if REQ.media empty)");
        }


        public override void StartTheService(bool runAsService)
        {
            // ichIf and settings are base-class fields, so they must be ready before this runs;
            // the new service is kept in the base's service field.
            service = new NetcoService(ichIf, settings);

            service.KeepStillRunning();
        }
    }
}
