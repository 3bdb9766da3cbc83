using System.Diagnostics;
using Norvinia.Media;
using Norvinia.Protocol;
using Norvinia.Protocol.Transaction;

namespace Netco.Tests;

/// <summary>
/// NETCO CS device layer: CommunicationManager -> NetworkConnection -> transparent protocol -> TCP media,
/// against the device stand-in (stubs/Device) started as a process.
/// </summary>
public class DeviceLayerTests
{
    static ProgramHost Device(bool silent = false)
    {
        var h = new ProgramHost();
        var args = new List<string> { "--port", h.Port.ToString() };
        if (silent) args.Add("--silent");
        return h.Start(ProgramHost.Dll("stubs/Device", "Device"), args);
    }

    static TextTransactionItem Run(CommunicationManager cm, string text, int maxMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        var res = cm.ExecJobSynch(text);
        Assert.True(sw.ElapsedMilliseconds < maxMs, text + " took " + sw.ElapsedMilliseconds + " ms");
        Assert.NotNull(res);
        return res;
    }

    [Fact]
    public void Transp_request_returns_the_device_bytes_with_given_or_default_media()
    {
        using var dev = Device();
        var cm = new CommunicationManager();
        try
        {
            string media = "sockettcp:ip=127.0.0.1,port=" + dev.Port;
            var res = Run(cm, "TRANSP/transp:trntmo=300/" + media + "/0/1/d=68656C6C6F");
            Assert.Equal("ok", res.Content.status);
            Assert.Equal(@"\68\65\6C\6C\6F", Assert.Single(res.Data).Value);
            Assert.Contains(@"d=\68\65\6C\6C\6F", res.ToString());

            cm.SetGlobalDefaultMedia(media);
            res = Run(cm, "TRANSP/transp:trntmo=300//0/1/d=41;e=4243");
            Assert.Equal(new[] { @"\41", @"\42\43" }, res.Data.Select(d => d.Value));
        }
        finally { cm.StopWorking(); }
    }

    [Fact]
    public void Open_close_and_internal_verbs_answer_at_once()
    {
        using var dev = Device();
        var cm = new CommunicationManager();
        try
        {
            string media = "sockettcp:ip=127.0.0.1,port=" + dev.Port;
            Run(cm, "OPEN/transp:/" + media + "/0/1", 3000);
            Assert.Equal(1, cm.GetOpenNetworkCount());
            var list = Run(cm, "networklist/transp:///::cm", 3000);
            Assert.Contains("\"uci\": \"127.0.0.1:" + dev.Port + "\"", Assert.Single(list.Data).Value);

            Run(cm, "CLOSE/transp:/" + media + "/0/1", 3000);
            Assert.Equal(0, cm.GetOpenNetworkCount());
            var again = Run(cm, "CLOSE/transp:/" + media + "/0/1", 3000);   // nothing open: still an answer
            Assert.Equal("", again.Content.errorStatus);

            var st = Run(cm, "jobstatus/transp:///::cm", 3000);
            Assert.Equal("commngrstatus", Assert.Single(st.Data).ID);
            Assert.Equal("commngrstatus", Assert.Single(Run(cm, "status/transp:///::cm", 3000).Data).ID);
            Assert.Equal("", Run(cm, "serialportlist/transp:///::cm", 3000).Content.errorStatus);
            Assert.Equal("", Run(cm, "serialports/transp:///::cm", 3000).Content.errorStatus);
            Assert.Contains("Unknown verb 'nosuchcmd'", Run(cm, "nosuchcmd/transp:///::cm", 3000).Content.errorStatus);
        }
        finally { cm.StopWorking(); }
    }

