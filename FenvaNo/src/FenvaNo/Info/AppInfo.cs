/*
 * Keeps process-wide static state: the process name and base name, the chosen configuration file,
 * the trace filter, versions, start time, uptime and a request counter.
 * EarlyChangeCurrentDirectory is the startup step that sets most of it. It reads command-line
 * arguments, picks and loads a configuration file, moves the working directory and creates data
 * folders. Anything read from here before it runs holds the defaults. The other methods are
 * helpers, several of which it calls.
 */
using System.Diagnostics;
using System.Reflection;

using Serilog.Events;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.WindowsServices;


namespace FenvaNo.Info;


public static class AppInfo
{
    private static string _configFileName = "appsettings.json";


    /// <summary>
    /// Entry assembly name; comparing against it tells whether a name has since been set from
    /// arguments or configuration.
    /// </summary>
    private static readonly string _defaultProcessName = Assembly.GetEntryAssembly().GetName().Name;
    private static string _processName = _defaultProcessName;
    /// <summary>
    /// The base name is the text before the first underscore, e.g. Worker_02 gives Worker; it is
    /// recomputed wherever _processName changes.
    /// </summary>
    private static string _processBaseName = _processName.Split('_')[0];
    private static int _ichRequestCounter = 1000;
    private static string _traceFilter = "??";


    public static string ConfigFileName=>_configFileName;
    public static string ProcessName=>_processName;
    public static bool IsProcessNameDefault=>(_processName== _defaultProcessName);
    public static string ProcessBaseName=>_processBaseName;
    public static string TraceFilter=>_traceFilter;
    /// <summary>
    /// Prefers the informational version attribute, then the assembly version, then the fixed
    /// fallback.
    /// </summary>
    public static string Version {
        get {
            var asm = Assembly.GetEntryAssembly();
            var infoVersionAttr =
                asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            if (infoVersionAttr != null)
                return infoVersionAttr;

            return asm.GetName().Version?.ToString() ?? "0.3.0";
        }
    }
    public static string VcsVersion {
        get=>_vcsVersion;
        set=>_vcsVersion = value;
    }
    private static string _vcsVersion = "0.3.0";


    /// <summary>
    /// Started when the type's static fields are initialized, so Uptime and StartTime count from
    /// then.
    /// </summary>
    private static readonly Stopwatch Up = Stopwatch.StartNew();


