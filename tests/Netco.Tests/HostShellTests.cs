using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Norvinia.Protocol;

namespace Netco.Tests;

public class HostShellStartTests
{
    static ProgramHost StartHostShell(params string[] extraArgs)
    {
        var host = new ProgramHost();
        File.Copy(Path.Combine(ProgramHost.Root, "ElteRex", "HostShell.appsettings.json"), Path.Combine(host.WorkDir, "HostShell.appsettings.json"));
        return host.Start(ProgramHost.Dll("ElteRex", "HostShell"),
            new[] { "--cwd", host.WorkDir, "--Kestrel:Endpoints:Http:Url", $"http://127.0.0.1:{host.Port}" }.Concat(extraArgs));
    }

    [Fact]
    public async Task Plain_routes_answer_and_post_obj_prints_the_command()
    {
        using var host = StartHostShell();
        var ping = JsonDocument.Parse(await host.Http.GetStringAsync("/api/ping")).RootElement;
        Assert.True(ping.GetProperty("ok").GetBoolean());
        Assert.Equal("Domain.Api.Ich", ping.GetProperty("service").GetString());

        foreach (var path in new[] { "/api/info", "/v2/checkServerLife" })
        {
            var info = JsonDocument.Parse(await host.Http.GetStringAsync(path)).RootElement;
            Assert.Equal(host.Process.Id, info.GetProperty("pid").GetInt32());
            Assert.Equal("hostshell_1", info.GetProperty("processName").GetString());
            Assert.Equal("HOSTSHELL_HOME", info.GetProperty("appName").GetString());
            Assert.Equal("127.0.0.1", info.GetProperty("remoteHost").GetString());
        }

        var dump = JsonDocument.Parse(await host.Http.GetStringAsync("/api/dump")).RootElement;
        Assert.Equal(new DirectoryInfo(host.WorkDir).FullName.TrimEnd('/'), dump.GetProperty("Directory.GetCurrentDirectory()").GetString().TrimEnd('/'));

        var post = await host.Http.PostAsync("/api/post_obj", new StringContent("{\"command\":\"reload-42\"}", Encoding.UTF8, "application/json"));
        Assert.Equal("{\"status\":\"ok\",\"echo\":\"\"}", await post.Content.ReadAsStringAsync());
        Assert.True(ProgramHost.WaitFor(() => host.Output.Contains("POST[command]: reload-42:reload-42"), 5000), host.Output);
    }

    [Fact]
    public async Task Stop_route_ends_the_process()
    {
        using var host = StartHostShell();
        var resp = await host.Http.GetAsync("/stop");
        Assert.Equal(200, (int)resp.StatusCode);
        Assert.True(host.WaitForExit(15000), host.Output);
        Assert.Contains("es> Stopped.", host.Output);
    }

    [Fact]
    public async Task Get_obj_returns_the_id_of_the_request()
    {
        using var host = StartHostShell();
        var json = JsonDocument.Parse(await host.Http.GetStringAsync("/api/get_obj/item-7")).RootElement;
        Assert.Equal("/item/item-7", json.GetProperty("message").GetString());
        Assert.Equal("OK", json.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Request_log_line_prints_the_hour_in_24_hours()
    {
        using var host = StartHostShell();
        int before = DateTimeOffset.UtcNow.Hour;
        await host.Http.GetStringAsync("/api/ping?log=1");
        int after = DateTimeOffset.UtcNow.Hour;
        Match m = null;
        Assert.True(ProgramHost.WaitFor(() => (m = Regex.Match(host.Output, @"\[\d\d/\d\d/\d{4} (\d\d):\d\d:\d\d \+00:00\] GET /api/ping\?log=1 ")).Success, 5000), host.Output);
        int hour = int.Parse(m.Groups[1].Value);
        Assert.True(hour == before || hour == after, $"hour {hour}, UTC hour {before}");
    }

    [Fact]
    public async Task Proxy_route_answers_local_verbs_and_refuses_unknown_ones()
    {
        using var host = StartHostShell("--Backends:here:Host", "local");
        foreach (var method in new[] { HttpMethod.Get, HttpMethod.Delete })
        {
            foreach (var verb in new[] { "status", "connectserver" })
            {
                var resp = await host.Http.SendAsync(new HttpRequestMessage(method, $"/testc/c/obj?verb={verb}"));
                Assert.Equal(200, (int)resp.StatusCode);
                Assert.Equal("hostshell_1", JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("processName").GetString());
            }
        }
        // a Backends entry whose Host is "local" and the own process name are served here too
        Assert.Equal(200, (int)(await host.Http.GetAsync("/testc/c/obj?verb=status&Protocol=here")).StatusCode);
        Assert.Equal(200, (int)(await host.Http.GetAsync("/testc/c/obj?verb=status&Protocol=hostshell_1")).StatusCode);

        var unknown = await host.Http.GetAsync("/testc/c/obj?verb=nosuchverb");
        Assert.Equal(400, (int)unknown.StatusCode);
        Assert.Equal("API not found.nosuchverb", JsonDocument.Parse(await unknown.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());

        var noBackend = await host.Http.GetAsync("/testc/c/obj?Protocol=nosuchbackend");
        Assert.Equal(400, (int)noBackend.StatusCode);
    }

    [Fact]
    public async Task Proxy_route_forwards_to_the_named_backend_and_returns_its_answer()
    {
        int backendPort = ProgramHost.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{backendPort}/");
        listener.Start();
        var seen = new List<string>();
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); } catch { return; }
                lock (seen) seen.Add(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
                c.Response.StatusCode = 207;
                c.Response.Headers["X-Backend"] = "echo-1";
                byte[] body = Encoding.UTF8.GetBytes("backend body for " + c.Request.Url.PathAndQuery);
                c.Response.OutputStream.Write(body);
                c.Response.Close();
            }
        });

