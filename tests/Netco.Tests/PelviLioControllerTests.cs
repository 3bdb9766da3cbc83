using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Netco.Tests;

/// <summary>
/// The verbs of PelviLio's controller route /testc/c/{object}, with the tools of stubs/ (ComSpec = stubs/cmd).
/// </summary>
public class PelviLioControllerTests
{
    static readonly string Stubs = Path.Combine(ProgramHost.Root, "stubs");

    /// <summary>PelviLio in a temp dir; its package folder pkg/ holds package_config.json and data.txt ("one").</summary>
    static ProgramHost Start()
    {
        var host = new ProgramHost();
        Directory.CreateDirectory(W(host, "pkg"));
        File.WriteAllText(W(host, "pkg/package_config.json"), "{\"name\": \"demo\",\n \"version\": 1}\n");
        File.WriteAllText(W(host, "pkg/data.txt"), "one");
        File.Copy(Path.Combine(ProgramHost.Root, "FenvaNo", "PelviLio.appsettings.json"), W(host, "PelviLio.appsettings.json"));
        var keys = new Dictionary<string, string>
        {
            ["ControllerTargetPath"] = W(host, "pkg/package_config.json"),
            ["ControllerEmbConfig"] = W(host, "pkg/package_config.json"),
            ["ControllerBackupDir"] = W(host, "backups"),
            ["ControllerRestoreDir"] = W(host, "restored"),
            ["ControllerFilesDir"] = W(host, "files"),
            ["ControllerApp"] = Path.Combine(Stubs, "backup"),
            ["ControllerRestoreApp"] = Path.Combine(Stubs, "restore"),
            ["ControllerCheckUpdateApp"] = Path.Combine(Stubs, "checkupdate"),
            ["ControllerValidateUpdateApp"] = Path.Combine(Stubs, "validateupdate"),
            ["ControllerDoUpdateCmd"] = Path.Combine(Stubs, "doupdate"),
            ["ControllerApi"] = "pelvilio",
        };
        var args = new List<string> { "--cwd", host.WorkDir, "--Kestrel:Endpoints:Http:Url", $"http://127.0.0.1:{host.Port}" };
        foreach (var kv in keys) args.AddRange(new[] { "--ThisService:" + kv.Key, kv.Value });
        return host.Start(ProgramHost.Dll("FenvaNo", "PelviLio"), args,
            env: new Dictionary<string, string> { ["ComSpec"] = Path.Combine(Stubs, "cmd") });
    }

    static string W(ProgramHost host, string path) => Path.Combine(host.WorkDir, path);

    static Task<HttpResponseMessage> Get(ProgramHost host, string query) => host.Http.GetAsync("/testc/c/x?" + query);

    static Task<HttpResponseMessage> Post(ProgramHost host, string verb, string action) =>
        host.Http.PostAsync("/testc/c/x", new StringContent(JsonSerializer.Serialize(new { verb, action }), Encoding.UTF8, "application/json"));

    static async Task<string> Message(HttpResponseMessage resp)
    {
        var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("OK", json.GetProperty("status").GetString());
        return json.GetProperty("message").GetString();
    }

    static string[] Backups(ProgramHost host) =>
        Directory.Exists(W(host, "backups")) ? Directory.GetFiles(W(host, "backups")) : Array.Empty<string>();

