using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Netco.Tests;

/// <summary>
/// Starts one of the built programs as a process in a temporary working directory and stops it by its process id.
/// </summary>
public sealed class ProgramHost : IDisposable
{
    public static readonly string Root = FindRoot();
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    public string WorkDir { get; }
    public int Port { get; }
    public Process Process { get; private set; }
    public HttpClient Http { get; }
    readonly StringBuilder _output = new();

    public ProgramHost(string workDir = null)
    {
        WorkDir = workDir ?? Directory.CreateTempSubdirectory("netco-test-").FullName;
        Port = FreePort();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}"), Timeout = TimeSpan.FromSeconds(60) };
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public static string Dll(string projectDir, string assembly) =>
        Path.Combine(Root, projectDir, "bin", Configuration, "net10.0", assembly + ".dll");

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts "dotnet dll args" in the work directory; waits until the port answers when waitForPort.</summary>
    public ProgramHost Start(string dll, IEnumerable<string> args, bool waitForPort = true, IDictionary<string, string> env = null)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = WorkDir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
        Process = new Process { StartInfo = psi };
        Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        Process.Start();
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        if (waitForPort) WaitForPort();
        return this;
    }

    public void WaitForPort()
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until)
        {
            if (Process.HasExited) throw new Exception("program exited with " + Process.ExitCode + ":\n" + Output);
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("port " + Port + " never answered:\n" + Output);
    }

    /// <summary>Waits for the exit, then for the rest of its output (WaitForExit(ms) alone does not wait for it).</summary>
    public bool WaitForExit(int ms)
    {
        if (!Process.WaitForExit(ms)) return false;
        Process.WaitForExit();
        return true;
    }

    public static bool WaitFor(Func<bool> condition, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < until) { if (condition()) return true; Thread.Sleep(100); }
        return condition();
    }

    public void Dispose()
    {
        try { if (Process != null && !Process.HasExited) { Process.Kill(true); Process.WaitForExit(5000); } } catch { }
        Http.Dispose();
        try { Directory.Delete(WorkDir, true); } catch { }
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "Netco.sln"))) d = d.Parent;
        return d!.FullName;
    }
}
