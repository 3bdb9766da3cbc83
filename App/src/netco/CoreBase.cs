/*
 * Drives start-up and shutdown of a service process from its parsed settings. SetSettings stores
 * the argument-derived FlexSettings, and OnStart applies them: logo and help handling, working
 * directory and trace listeners. OnStart then creates the IchInterface and calls the
 * StartTheService and StartFinalize hooks, and OnStop waits for the worker to end and writes the
 * exit value. The base StartTheService does nothing, yet StartFinalize uses the service field
 * without a null check, so it must be assigned by then. MainLikeFunction chains these calls for a
 * console run, polling the worker until it stops.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using System.IO;


using Norvinia.Configuration;
using Norvinia.Diagnostics;

namespace netco
{
    /// <summary>
    /// Base class for core operation of NETCO web service base.
    /// Aims to handle command line for service.
    /// </summary>
    class CoreBase
    {
        /// <summary>
        /// Filled by SetSettings; OnStart reads it without a null check, so SetSettings must run
        /// first.
        /// </summary>
        public FlexSettings settings;
        /// <summary>
        /// Set from the interface start result in StartFinalize and reset by OnStop; OnStop and
        /// MainLikeFunction only wait on the worker while it is true.
        /// </summary>
        public bool startedOK;

        public IchInterface ichIf;   // Kind of core class here
        /// <summary>
        /// Never assigned in this class, but StartFinalize, OnStop and MainLikeFunction read it, so
        /// a StartTheService override has to set it.
        /// </summary>
        public NetcoServiceBase service; // The actual worker

        // String identifying the software / program / service (use this name)
        public string defaultSoftwareName = "NETCO COMPONENT";

        // Default port when communicating
        public int defaultPort = 8200;

        // Config properties for tracing
        public int defaultTracePort = 20000;
        /// <summary>
        /// Fallbacks used when the trace, tracefilter and processname settings are absent.
        /// </summary>
        public bool defaultTraceEnable = true;
        public string defaultTraceFilter = "AFEWSC";
        public string defaultProcessName = "noname_0";

        /// <summary>
        /// Fallback thread counts passed to StartInterface when workerthreads or completionthreads
        /// are not set.
        /// </summary>
        public int defaultIchIfWorkThreads = 8;
        public int defaultIchIfComplThreads = 8;

        public CoreBase()
        {
        }

        public virtual void PrintLogo()
        {
            FlexConsole.WriteLine("  ");
            FlexConsole.WriteLine(" NETCO Component ");
        }

        public virtual string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
        }

        public virtual string GetProgramDir()
        {
            // Uses the entry assembly, the program that was started, rather than the assembly
            // holding this class.
            string pd = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            int runpos = pd.IndexOf("\\..");
            if (runpos < 0) runpos = pd.IndexOf("//..");
            // A parent-directory segment past the start is collapsed: C:\app\bin\..\run has "\.."
            // at index 10, so GetFullPath returns C:\app\run; paths without such a segment are
            // returned unchanged.
            if (runpos > 1)
            {
                pd = Path.GetFullPath(pd);
            }

            return pd;
        }

        public virtual void PrintCopyrightAndVersion()
        {
            FlexConsole.WriteLine(" ");
            FlexConsole.WriteLine(" (c) 2 0 1 3  - 2 0 1 5 Norvinia Oy. www.vendor.example All rights reserved");
            FlexConsole.WriteLine(" Version: " + GetVersion());
            FlexConsole.WriteLine(" ");
        }

        public virtual void PrintHelpAppSpecific(string progname)
        {

        }




        public virtual void PrintHelp(string progname)
        {
            FlexConsole.WriteLine(AppDomain.CurrentDomain.FriendlyName + " HELP");

            FlexConsole.WriteLine("The following settings are possible in the .config file or on the command line");

            PrintHelpAppSpecific(progname); // Run this before printing long trace help below

            FlexConsole.WriteLine(" ");
            // Defaults shown come from the overridable default fields, so a subclass that changes
            // them gets matching help text.
            FlexConsole.WriteLine("--port          <port>         Set HTTP server/service port. Default value " + defaultPort.ToString());
            FlexConsole.WriteLine("--processname   <processname>  Enable or disable detailed trace log. Default \"" + defaultProcessName + "\"");
            FlexConsole.WriteLine("--trace         true*|false    Global Enable (true) or disable (false) detailed trace log. Default true.");
            FlexConsole.WriteLine("--tracefilter   AFEWIDMBGCSQO  Cfg types: App,Fatal,Errors,Warnings,Info,Debug,Msg,Byte,Gen;");
            FlexConsole.WriteLine("                               C=Console S=shortTS Q=deltaTS O=file 'trace.log' (file not recommended)");
            FlexConsole.WriteLine("                               Preselections with words 'all'(add C if needed) or 'main'(CQMWEF)");
            FlexConsole.WriteLine("--log           <logfile>      i.e. logs\\trace_#yyyy-#mm-%dd.log to put logs in day-specific files");
            FlexConsole.WriteLine("                               By default log files are disabled since they slow down performance.");
            FlexConsole.WriteLine("--udptrace_monitors <iplist>   Comma separated list of IP addresses of trace receivers");
            FlexConsole.WriteLine("--udptrace_port  <port>        Common port for trace monitor servers (default " + defaultTracePort.ToString() + ")");
            FlexConsole.WriteLine();

            FlexConsole.WriteLine("--help                        Outputs this help. Should be the only parameter.");
            FlexConsole.WriteLine("--version                     Outputs version. Should be the only parameter");
        }


        /// <summary>
        /// Resolves command line arguments from args parameter (from Main)
        /// Creates FlexSettings holder for arguments and tries to read settings file
        /// Returns: FlexSettings structure
        /// </summary>
        public FlexSettings SetSettings(string[] args)
        {
            // The parsed result is also kept in the field that OnStart and the other methods read.
            settings = ArgumentHandler.SimpleHandleArgs(args);
            return settings;
        }

        /// <summary>
        /// Returns FlexSettings parsed from received arguments
        /// </summary>
        public FlexSettings GetSettings()
        {
            return settings;
        }


        public bool OnStart(bool runAsService)
        {
            // FlatSettings is configured first so the port can be read through its shared
            // accessor; the other values come from settings directly.
            FlatSettings.Configure(settings);
            int webIfPort;

            webIfPort = FlatSettings.access.GetIntSetting("port",defaultPort);
            string processName = settings.GetSetting("processname",defaultProcessName);

            // Console output and the help and version requests are handled before any trace setup;
            // both requests return false, so no interface or service is started.
            if (!runAsService)
            {
                if (!settings.GetBooleanSetting("nologo", false))
                {
                    PrintLogo();
                    PrintCopyrightAndVersion();
                }
                
                if (settings.WasHelpRequested())
                {
                    FlexConsole.WriteLine("Help was requested");
                    PrintHelp(defaultSoftwareName + ".exe");
                    return false;
                }
                if (settings.WasVersionRequested())
                {
                    ArgumentHandler.PrintVersion();
                    return false;
                }
            }


            if (!runAsService)
            {
                FlexConsole.WriteLine("Running as interactive process with --console true");

            }

            // Is this normal service? Could be from command line.
            // If workdir is not "exe" nor "keep" we will change to current dir to exe location
            string workdirCommand = settings.GetSetting("workdir", "");
            // With no workdir given, a service run moves to the executable's folder only when the
            // current directory lies under Windows\system, and an interactive run keeps its
            // directory because no later branch matches an empty value. The exe and keep values
            // are matched ignoring case, and any other value is used as the new path.
            if (workdirCommand.Length == 0 && runAsService != false)
            {
                string currentdir = Directory.GetCurrentDirectory();
                if (currentdir.Contains(@"Windows\system"))
                {
                    // When running as a service by default the current directory would be in windows
                    // Change to exe folder
                    Directory.SetCurrentDirectory(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));
                }
            }
            else if (workdirCommand.ToLower() == "exe")
            {
                // Change directory to exe directory always.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName));
            }
            else if (workdirCommand.ToLower() == "keep")
            {
                // Keep current directory - do nothing
            }
            else if (workdirCommand.Length > 0)
            {
                // Set working directory to specified value
                Directory.SetCurrentDirectory(workdirCommand);
            }

            // Check the trace output options
            Trace.Enabled = settings.GetBooleanSetting("trace",defaultTraceEnable);

            string traceFilterSetting = settings.GetSetting("tracefilter", defaultTraceFilter);
            string logfileSetting = settings.GetSetting("log", "");
            string tsn = settings.GetSetting("tsn", ""); 
            Trace.Configure(traceFilterSetting, tsn, logfileSetting);

            if (settings.GetBooleanSetting("memtrace", false)) Trace.AddListenerMemoryBuffer();

            // first setup UDP and only then do the first write


            if (!string.IsNullOrEmpty(settings.GetSetting("udptrace_monitors","")) && settings.GetIntSetting("udptrace_port",defaultTracePort) != 0)
            {
                // The UDP listener is added only when monitors are listed and the port is
                // non-zero; otherwise no UDP listener is added and the process name is not
                // assigned here.
                Trace.AppName = processName;  // for beautifying all udp streams by software name. 

                Trace.AddListener(new TraceListenerUDP(settings.GetSetting("udptrace_monitors", ""),
                settings.GetIntSetting("udptrace_port", defaultTracePort)));
            }

            Trace.NMIWrite("First traceline from " + AppDomain.CurrentDomain.FriendlyName + " / " + processName + " v"+GetVersion()+" starting in port " + webIfPort.ToString() + " at " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            // Environment details are traced on a best-effort basis; any exception from these
            // lookups is swallowed so start-up continues.
            try
            {
                Trace.NMIWrite("Workdir :  "+System.Environment.CurrentDirectory);
                Trace.NMIWrite("Imagedir:  "+AppDomain.CurrentDomain.BaseDirectory);
                Trace.NMIWrite("OS Name :  " + Norvinia.Configuration.OSExpert.GetFriendlyName(Norvinia.Configuration.OSExpert.GetVersion()) +
                    "  / OSVersion: " + Norvinia.Configuration.OSExpert.GetVersionFull());
            }
            catch(Exception)
            {
            }
    

            string hellomsg = settings.GetSetting("hellomsg", "");
            if (hellomsg.Length > 0)
            {
                // Both {br} and <br> become CRLF, so a one-line setting can print several lines;
                // Hi{br}there prints two lines.
                hellomsg = hellomsg.Replace("{br}", "\r\n").Replace("<br>", "\r\n");
                FlexConsole.WriteLine(hellomsg);
            }

            FlexConsole.WriteLine("Starting the " + AppDomain.CurrentDomain.FriendlyName + " / " + processName + " in port " + webIfPort.ToString());

            // The interface is built after the working directory and tracing are settled, and its
            // program directory is set before the StartTheService hook runs.
            ichIf = new IchInterface(webIfPort, processName,settings);

            ichIf.CfgProgramDir = GetProgramDir();

            StartTheService(runAsService);

            // OnStart's result is the startedOK value set in StartFinalize.
            return StartFinalize(runAsService);
        }

        public virtual void StartTheService(bool runAsService)
        {

        }

        public virtual bool StartFinalize(bool runAsService)
        {
            service.SetAssemblyVersion(GetVersion());
            // A ts_version setting longer than five characters wins; otherwise ts_version.txt is
            // read from the current directory, which OnStart may already have changed.
            if (settings.GetSetting("ts_version", "").Length > 5) service.SetAssemblyVersionDate(settings.GetSetting("ts_version", ""));
            else if (File.Exists("ts_version.txt")) service.SetAssemblyVersionDate(File.ReadAllText("ts_version.txt"));

            FlexConsole.WriteLine("- Routing enabled = " + service.IsRoutingEnabled().ToString());
            FlexConsole.WriteLine("- File service enabled = " + service.IsFileServerEnabled().ToString());

            int workerThreads = settings.GetIntSetting("workerthreads", defaultIchIfWorkThreads);     // CPU-intensive tasks (operations in our own code)
            int completionThreads = settings.GetIntSetting("completionthreads", defaultIchIfComplThreads); // When sending responses and especially receiving requests

            // startedOK records only whether the interface started; the license check below is
            // traced but does not change the returned value.
            startedOK = ichIf.StartInterface(runAsService, workerThreads, completionThreads);

            string success = "Service interface start ";
            if (startedOK) success += "OK.";
            else success += " ERROR.";

            // A false result from DoCowsFly is reported as a license problem on both trace and
            // console.
            if (!ichIf.DoCowsFly())
            {
                // Something wrong in licensing
                Trace.NMIWrite(success + " License PROBLEM");
                FlexConsole.WriteLine("- ERROR: There seems to be a problem with license file. Please check the license status.");
            }
            else
            {
                Trace.NMIWrite(success + " License OK");
            }

            return startedOK;
        }

        public virtual int OnStop(bool alreadyStopped)
        {

            // Normally run this only once
            int retval = 0;
            string retmsg = "(OK)";
            // The wait runs only for a started, not yet stopped service, polling KeepStillRunning
            // every 500 ms with no timeout.
            if (startedOK && !alreadyStopped && service != null)
            {
                Trace.NMIWrite("Service STOP request set");
                service.RequestStop();
                Trace.Info("Service stop request set. Waiting for service stop");
                while (service.KeepStillRunning())
                {
                    System.Threading.Thread.Sleep(500);
                }
                FlexConsole.WriteLine("Service STOP. Exiting program");
                Trace.NMIWrite("Exit program");
            }

            // A return value set earlier through FlexConsole, such as 1 from a failed start in
            // MainLikeFunction, replaces the default 0 and (OK).
            if (FlexConsole.IsRetvalSet() == true)
            {
                retval = FlexConsole.GetRetval();
                retmsg = FlexConsole.GetReturnMsg();
            }

            FlexConsole.WriteReturnValueAndMsg(retval, retmsg);

            // Clearing the references and startedOK makes a later call skip the wait and only
            // rewrite the return value.
            Trace.Enabled = false; // stop loggin
            service = null;
            ichIf = null;
            startedOK = false;
            
            return retval;

        }

        /// <summary>
        /// An entry function for running / stopping program as a exe with command line
        /// </summary>
        public virtual int MainLikeFunction()
        {
            int retval = 0;

            bool alreadyRan = false;

            // Runs interactively; the returned bool is not used because startedOK carries the same
            // outcome.
            OnStart(false);

            // On success this thread polls every 500 ms until the service stops, then OnStop still
            // issues its stop request and wait, which ends as soon as KeepStillRunning returns
            // false.
            if (startedOK == true)
            {
                FlexConsole.WriteLine("You need to send specific command to service to stop it. ");
                // This waits for the stop sign
                while (service.KeepStillRunning() == true)
                {
                    System.Threading.Thread.Sleep(500);
                }
                FlexConsole.WriteLine("Exiting program");
                OnStop(alreadyRan);
                alreadyRan = true;
                retval = 0;
            }
            else
            {
                // Help and version runs return 0 without calling OnStop; any other failed start
                // sets exit code 1 and calls OnStop with true, so only the return value and
                // message are written.
                if (settings.WasHelpRequested() == false && settings.WasVersionRequested() == false)
                {
                    // Program did not even start. Probably some trace or license error
                    // Return error code from this function to caller.
                    retval = 1;
                    FlexConsole.SetRetvalAndMsg(retval, "ERROR Starting application. License problem or earlier instance running?. Enable trace to see more info.");
                    OnStop(true);
                }
            }

            return retval;
        }

    }
}
