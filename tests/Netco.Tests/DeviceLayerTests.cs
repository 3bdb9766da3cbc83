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
    static TextTransactionItem Run(CommunicationManager cm, string text, int maxMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        var res = cm.ExecJobSynch(text);
        Assert.True(sw.ElapsedMilliseconds < maxMs, text + " took " + sw.ElapsedMilliseconds + " ms");
        Assert.NotNull(res);
        return res;
    }

    [Fact]
    public void Refused_connection_and_bad_protocol_end_in_an_error_answer()
    {
        var cm = new CommunicationManager();
        try
        {
            var res = Run(cm, "TRANSP/transp:/127.0.0.1:" + ProgramHost.FreePort() + "/0/1/d=41", 5000);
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
        Assert.Equal("127.0.0.2:55555", MediaFactory.GetMedia("ip=127.0.0.2").GetUniqueConnectionId());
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
        using var dev = NetcoCsDeviceRequestTests.Device();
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
        var t = new TextTransactionItem("SET/nmsg1p2/sockettcp:ip=127.0.0.2,port=5/0/12.1/1.650[3]=0A0B;1.651;9.2=/76/31");
        Assert.Equal(TextTransactionItem.trnType.SET, t.GetTextTransactionItemType());
        Assert.Equal(("nmsg1p2:", "sockettcp:ip=127.0.0.2,port=5", "0", "12.1"), (t.protocol, t.network, t.fromdevice, t.todevice));
        Assert.Equal(new[] { "1.650", "1.651", "9.2" }, t.Data.Select(d => d.ID));
        Assert.Equal(new[] { 3, -1, -1 }, t.Data.Select(d => d.ArrIdx));
        Assert.Equal(new[] { "0A0B", "", "/76/31" }, t.Data.Select(d => d.Value));

        Assert.Equal(TextTransactionItem.trnType.TRANSP, new TextTransactionItem("transparent/transp:/x/0/1").GetTextTransactionItemType());
        Assert.Equal(TextTransactionItem.trnType.NOT_SET, new TextTransactionItem("networklist///::cm").GetTextTransactionItemType());
    }
}