    private static DateTime _startTimeUtc = DateTime.UtcNow;
    public static DateTime StartTime=> _startTimeUtc;
    public static TimeSpan Uptime => Up.Elapsed;
    /// <summary>
    /// Each read atomically increments and returns the counter, so any read, even for logging, uses
    /// up a number; the first read gives 1001.
    /// </summary>
    public static int IchRequestCounter=>Interlocked.Increment(ref _ichRequestCounter);
    /// <summary>
    /// Letters are checked in a fixed order regardless of position: D, then I/M/B, then W, E, F. So
    /// "wd" gives Debug, "EW" gives Warning, and an empty or unrecognised string gives Information.
    /// </summary>
    public static LogEventLevel ToSerilogMinimumLevel(string flags)
    {
        if (string.IsNullOrEmpty(flags))
            return LogEventLevel.Information;

        flags = flags.ToUpperInvariant();

        if (flags.Contains('D')) return LogEventLevel.Debug;
        if (flags.Contains('I') || flags.Contains('M') || flags.Contains('B')) return LogEventLevel.Information;
        if (flags.Contains('W')) return LogEventLevel.Warning;
        if (flags.Contains('E')) return LogEventLevel.Error;
        if (flags.Contains('F')) return LogEventLevel.Fatal;

        return LogEventLevel.Information;
    }
    public static AppDirectoryInfo GetDirectories()
        => new AppDirectoryInfo {
            CommAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Cwd = Directory.GetCurrentDirectory(),
            BaseDirectory = AppContext.BaseDirectory
        };
    /// <summary>
    /// Accepts both --name=value and --name value, matching the name in any case; the first match
    /// wins, and a bare name as the last argument is skipped.
    /// </summary>
    public static string? GetArgValue(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return a.Substring(name.Length + 1);

            if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase) &&
                i + 1 < args.Length)
                return args[i + 1];
        }
        return null;
    }
    /// <summary>
    /// Expands placeholders in ThisService:ProcessBaseDirectory, then in ThisService:CWD, and
    /// returns null when CWD is unset. In CWD, %processbasedirectory% becomes the expanded base
    /// directory if one is configured, otherwise ProcessBaseName. E.g. base
    /// "%commonapplicationdata%/%processbasedirectory%" and CWD
    /// "%processbasedirectory%/%basedirectory%" with process name Worker_02 give &lt;common
    /// data&gt;/Worker/Worker_02.
    /// </summary>
    public static string? ResolveCwd(IConfiguration cfg, string processName, string processBaseName)
    {
        string commAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var raw = cfg["ThisService:ProcessBaseDirectory"];
        var rawExpanded = raw?
            .Replace("%basedirectory%", AppInfo.ProcessName, StringComparison.OrdinalIgnoreCase)
            .Replace("%processbasedirectory%", AppInfo.ProcessBaseName, StringComparison.OrdinalIgnoreCase)
            .Replace("%commonapplicationdata%", commAppData, StringComparison.Ordinal);
        var baseCwd = cfg["ThisService:CWD"];
        if (baseCwd != null)
        {
            if (rawExpanded != null){
                baseCwd = baseCwd.Replace("%processbasedirectory%", rawExpanded, StringComparison.OrdinalIgnoreCase);
            }
            // Only the exact lowercase %commonapplicationdata% is replaced here; the next line
            // also accepts %CommonAppData% in any case.
            baseCwd = baseCwd.Replace("%commonapplicationdata%", commAppData, StringComparison.Ordinal);
            baseCwd = baseCwd.Replace("%CommonAppData%", commAppData, StringComparison.OrdinalIgnoreCase);
            baseCwd = baseCwd.Replace("%basedirectory%", AppInfo.ProcessName, StringComparison.OrdinalIgnoreCase);
            baseCwd = baseCwd.Replace("%processbasedirectory%", AppInfo.ProcessBaseName, StringComparison.OrdinalIgnoreCase);
        }
        return baseCwd;
    }

    /// <summary>
    /// Returns a bare file name for the first of &lt;process&gt;.appsettings.json, &lt;entry
    /// assembly&gt;.appsettings.json and appsettings.json found in the current directory, or null
    /// if none exists.
    /// </summary>
    public static string? FindFirstMatchingConfigFile(string processName)
    {
        var asm = Assembly.GetEntryAssembly().GetName().Name ?? "PelviLio";
        var candidates = new[]
        {
            $"{processName}.appsettings.json",
            $"{asm}.appsettings.json",
            "appsettings.json"
        };
        
        foreach (var c in candidates)
        {
            if(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), c)))
                return c;
        }
        return null;
    }
    /// <summary>
    /// The order matters: the working directory is settled before the configuration file is
    /// searched for, and configuration is loaded before ProcessName, TraceFilter and CWD are taken
    /// from it. A name from --servicename or --process beats ThisService:ProcessName, because
    /// configuration is consulted only while the name is still the default.
    /// </summary>
    public static void EarlyChangeCurrentDirectory(string[] args, AppDirectoryInfo originalDirs)
    {
        // A Windows service first moves to the executable's directory, so a relative --cwd and the
        // config search start from there.
        if(OperatingSystem.IsWindows())
            if (WindowsServiceHelpers.IsWindowsService())
                Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        
        var ccwd = AppInfo.GetArgValue(args, "--cwd");
        if (!string.IsNullOrEmpty(ccwd)){
            if(!Directory.Exists(ccwd))
                Directory.CreateDirectory(ccwd);
            Directory.SetCurrentDirectory(ccwd);
        }

        var processNameArg = 
            AppInfo.GetArgValue(args, "--servicename") 
            ?? AppInfo.GetArgValue(args, "--process");
        if (!string.IsNullOrEmpty(processNameArg))
        {
            _processName = processNameArg;
            _processBaseName = _processName.Split('_')[0];
        }

        var whereTo = Directory.GetCurrentDirectory();

        string configName = FindFirstMatchingConfigFile(_processName);
        if (configName != null) {
            Console.WriteLine($"configName is {configName} - will be used for setting {whereTo} for config");
            _configFileName = configName;
        }

        // The file is optional; without it every lookup below is null and the working directory
        // stays where it is.
        var cfg = new ConfigurationBuilder()
          .SetBasePath(Directory.GetCurrentDirectory())
          .AddJsonFile(_configFileName, optional:true, reloadOnChange:false)
          .Build();

        if(_processName== _defaultProcessName)
        {
            _processName = cfg["ThisService:ProcessName"] ?? _processName;
            _processBaseName = _processName.Split('_')[0];
        }

        _traceFilter = cfg["ThisService:TraceFilter"] ?? _traceFilter;

        string cwd = ResolveCwd(cfg, _processName, _processBaseName);
        if (cwd == null){
            cwd = Directory.GetCurrentDirectory();
        }
        if (!Directory.Exists(cwd)){
            Directory.CreateDirectory(cwd);
        }
        Directory.SetCurrentDirectory(cwd);

        // The first path is in the executable's base directory and the second is in the new
        // working directory. If only the first exists, it is copied over; a copy failure is
        // printed and startup continues.
        var atChosenCwdConfigFileName = Path.Combine(AppContext.BaseDirectory, Path.GetFileName(_configFileName));
        var inNowCwdConfigFileName = Path.Combine(Directory.GetCurrentDirectory(), Path.GetFileName(_configFileName));
        if (File.Exists(atChosenCwdConfigFileName) && !File.Exists(inNowCwdConfigFileName)){
            Console.WriteLine($"a configuration file does exists - AND now it do NOT exist here {_configFileName}");
            try {
                File.Copy(atChosenCwdConfigFileName, inNowCwdConfigFileName);
                Console.WriteLine($"!!! saving a posible needed {AppContext.BaseDirectory} to {Directory.GetCurrentDirectory()}");
            }catch(Exception ex) {
                Console.WriteLine($"error copying configuration file - ==> {ex.Message}");
            }
        }else if(Directory.GetCurrentDirectory() != whereTo &&  File.Exists(inNowCwdConfigFileName)) 
        {
            configName = FindFirstMatchingConfigFile(_processName);
            if (configName != null) {
                Console.WriteLine($"configName is {configName} because of WD change to {Directory.GetCurrentDirectory()} --- using PROCESS NAME " + _processName);
                _configFileName = configName;
            }
        }

        var configFileInUse = Path.Combine(Directory.GetCurrentDirectory(), _configFileName);

        // Reloaded from the final directory, so ProcessName and TraceFilter come from the file
        // that will actually be used.
        cfg = new ConfigurationBuilder()
          .SetBasePath(Directory.GetCurrentDirectory())
          .AddJsonFile(_configFileName, optional:true, reloadOnChange:false)
          .Build();

        if(_processName== _defaultProcessName)
        {
            _processName = cfg["ThisService:ProcessName"] ?? _processName;
            _processBaseName = _processName.Split('_')[0];
        }

        _traceFilter = cfg["ThisService:TraceFilter"] ?? _traceFilter;

        // A VcsVersion.txt next to the executable, if present, replaces the default version
        // string.
        var verFile = Path.Combine(AppContext.BaseDirectory, "VcsVersion.txt");
        if (File.Exists(verFile))
            _vcsVersion = File.ReadAllText(verFile).Trim();

        Console.WriteLine($"from configuration file {configFileInUse} - {_processName}");

        CreateDataDirs( Directory.GetCurrentDirectory() );

    }
    public static void CreateDirIfNeeded(string dirpath)
    {
        if (!Directory.Exists(dirpath)) {
            Directory.CreateDirectory(dirpath);
        }
    }
    /// <summary>
    /// Ensures data, data_in and data_out exist under workdir; startup calls it for the final
    /// working directory.
    /// </summary>
    public static void CreateDataDirs(string workdir)
    {
        CreateDirIfNeeded(Path.Combine(workdir, "data"));
        CreateDirIfNeeded(Path.Combine(workdir, "data_in"));
        CreateDirIfNeeded(Path.Combine(workdir, "data_out"));
    }
    /// <summary>
    /// Prints the given directory snapshot plus the web host's content root.
    /// </summary>
    public static void DumpDirectoryInfo(WebApplication app, AppDirectoryInfo dirs)
    {
        var webrootPath = app.Environment.ContentRootPath;
        Console.WriteLine($"commAppData: {dirs.CommAppData}");
        Console.WriteLine($"cwd: {dirs.Cwd}");
        Console.WriteLine($"baseDirectory: {dirs.BaseDirectory}");
        Console.WriteLine($"contentRootPath: {webrootPath}");
    }
}
