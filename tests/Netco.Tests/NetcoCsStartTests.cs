using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Norvinia.Configuration;

namespace Netco.Tests;

public class NetcoCsStartTests
{
    static readonly string CsDll = ProgramHost.Dll("App", "netco_cs");

    static ProgramHost StartCs(params string[] extra) => StartCs(new ProgramHost(), CsDll, extra);

    internal static ProgramHost StartCs(ProgramHost host, string dll, string[] extra, bool withPort = true)
    {
        var args = new List<string> { "--listener_host_prefix", "http://127.0.0.1" };
        if (withPort) args.AddRange(new[] { "--port", host.Port.ToString() });
        args.AddRange(extra);
        // no port probe while HttpListener.Start() runs: a connection at that moment makes it throw on Linux
        // (dotnet/corefx#35191); the program says when its interface is up
        host.Start(dll, args, waitForPort: false);
        Assert.True(ProgramHost.WaitFor(() => host.Output.Contains("Service interface start OK") || host.Process.HasExited, 60000), host.Output);
        Assert.False(host.Process.HasExited, host.Output);
        return host;
    }

    static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    static StringContent Utf8Json(string s) => new StringContent(s, Encoding.UTF8, "application/json");

    [Theory]
    [InlineData("--help", "--port          <port>")]
    [InlineData("--version", "LCE version ")]
    public void Help_and_version_print_and_exit(string arg, string expected)
    {
        using var host = new ProgramHost().Start(CsDll, new[] { arg }, waitForPort: false);
        Assert.True(host.WaitForExit(30000));
        Assert.Equal(0, host.Process.ExitCode);
        Assert.True(ProgramHost.WaitFor(() => host.Output.Contains(expected), 5000), host.Output);
    }

    [Fact]
    public async Task Port_and_processname_from_the_command_line_take_effect()
    {
        using var host = StartCs("--processname", "cs_7");
        var json = Json(await host.Http.GetStringAsync("/msg.cgi?src=a&dst=cs_7&sfunc=status"));
        Assert.Equal("cs_7", json.GetProperty("service_name").GetString());
    }