        using var host = StartHostShell("--Backends:echo:Port", backendPort.ToString());
        foreach (var method in new[] { HttpMethod.Get, HttpMethod.Delete })
        {
            var resp = await host.Http.SendAsync(new HttpRequestMessage(method, "/testc/c/obj9?Protocol=echo&x=1"));
            Assert.Equal(207, (int)resp.StatusCode);
            Assert.Equal("echo-1", resp.Headers.GetValues("X-Backend").Single());
            Assert.Equal("backend body for /testc/c/obj9?Protocol=echo&x=1", await resp.Content.ReadAsStringAsync());
        }
        lock (seen) Assert.Equal(new[] { "GET /testc/c/obj9?Protocol=echo&x=1", "DELETE /testc/c/obj9?Protocol=echo&x=1" }, seen);
        listener.Stop();
    }
}

public class LightJsmnTests
{
    [Fact]
    public void Finds_values_by_dotted_path_with_array_indexes()
    {
        var j = new LightJsmn();
        Assert.Equal(LightJsmn.jsmnerr_t.JSMN_SUCCESS, j.Parse(
            "{\"status\":\"OK\",\"action\":{\"data\":{\"_id\":17,\"username\":\"ann\",\"group\":{\"grp_is_admin\":\"true\"}},\"um_settings\":{\"um_salt\":\"0A1B\"}}," +
            "\"obj_list\":[{\"oid\":\"a\"},{\"oid\":\"b\",\"change_progress\":\"55\"}],\"n\":null}"));
        Assert.Equal("OK", j.TryGetStringValue("status"));
        Assert.Equal("ann", j.TryGetStringValue("action.data.username"));
        Assert.Equal(17, j.TryGetIntValue("action.data._id", 0));
        Assert.Equal("true", j.GetValue("action.data.group.grp_is_admin"));
        Assert.Equal("{\"grp_is_admin\":\"true\"}", j.GetValue("action.data.group"));
        Assert.Equal("0A1B", j.TryGetStringValue("action.um_settings.um_salt"));
        Assert.Equal("b", j.GetValue("obj_list[1].oid"));
        Assert.Equal(55, j.TryGetIntValue("obj_list[1].change_progress", -1));
        Assert.True(j.HasKey("obj_list[0]"));
        Assert.False(j.HasKey("obj_list[2]"));
        Assert.Equal("", j.GetValue("obj_list[2]"));
        Assert.Equal("", j.TryGetStringValue("action.data.missing"));
        Assert.Equal("", j.TryGetStringValue("n"));
        Assert.Equal(600, j.TryGetIntValue("action.data.username", 600));
    }

    [Fact]
    public void Refuses_broken_text_and_writes_escaped_fields()
    {
        var j = new LightJsmn();
        Assert.NotEqual(LightJsmn.jsmnerr_t.JSMN_SUCCESS, j.Parse("{\"a\":"));
        Assert.NotEqual(LightJsmn.jsmnerr_t.JSMN_SUCCESS, j.Parse(""));
        Assert.False(j.HasKey("a"));

        string outs = "{";
        LightJsmn.AddTextField(false, ref outs, "name", "say \"hi\"\\\n");
        LightJsmn.AddIntField(true, ref outs, "n", -3);
        outs += "}";
        Assert.Equal(LightJsmn.jsmnerr_t.JSMN_SUCCESS, j.Parse(outs));
        Assert.Equal("say \"hi\"\\\n", j.GetValue("name"));
        Assert.Equal(-3, j.TryGetIntValue("n", 0));
    }
}
