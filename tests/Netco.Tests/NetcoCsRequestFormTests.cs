using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using static Netco.Tests.NetcoCsDeviceRequestTests;

namespace Netco.Tests;

/// <summary>
/// NETCO CS: the other request forms (text queries, info, unknown sfunc, environment page, raw transparent URL,
/// serial ports on /status.cgi, inbound text-protocol server) through the running program and the device stand-in.
/// </summary>
public class NetcoCsRequestFormTests
{
    const string Msg = "/msg.cgi?src=me&dst=cs_0";

    [Fact]
    public async Task Text_query_sfuncs_answer_full_or_data_only_text()
    {
        using var dev = Device();
        using var cs = StartCs();
        string req = "TRANSP/transp:trntmo=300/127.0.0.1:" + dev.Port + "/0/1/d=4243";
        var full = await cs.Http.PostAsync(Msg + "&sfunc=query", new StringContent(req));
        Assert.Equal("TRANSP/transp:trntmo=300/127.0.0.1:" + dev.Port + @"/1/0/d=\42\43", await full.Content.ReadAsStringAsync());
        Assert.Equal("text/plain", full.Content.Headers.ContentType.MediaType);
        var data = await cs.Http.PostAsync(Msg + "&sfunc=querydata", new StringContent(req));
        Assert.Equal(@"d=\42\43", await data.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Info_sfunc_answers_json_info()
    {
        using var cs = StartCs();
        var json = JsonDocument.Parse(await cs.Http.GetStringAsync(Msg + "&sfunc=info")).RootElement;
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.StartsWith("NETCO CS info: cs_0 version ", json.GetProperty("optmsg").GetString());
    }

    [Fact]
    public async Task Unknown_sfunc_gets_400_at_once()
    {
        using var cs = StartCs();
        var sw = Stopwatch.StartNew();
        var resp = await cs.Http.GetAsync(Msg + "&sfunc=nosuch");
        Assert.True(sw.ElapsedMilliseconds < 5000);
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.Contains("Unknown sfunc 'nosuch'", await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Environment_page_shows_machine_times_and_serial_ports()
    {
        using var cs = StartCs();
        string text = await cs.Http.GetStringAsync("/environment");
        Assert.StartsWith("Machine: " + Environment.MachineName + "\r\nStarted (UTC): ", text);
        Assert.Contains("\r\nNow (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd"), text);
        Assert.Contains("\r\nSerial ports: ", text);
    }

    [Fact]
    public async Task Raw_transparent_url_sends_the_request_from_query_or_body()
    {
        using var dev = Device();
        using var cs = StartCs();
        string url = "/transparent?media=127.0.0.1:" + dev.Port + "&devid=3&frameend_ms=50";
        Assert.Equal("1=/41/42/43", await cs.Http.GetStringAsync(url + "&request=414243"));
        var resp = await cs.Http.PostAsync(url, new StringContent("4445"));
        Assert.Equal("1=/44/45", await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Status_page_lists_the_serial_ports()
    {
        using var cs = StartCs();
        Assert.Contains("<p>Serial ports: ", await cs.Http.GetStringAsync("/status.cgi"));
    }

    [Fact]
    public async Task Inbound_text_protocol_client_gets_the_transaction_reply()
    {
        using var dev = Device();
        int port = ProgramHost.FreePort();
        using var cs = StartCs("--inbound_server", "127.0.0.1/" + port);
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var stream = client.GetStream();
        stream.ReadTimeout = 10000;
        stream.Write(Encoding.ASCII.GetBytes("|SOM|TRANSP/transp:trntmo=300/127.0.0.1:" + dev.Port + "/0/1/d=414243|EOM|"));
        string reply = "";
        var buf = new byte[4096];
        while (!reply.EndsWith("|EOM|"))
        {
            int n = stream.Read(buf, 0, buf.Length);
            Assert.True(n > 0, reply);
            reply += Encoding.ASCII.GetString(buf, 0, n);
        }
        Assert.Equal("|SOM|TRANSP/transp:trntmo=300/127.0.0.1:" + dev.Port + @"/1/0/d=\41\42\43|EOM|", reply);
    }
}
