using System.Text.Json;

namespace Netco.Tests;

public class PelviLioStartTests
{
    static ProgramHost StartPelviLio()
    {
        var host = new ProgramHost();
        File.Copy(Path.Combine(ProgramHost.Root, "FenvaNo", "PelviLio.appsettings.json"), Path.Combine(host.WorkDir, "PelviLio.appsettings.json"));
        return host.Start(ProgramHost.Dll("FenvaNo", "PelviLio"),
            new[] { "--cwd", host.WorkDir, "--Kestrel:Endpoints:Http:Url", $"http://127.0.0.1:{host.Port}" });
    }

    [Fact]
    public async Task Ping_answers_json_with_service_and_version()
    {
        using var host = StartPelviLio();
        var resp = await host.Http.GetAsync("/api/ping");
        Assert.Equal(200, (int)resp.StatusCode);
        var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        Assert.True(json.GetProperty("success").GetBoolean());
        Assert.Equal("pelvilio", json.GetProperty("service").GetString());
        Assert.False(string.IsNullOrEmpty(json.GetProperty("version").GetString()));
    }

    [Theory]
    [InlineData("/api/info")]
    [InlineData("/v2/checkServerLife")]
    public async Task Info_routes_answer_process_status(string path)
    {
        using var host = StartPelviLio();
        var json = JsonDocument.Parse(await host.Http.GetStringAsync(path)).RootElement;
        Assert.Equal(host.Process.Id, json.GetProperty("pid").GetInt32());
        Assert.Equal("pelvilio_1", json.GetProperty("__process_name").GetString());
        Assert.Equal("pelvilio", json.GetProperty("__process_base_name").GetString());
        Assert.False(string.IsNullOrEmpty(json.GetProperty("__version").GetString()));
        Assert.Matches(@"^\d+:\d\d:\d\d$", json.GetProperty("__uptime[h:mm:ss]").GetString());
        Assert.Equal("127.0.0.1", json.GetProperty("__client_ip").GetString());
    }

    [Fact]
    public void Start_trace_line_reaches_the_log_file_with_its_text()
    {
        using var host = StartPelviLio();
        string logDir = Path.Combine(host.WorkDir, "logs");
        string Log() => Directory.Exists(logDir)
            ? string.Join("\n", Directory.GetFiles(logDir).Select(f => { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return new StreamReader(s).ReadToEnd(); }))
            : "";
        Assert.True(ProgramHost.WaitFor(() => host.Output.Contains("PelviLio, version: "), 15000), host.Output);
        host.Http.GetAsync("/testc/c/x?verb=shutdown").Wait(); // the host flushes the log when it stops
        Assert.True(host.WaitForExit(15000));
        Assert.Contains("PelviLio, version: ", Log());
        Assert.Contains("[group.cs]", Log());
    }
}