    /// <summary>An update package (.tar.gz) in updates/ that changes data.txt to "two" and adds added.txt.</summary>
    static string MakeUpdate(ProgramHost host)
    {
        var src = Directory.CreateDirectory(W(host, "upd-src")).FullName;
        File.WriteAllText(Path.Combine(src, "data.txt"), "two");
        File.WriteAllText(Path.Combine(src, "added.txt"), "new");
        string pkg = Path.Combine(Directory.CreateDirectory(W(host, "updates")).FullName, "upd1.tar.gz");
        using (var gz = new GZipStream(File.Create(pkg), CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(src, gz, false);
        return pkg;
    }

    [Fact]
    public async Task GetBackups_lists_the_archive_a_backup_made()
    {
        using var host = Start();
        Assert.Equal("[]", await (await Get(host, "verb=getbackups")).Content.ReadAsStringAsync());
        await Get(host, "verb=takebackupsync");
        var list = JsonDocument.Parse(await (await Get(host, "verb=getbackups")).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(Path.GetFileName(Assert.Single(Backups(host))), Assert.Single(list.EnumerateArray()).GetProperty("FileName").GetString());
    }

    [Fact]
    public async Task TakeBackup_answers_at_once_and_the_archive_appears()
    {
        using var host = Start();
        Assert.Equal("Taking backup", await Message(await Get(host, "verb=takebackup")));
        Assert.True(ProgramHost.WaitFor(() => Backups(host).Any(f => f.EndsWith(".tar.gz")), 15000), host.Output);
    }

    [Fact]
    public async Task TakeBackupSync_archives_the_package_folder()
    {
        using var host = Start();
        Assert.Equal("Backup done", await Message(await Get(host, "verb=takebackupsync")));
        using var gz = new GZipStream(File.OpenRead(Assert.Single(Backups(host))), CompressionMode.Decompress);
        var names = new List<string>();
        using var tar = new TarReader(gz);
        for (var e = tar.GetNextEntry(); e != null; e = tar.GetNextEntry()) names.Add(e.Name);
        Assert.Contains("./data.txt", names);
        Assert.Contains("./package_config.json", names);
    }

    [Fact]
    public async Task RestoreBackupSync_unpacks_the_named_backup_into_the_restore_dir()
    {
        using var host = Start();
        await Get(host, "verb=takebackupsync");
        File.WriteAllText(W(host, "pkg/data.txt"), "changed after the backup");
        var resp = await Post(host, "restorebackupsync", Path.GetFileName(Assert.Single(Backups(host))));
        Assert.Equal("Restore done", await Message(resp));
        Assert.Equal("one", File.ReadAllText(W(host, "restored/data.txt")));
    }

    [Fact]
    public async Task CheckUpdate_answers_the_packages_the_tool_lists()
    {
        using var host = Start();
        string pkg = MakeUpdate(host);
        var resp = await Post(host, "checkupdate", Path.GetDirectoryName(pkg));
        Assert.Equal(pkg, (await resp.Content.ReadAsStringAsync()).Trim());
        Assert.Equal("No update available", await (await Get(host, "verb=checkupdate")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ValidateUpdate_answers_what_the_package_would_change()
    {
        using var host = Start();
        var resp = await Post(host, "validateupdate", MakeUpdate(host));
        Assert.Equal("new: added.txt\nchanged: data.txt", (await resp.Content.ReadAsStringAsync()).Trim());
    }

    [Fact]
    public async Task DoUpdate_applies_the_package_to_the_package_folder()
    {
        using var host = Start();
        var resp = await Post(host, "doupdate", MakeUpdate(host));
        Assert.Equal("Update started", await resp.Content.ReadAsStringAsync());
        Assert.True(ProgramHost.WaitFor(() => File.Exists(W(host, "pkg/added.txt")), 15000), host.Output);
        Assert.Equal("two", File.ReadAllText(W(host, "pkg/data.txt")));
    }

    [Fact]
    public async Task GetPackageConfig_returns_the_package_config()
    {
        using var host = Start();
        string body = await (await Get(host, "verb=getpackageconfig")).Content.ReadAsStringAsync();
        Assert.Equal("demo", JsonDocument.Parse(body).RootElement.GetProperty("packageconfig").GetProperty("name").GetString());
    }

    [Theory]
    [InlineData("verb=status")]
    [InlineData("verb=getstatus")]
    [InlineData("sfunc=status&verb=shutdown")]
    public async Task Status_answers_the_process_and_request_fields(string query)
    {
        using var host = Start();
        var req = new HttpRequestMessage(HttpMethod.Get, "/testc/c/x?itrn=5&atrn=7&" + query);
        req.Headers.Add("IP", "10.1.2.3");
        var json = JsonDocument.Parse(await (await host.Http.SendAsync(req)).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(host.Process.Id, json.GetProperty("pid").GetInt32());
        Assert.Equal("10.1.2.3", json.GetProperty("__client_ip").GetString());
        Assert.Equal("5", json.GetProperty("__agent_token").GetString());
        Assert.Equal("7", json.GetProperty("__backup_token").GetString());
        Assert.Equal("unknown", json.GetProperty("BaseSource").GetString());
    }

    [Fact]
    public async Task Shutdown_answers_and_the_process_exits()
    {
        using var host = Start();
        Assert.Equal("Shutting down", await Message(await Get(host, "verb=shutdown")));
        Assert.True(host.WaitForExit(15000), host.Output);
    }

    [Fact]
    public async Task Upload_with_dfile_is_saved_under_the_files_dir()
    {
        using var host = Start();
        var content = new ByteArrayContent(Encoding.UTF8.GetBytes("hello world"));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var resp = await host.Http.PostAsync("/testc/c/x?dfile=hello.txt", content);
        Assert.Equal("File 'hello.txt' saved", await Message(resp));
        Assert.Equal("hello world", File.ReadAllText(W(host, "files/hello.txt")));
    }

    [Theory]
    [InlineData("GET")]
    [InlineData("POST")]
    public async Task Unknown_verb_is_a_bad_request(string method)
    {
        using var host = Start();
        var resp = method == "GET" ? await Get(host, "verb=nosuch") : await Post(host, "nosuch", "");
        Assert.Equal(400, (int)resp.StatusCode);
        var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("API not found.nosuch", json.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Request_for_another_apps_dst_is_not_found()
    {
        using var host = Start();
        var resp = await Get(host, "verb=status&dst=otherapp");
        Assert.Equal(404, (int)resp.StatusCode);
        Assert.Contains("'otherapp'", await resp.Content.ReadAsStringAsync());
        Assert.Equal(200, (int)(await Get(host, "verb=status&dst=pelvilio")).StatusCode);
    }
}
