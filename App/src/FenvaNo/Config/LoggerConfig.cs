using Microsoft.AspNetCore.Builder;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace FenvaNo.Config;

public static class LoggerConfig
{
    public const string NMIContext = "NMIWrite";
    public static LoggingLevelSwitch LevelSwitch { get; private set; } = null!;
    
    public static void Configure(WebApplicationBuilder builder)
    {
        // Creamos el switch con el nivel configurado en AppInfo
        LevelSwitch = new LoggingLevelSwitch(FenvaNo.Info.AppInfo.ToSerilogMinimumLevel(FenvaNo.Info.AppInfo.TraceFilter));

        // -------- ruta de la carpeta y prefijo del fichero -------------
        string configured = builder.Configuration["ThisService:logFilePath"];
        string path = configured
            .Replace("{YYYY}", DateTime.Now.Year.ToString("D4"))
            .Replace("{MM}",   DateTime.Now.Month.ToString("D2"))
            .Replace("{DD}",   DateTime.Now.Day.ToString("D2"));

        string dir           = Path.GetDirectoryName(path)   ?? AppContext.BaseDirectory;
        string baseName      = Path.GetFileNameWithoutExtension(path);
        string ext           = Path.GetExtension(path);

        Log.Logger = CrearLogger(NextLogFile(dir, baseName, ext));

        // para que ASP.NET use Serilog
        builder.Host.UseSerilog(dispose: true);

        // Vigilante de cambio de día (par de líneas, sin timers pesados)
        IniciarVigilanteMedianoche(dir, baseName, ext);
    }
    
    //------------------------------------------------------------------
    // ① Generar un nuevo nombre de fichero (#.seq) o devolver con #00
    //------------------------------------------------------------------
    static string NextLogFile(string dir, string baseName, string ext)
    {
        string date     = DateTime.Now.ToString("yyyyMMdd");
        string firstLog = Path.Combine(dir, $"{baseName}-{date}{ext}");

        // Día nuevo → #00
        if (!File.Exists(firstLog))
            return firstLog;

        //------------------------------------------------------------
        // Hay #-S → buscamos el mayor seq existente y devolvemos +1
        //------------------------------------------------------------
        int maxSeq = Directory.EnumerateFiles(dir, $"{baseName}-{date}-*{ext}")
            .Select(f =>
            {
                var core = Path.GetFileNameWithoutExtension(f); // sin la extensión
                var numStr = core.Substring(baseName.Length + date.Length + 2);
                return int.TryParse(numStr, out var n) ? n : 0;
            })
            .DefaultIfEmpty(0)
            .Max();

        string candidate = Path.Combine(dir, $"{baseName}-{date}-{Math.Min(maxSeq + 1, 09)}{ext}");

        // Si el fichero sigue abierto esperamos a que se libere
        if (File.Exists(candidate))
        {
            Console.WriteLine($"[LOG-INIT] {Path.GetFileName(candidate)} está abierto… esperará");
            while (true)
            {
                try
                {
                    new FileStream(candidate, FileMode.Open, FileAccess.ReadWrite, FileShare.Read).Dispose();
                    break;
                }
                catch (IOException) { System.Threading.Thread.Sleep(200); }
            }
            Console.WriteLine($"[LOG-INIT] {Path.GetFileName(candidate)} liberado");
        }

        return candidate;
    }

    //-----------------------------------------------------------------
    // ② Un simple “logger-file” que sirve tanto para #00 como para #S
    //-----------------------------------------------------------------
    static Logger CrearLogger(string logFile) =>
    new LoggerConfiguration()
        // fijar nivel mínimo al valor del switch global
        .MinimumLevel.ControlledBy(LevelSwitch)
        .MinimumLevel.Override(LoggerConfig.NMIContext, LogEventLevel.Information)
        .WriteTo.Async(w => w.Console())
        .WriteTo.Async(w => w.File(
            logFile,
            outputTemplate: "{Timestamp:HH:mm:ss} [{Level:u1}]  {Message:lj}{NewLine}",
            fileSizeLimitBytes:  1024L*1024L*1024L,   // 1 GB
            buffered:             true
            ))
        .CreateLogger();

    //-----------------------------------------------------------------
    // ③ Background-thread (sin timer pesado) que detecta el cambio de día
    //-----------------------------------------------------------------
    static void IniciarVigilanteMedianoche(string dir, string baseName, string ext)
    {
        var th = new System.Threading.Thread(() =>
        {
            DateTime prev = DateTime.Now.Date;
            while (true)
            {
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(30));

                DateTime now = DateTime.Now.Date;
                if (now == prev) continue;            // aún mismo día

                prev = now;

                // Nuevo fichero con #00
                string nextFile = LoggerConfig.NextLogFile(dir, baseName, ext);

                // Crear un logger con el nuevo fichero
                var newLogger = LoggerConfig.CrearLogger(nextFile);

                // Intercambiar el logger global
                var oldLogger = Log.Logger;
                Log.Logger    = newLogger;

                // El viejo, al liberarlo, flush&close del fichero anterior
                (oldLogger as IDisposable)?.Dispose();
            }
        })
        {
            IsBackground = true,
            Name         = "LogSwitchThread"
        };
        th.Start();
    }

    // ---------- FIN  ------------------------------------------------
    
    /// <summary>
    /// Devuelve un ILogger cuyos eventos se etiquetan con (NMIContext)
    /// y usa como minimum-level "Information".
    /// </summary>
    public static Serilog.ILogger GetNMILog() =>
        Serilog.Log.ForContext(Constants.SourceContextPropertyName, LoggerConfig.NMIContext);
}