    [Fact]
    public void Silent_device_unknown_verb_refused_connection_and_bad_protocol_end_without_the_60s_wait()
    {
        using var dev = Device(silent: true);
        var cm = new CommunicationManager();
        try
        {
            var sw = Stopwatch.StartNew();
            var res = Run(cm, "TRANSP/transp:trntmo=400/127.0.0.1:" + dev.Port + "/0/1/d=41", 5000);
            Assert.True(sw.ElapsedMilliseconds >= 400);
            Assert.Equal("", Assert.Single(res.Data).Value);

            res = Run(cm, "FROB/transp:/127.0.0.1:" + dev.Port + "/0/1/d=41", 3000);
            Assert.Equal("error", res.Content.status);
            Assert.Contains("Unknown verb 'FROB'", res.Content.errorStatus);

            res = Run(cm, "TRANSP/transp:/127.0.0.1:" + ProgramHost.FreePort() + "/0/1/d=41", 5000);
            Assert.Equal("error", res.Content.status);
            Assert.Contains("failed to connect", res.Content.errorStatus);

            res = Run(cm, "TRANSP/nosuch:/127.0.0.1:" + ProgramHost.FreePort() + "/0/1/d=41", 3000);
            Assert.Contains("Improper protocol string", res.Content.errorStatus);
        }
        finally { cm.StopWorking(); }
    }

    [Fact]
    public void Connection_strings_select_media_and_protocol()
    {
        Assert.Equal("10.0.0.1:6001", MediaFactory.GetMedia("10.0.0.1:6001").GetUniqueConnectionId());
        Assert.Equal("127.0.0.1:6002", MediaFactory.GetMedia("localhost:6002").GetUniqueConnectionId());
        Assert.Equal("my-host_2:6003", MediaFactory.GetMedia("my-host_2:6003").GetUniqueConnectionId());
        Assert.Equal("1.2.3.4:55555", MediaFactory.GetMedia("ip=1.2.3.4").GetUniqueConnectionId());
        Assert.Equal("sockettcp:127.0.0.1:7", MediaFactory.GetUniqueConnId("sockettcp:ip=127.0.0.1,port=7"));
        Assert.Throws<Exception>(() => MediaFactory.GetMedia("bogus:ip=1"));

        Assert.Equal("transp", ProtocolFactory.GetProtocol("TRANSP:trntmo=100").Name);
        Assert.Equal(100, ((ProtocolTransparent)ProtocolFactory.GetProtocol("transp:trntmo=100")).TimeoutInterval);
        Assert.Equal("norvinia_nmsg1p2", ProtocolFactory.GetProtocol("NMSG1P2:").Name);
        Assert.Throws<Exception>(() => ProtocolFactory.GetProtocol("transp"));
    }

    [Fact]
    public void Closed_tcp_media_opens_again()
    {
        using var dev = Device();
        var m = MediaFactory.GetMedia("127.0.0.1:" + dev.Port);
        m.Open();
        m.Close();
        m.Open();
        Assert.True(m.IsOpen());
        m.Close();
    }

    [Fact]
    public void Text_form_parses_fields_indexes_and_data()
    {
        var t = new TextTransactionItem("SET/nmsg1p2/sockettcp:ip=1.2.3.4,port=5/0/12.1/1.650[3]=0A0B;1.651;9.2=/76/31");
        Assert.Equal(TextTransactionItem.trnType.SET, t.GetTextTransactionItemType());
        Assert.Equal(("nmsg1p2:", "sockettcp:ip=1.2.3.4,port=5", "0", "12.1"), (t.protocol, t.network, t.fromdevice, t.todevice));
        Assert.Equal(new[] { "1.650", "1.651", "9.2" }, t.Data.Select(d => d.ID));
        Assert.Equal(new[] { 3, -1, -1 }, t.Data.Select(d => d.ArrIdx));
        Assert.Equal(new[] { "0A0B", "", "/76/31" }, t.Data.Select(d => d.Value));

        Assert.Equal(TextTransactionItem.trnType.TRANSP, new TextTransactionItem("transparent/transp:/x/0/1").GetTextTransactionItemType());
        Assert.Equal(TextTransactionItem.trnType.NOT_SET, new TextTransactionItem("networklist///::cm").GetTextTransactionItemType());
    }
}
