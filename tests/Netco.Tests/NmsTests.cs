using System.Diagnostics;
using Norvinia.Protocol;
using Norvinia.Protocol.Transaction;

namespace Netco.Tests;

/// <summary>
/// NETCO CS NMS requests (norvinia_nmsg1p2) through CommunicationManager -> NetworkConnection -> ProtocolNMS -> TCP,
/// against the device stand-in (stubs/Device --nms) started as a process.
/// </summary>
public class NmsTests
{
    const string Table = "1.650=76312E32;1.772=01;1.256=4E56;1.395=0102;1.398=03;1.769=0405;9.652=06;1.3090=00;1.3208[]=0A000001,0A000002";

    static ProgramHost Device(bool silent = false)
    {
        var h = new ProgramHost();
        var args = new List<string> { "--port", h.Port.ToString(), "--nms", Table };
        if (silent) args.Add("--silent");
        return h.Start(ProgramHost.Dll("stubs/Device", "Device"), args);
    }

    static TextTransactionItem Run(CommunicationManager cm, string text, int maxMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        var res = cm.ExecJobSynch(text);
        Assert.True(sw.ElapsedMilliseconds < maxMs, text + " took " + sw.ElapsedMilliseconds + " ms");
        Assert.NotNull(res);
        return res;
    }

    [Fact]
    public void Explore()
    {
        using var dev = Device();
        var cm = new CommunicationManager();
        try
        {
            string m = "/nmsg1p2:/127.0.0.1:" + dev.Port + "/0/12/";
            foreach (var t in new[] { "GET" + m + "1.650", "GET" + m + "1.650;1.772", "SET" + m + "1.650=7632", "GET" + m + "1.650", "GET" + m + "1.999",
                "SET" + m + "1.3091=01", "GET" + m + "1.3208[1]", "SET" + m + "1.3208[1]=0A000003", "GET" + m + "1.3208[2]", "SET" + m + "1.3208[0]=", "GET" + m + "1.3208",
                "PING" + m, "WINK" + m, "RESTART" + m, "IDENTITY" + m })
            {
                var res = Run(cm, t);
                Console.WriteLine(t + " => " + res.ToString() + " | " + res.Content.status + " | " + res.Content.errorStatus);
            }
            var tt = new TextTransactionItem("GET" + m + "1.3208");
            tt.Data[0].ItemOp = "array";
            var tx = new TextTransactionItem("GET" + m + "1.3208");
            tx.Data[0].ItemOp = "array";
            foreach (var it in TransactionFactory.CreateMultipleTrnItems("norvinia_nmsg1p2", tx)) Console.WriteLine("count item " + ((Norvinia.Protocol.Nmsg1v2.NMSRequest)it).ToString() + " po=" + it.TrnData.GetAt(0).ProtoOpt + " n=" + it.TrnData.Count + " iop=" + it.TrnData.GetAt(0).ItemOp);
            var r2 = cm.ExecJobSynch(tt);
            Console.WriteLine("count => " + r2.ToString() + " | " + r2.Content.status + " | " + r2.Content.errorStatus + " " + tt.SubTrnItemsTotal + "/" + tt.SubTrnItemsReceived);
            Thread.Sleep(1000);
            Console.WriteLine("count2 => " + tt.SubTrnItemsTotal + "/" + tt.SubTrnItemsReceived + " " + tt.GetResponse()?.ToString());
            var silent = Device(true);
            var r3 = Run(cm, "GET/nmsg1p2:trntmo=500/127.0.0.1:" + silent.Port + "/0/12/1.650");
            Console.WriteLine("silent => " + r3.ToString() + " | " + r3.Content.status + " | " + r3.Content.errorStatus);
            silent.Dispose();
        }
        finally { cm.StopWorking(); }
    }
}