    [Fact]
    public async Task Settings_come_from_the_config_file_beside_the_program()
    {
        using var host = new ProgramHost();
        string bin = Path.Combine(host.WorkDir, "bin");
        string built = Path.GetDirectoryName(CsDll);
        foreach (var f in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(bin, Path.GetRelativePath(built, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        File.WriteAllText(Path.Combine(bin, "netco_cs.config"),
            $"<configuration><appSettings><add key=\"port\" value=\"{host.Port}\" /><add key=\"processname\" value=\"cs_cfg\" /></appSettings></configuration>");
        StartCs(host, Path.Combine(bin, "netco_cs.dll"), Array.Empty<string>(), withPort: false);
        var json = Json(await host.Http.GetStringAsync("/msg.cgi?src=a&dst=cs_cfg&sfunc=status"));
        Assert.Equal("cs_cfg", json.GetProperty("service_name").GetString());
    }

    [Fact]
    public async Task Default_process_name_is_cs_0()
    {
        using var host = StartCs();
        var json = Json(await host.Http.GetStringAsync("/msg.cgi?src=a&dst=cs_0&sfunc=statusquery"));
        Assert.Equal("cs_0", json.GetProperty("service_name").GetString());
        Assert.Equal("NETCO-CS", json.GetProperty("service").GetString());
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Equal(host.Process.Id, json.GetProperty("pid").GetInt32());
    }

    [Theory]
    [InlineData("/status.cgi")]
    [InlineData("/test.cgi")]
    [InlineData("/trace.cgi")]
    public async Task Status_pages_answer_html(string path)
    {
        using var host = StartCs();
        string html = await host.Http.GetStringAsync(path);
        Assert.Contains("This STATUS.CGI response comes from <h1> cs_0:" + host.Port, html);
        Assert.Contains("Request-RawUrl: &nbsp;&nbsp;" + path, html);
    }

    [Fact]
    public async Task Shutdown_answers_then_the_process_exits_with_0()
    {
        using var host = StartCs();
        var json = Json(await host.Http.GetStringAsync("/msg.cgi?src=a&dst=cs_0&sfunc=shutdown"));
        Assert.StartsWith("this is SHUTDOWN response from cs_0", json.GetProperty("optmsg").GetString());
        Assert.True(host.WaitForExit(30000));
        Assert.Equal(0, host.Process.ExitCode);
    }

    [Fact]
    public async Task Without_a_verified_licence_the_evaluation_applies()
    {
        using var host = new ProgramHost();
        File.WriteAllText(Path.Combine(host.WorkDir, "netco.license"), "not signed by the vendor");
        StartCs(host, CsDll, Array.Empty<string>());
        var json = Json(await host.Http.GetStringAsync("/msg.cgi?src=a&dst=cs_0&sfunc=status"));
        Assert.Equal("Evaluation only", json.GetProperty("lpr").GetString());
        Assert.False(json.GetProperty("lerr").GetBoolean());
        var me = DateTime.Parse(json.GetProperty("me").GetString());
        Assert.InRange((me - DateTime.Now).TotalDays, 13, 14.01);
    }

    [Fact]
    public async Task Failed_licence_lets_only_status_and_shutdown_through()
    {
        using var host = StartCs("--licensefail", "true");
        var refused = await host.Http.PostAsync("/msg.cgi?src=a&dst=cs_0&sfunc=status", Utf8Json("{\"verb\" : \"getall\"}"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var noBody = await host.Http.GetAsync("/msg.cgi?src=a&dst=cs_0&sfunc=status");
        Assert.Equal(HttpStatusCode.BadRequest, noBody.StatusCode);

        var status = await host.Http.PostAsync("/msg.cgi?src=a&dst=cs_0&sfunc=status", Utf8Json("{\"verb\" : \"status\"}"));
        Assert.Equal(HttpStatusCode.OK, status.StatusCode);
        Assert.True(Json(await status.Content.ReadAsStringAsync()).GetProperty("lerr").GetBoolean());

        var shutdown = await host.Http.PostAsync("/msg.cgi?src=a&dst=cs_0&sfunc=shutdown", Utf8Json("{\"verb\" : \"shutdown\"}"));
        Assert.Equal(HttpStatusCode.OK, shutdown.StatusCode);
        Assert.True(host.WaitForExit(30000));
    }

    [Fact]
    public async Task Router_forwards_a_remapped_dst_and_returns_the_answer()
    {
        int port = ProgramHost.FreePort();
        using var target = new HttpListener();
        target.Prefixes.Add($"http://127.0.0.1:{port}/");
        target.Start();
        var contentTypes = new List<string>();
        var served = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var ctx = await target.GetContextAsync();
                contentTypes.Add(ctx.Request.ContentType);
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes("target got " + ctx.Request.Url.PathAndQuery + " " + body);
                ctx.Response.ContentType = "text/plain";
                ctx.Response.OutputStream.Write(answer);
                ctx.Response.Close();
            }
        });
        using var host = StartCs("--routing_enabled", "true",
            "--dev_0_remap_dst", $"http://127.0.0.1:{port}/msg.cgi?src={{!origsrc!}}&dst={{!origdst!}}",
            "--dev_1_remap_dst", $"http://127.0.0.1:{ProgramHost.FreePort()}/page.html");
        var resp = await host.Http.PostAsync("/msg.cgi?src=a&dst=dev_0", new StringContent("hello device"));
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Equal("target got /msg.cgi?src=a&dst=dev_0 hello device", await resp.Content.ReadAsStringAsync());

        // a text post keeps its content type; a failed forward is an error, not an empty 200
        var text = new StringContent("plain");
        text.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        Assert.Equal(HttpStatusCode.OK, (await host.Http.PostAsync("/msg.cgi?src=a&dst=dev_0", text)).StatusCode);
        await served;
        Assert.Equal("text/plain", contentTypes[1]);
        Assert.Equal(HttpStatusCode.InternalServerError, (await host.Http.GetAsync("/msg.cgi?src=a&dst=dev_1")).StatusCode);

        // without routing, a raw url that maps elsewhere is refused at once
        using var closed = StartCs("--rawhttp_page", $"url:http://127.0.0.1:{port}/x");
        Assert.Equal(HttpStatusCode.Forbidden, (await closed.Http.GetAsync("/page")).StatusCode);
    }

    [Fact]
    public async Task File_server_serves_text_and_binary_files_of_a_virtual_dir_only()
    {
        using var host = new ProgramHost();
        Directory.CreateDirectory(Path.Combine(host.WorkDir, "files"));
        File.WriteAllText(Path.Combine(host.WorkDir, "files", "a.txt"), "hello text");
        byte[] bin = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(Path.Combine(host.WorkDir, "files", "b.bin"), bin);
        File.WriteAllText(Path.Combine(host.WorkDir, "outside.txt"), "secret");
        StartCs(host, CsDll, new[] { "--fileserver_enabled", "true", "--virtualdir_files", "file:files" });

        Assert.Equal("hello text", await host.Http.GetStringAsync("/files/a.txt"));
        Assert.Equal(bin, await host.Http.GetByteArrayAsync("/files/b.bin"));
        var outside = await host.Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, new Uri($"http://127.0.0.1:{host.Port}/files/../outside.txt", new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true })));
        Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
        Assert.DoesNotContain("secret", await outside.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Double_dash_switch_keeps_its_value_and_flags_stay_flags()
    {
        var nvc = ArgumentHandler.Parse(new[] { "--port", "8200", "--help", "--version", "-p", "/processname", "cs_9" });
        Assert.Equal("8200", nvc["port"]);
        Assert.Equal("1", nvc["help"]);
        Assert.Equal("1", nvc["version"]);
        Assert.Equal("cs_9", nvc["processname"]);
    }
}
