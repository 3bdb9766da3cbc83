using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace Netco.Tests;

/// <summary>
/// NETCO CS device requests through the running program: POST /msg.cgi with an empty sfunc, JSON or text form,
/// to the device stand-in (stubs/Device).
/// </summary>
public class NetcoCsDeviceRequestTests
{
    static readonly string CsDll = ProgramHost.Dll("App", "netco_cs");

    internal static ProgramHost StartCs(params string[] extra) => NetcoCsStartTests.StartCs(new ProgramHost(), CsDll, extra);

    internal static ProgramHost Device(bool silent = false)
    {
        var h = new ProgramHost();
        var args = new List<string> { "--port", h.Port.ToString() };
        if (silent) args.Add("--silent");
        return h.Start(ProgramHost.Dll("stubs/Device", "Device"), args);
    }

    internal static async Task<string> Post(ProgramHost cs, string body, int maxMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        var resp = await cs.Http.PostAsync("/msg.cgi?src=me&dst=cs_0", new StringContent(body));
        Assert.True(sw.ElapsedMilliseconds < maxMs, body + " took " + sw.ElapsedMilliseconds + " ms");
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        return await resp.Content.ReadAsStringAsync();
    }

    static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    static string[] Values(JsonElement json, string name) =>
        json.GetProperty("data").EnumerateArray().Select(d => d.GetProperty(name).GetString()).ToArray();

    [Fact]
    public async Task Transp_request_returns_the_device_bytes_as_json_and_as_text()
    {
        using var dev = Device();
        using var cs = StartCs();
        string media = "sockettcp:ip=127.0.0.1,port=" + dev.Port;
        var json = Json(await Post(cs, "{\"verb\":\"TRANSP\",\"prot\":\"transp:trntmo=300\",\"media\":\"" + media
            + "\",\"from\":\"0\",\"to\":\"1\",\"data\":[{\"id\":\"d\",\"v\":\"68656C6C6F\"},{\"id\":\"e\",\"v\":\"41\",\"idx\":2}]}"));
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Equal("TRANSP", json.GetProperty("verb").GetString());
        Assert.Equal(new[] { @"\68\65\6C\6C\6F", @"\41" }, Values(json, "v"));
        Assert.Equal(2, json.GetProperty("data")[1].GetProperty("idx").GetInt32());

        Assert.Equal("TRANSP/transp:trntmo=300/" + media + @"/1/0/d=\42\43",
            await Post(cs, "TRANSP/transp:trntmo=300/" + media + "/0/1/d=4243"));
    }

    [Fact]
    public async Task Defmedia_serves_requests_with_an_empty_media()
    {
        using var dev = Device();
        using var cs = StartCs("--defmedia", "127.0.0.1:" + dev.Port);
        var json = Json(await Post(cs, "{\"verb\":\"TRANSP\",\"prot\":\"transp:trntmo=300\",\"data\":[{\"id\":\"d\",\"v\":\"41\"}]}"));
        Assert.Equal(new[] { @"\41" }, Values(json, "v"));
        Assert.Equal("127.0.0.1:" + dev.Port, json.GetProperty("media").GetString());
    }

    [Fact]
    public async Task Open_and_close_a_connection()
    {
        using var dev = Device();
        using var cs = StartCs();
        string media = "127.0.0.1:" + dev.Port;
        Assert.StartsWith("OPEN/", await Post(cs, "OPEN/transp:/" + media + "/0/1", 3000));
        Assert.Equal(new[] { media }, Values(Json(await Post(cs, "{\"verb\":\"networklist\"}", 3000)), "id"));

        var closed = Json(await Post(cs, "{\"verb\":\"CLOSE\",\"prot\":\"transp:\",\"media\":\"" + media + "\"}", 3000));
        Assert.Equal("", closed.GetProperty("error").GetString());
        Assert.Empty(Values(Json(await Post(cs, "{\"verb\":\"networklist\"}", 3000)), "id"));
        Assert.StartsWith("CLOSE/", await Post(cs, "CLOSE/transp:/" + media + "/0/1", 3000));   // nothing open: still an answer
    }

    [Fact]
    public async Task Internal_verbs_and_their_aliases_go_to_the_communication_manager()
    {
        using var dev = Device();
        using var cs = StartCs();
        await Post(cs, "OPEN/transp:/127.0.0.1:" + dev.Port + "/0/1", 3000);
        foreach (var verb in new[] { "networklist", "netlist", "networks", "nets" })
        {
            var json = Json(await Post(cs, "{\"verb\":\"" + verb + "\"}", 3000));
            Assert.Equal("networklist", json.GetProperty("verb").GetString());
            Assert.Equal(new[] { "127.0.0.1:" + dev.Port }, Values(json, "id"));
        }
        foreach (var verb in new[] { "jobstatus", "jobs", "cmstatus" })
            Assert.Equal(new[] { "commngrstatus" }, Values(Json(await Post(cs, "{\"verb\":\"" + verb + "\"}", 3000)), "id"));
        foreach (var verb in new[] { "serialportlist", "serportlist", "serialports", "serports", "comports", "sports", "serials" })
        {
            var json = Json(await Post(cs, "{\"verb\":\"" + verb + "\"}", 3000));
            Assert.Equal(("serialportlist", ""), (json.GetProperty("verb").GetString(), json.GetProperty("error").GetString()));
        }
        Assert.StartsWith("networklist/", await Post(cs, "nets///", 3000));
    }

    [Fact]
    public async Task Silent_device_gets_the_timeout_answer()
    {
        using var dev = Device(silent: true);
        using var cs = StartCs();
        var sw = Stopwatch.StartNew();
        var json = Json(await Post(cs, "{\"verb\":\"TRANSP\",\"prot\":\"transp:trntmo=400\",\"media\":\"127.0.0.1:" + dev.Port
            + "\",\"data\":[{\"id\":\"d\",\"v\":\"41\"}]}", 5000));
        Assert.True(sw.ElapsedMilliseconds >= 400);
        Assert.Equal(new[] { "" }, Values(json, "v"));
    }

    [Fact]
    public async Task Unknown_verb_gets_an_error_answer_at_once()
    {
        using var dev = Device();
        using var cs = StartCs();
        var json = Json(await Post(cs, "{\"verb\":\"FROB\",\"prot\":\"transp:\",\"media\":\"127.0.0.1:" + dev.Port
            + "\",\"data\":[{\"id\":\"d\",\"v\":\"41\"}]}", 3000));
        Assert.Equal("error", json.GetProperty("status").GetString());
        Assert.Contains("Unknown verb 'FROB'", json.GetProperty("error").GetString());
    }
}
