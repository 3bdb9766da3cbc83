using System.Diagnostics;
using Norvinia.Conversions;
using Norvinia.Cryptography;
using Norvinia.Data.Nms1;
using Norvinia.Protocol;
using Norvinia.Protocol.Nmsg1v2;
using Norvinia.Protocol.Transaction;

namespace Netco.Tests;

/// <summary>
/// NETCO CS NMS requests (norvinia_nmsg1p2) through CommunicationManager -> NetworkConnection -> ProtocolNMS -> TCP,
/// against the device stand-in (stubs/Device --nms) started as a process; then the frame, checksum, id and address rules.
/// </summary>
public class NmsTests
{
    const string Table = "1.650=76312E32;1.772=01;1.256=4E56;1.395=0102;1.398=03;1.769=0405;9.652=06;1.3090=00;1.3208[]=0A000001,0A000002";

    sealed class Dev : IDisposable
    {
        public readonly ProgramHost Host;
        public readonly CommunicationManager Cm = new CommunicationManager();
        public Dev(bool silent = false)
        {
            Host = new ProgramHost();
            var args = new List<string> { "--port", Host.Port.ToString(), "--nms", Table };
            if (silent) args.Add("--silent");
            Host.Start(ProgramHost.Dll("stubs/Device", "Device"), args);
        }
        public string To(string verb, string data, string prot = "nmsg1p2:") => verb + "/" + prot + "/127.0.0.1:" + Host.Port + "/0/12/" + data;

        public TextTransactionItem Run(string text, string itemOp = null, int maxMs = 5000)
        {
            var tti = new TextTransactionItem(text);
            if (itemOp != null) tti.Data[0].ItemOp = itemOp;
            var sw = Stopwatch.StartNew();
            var res = Cm.ExecJobSynch(tti);
            Assert.True(sw.ElapsedMilliseconds < maxMs, text + " took " + sw.ElapsedMilliseconds + " ms");
            Assert.NotNull(res);
            return res;
        }

        public string Data(TextTransactionItem res) => string.Join(";", res.Data.Select(d => d.ID + (d.ArrIdx >= 0 ? "[" + d.ArrIdx + "]" : "") + "=" + d.Value));

        public void Dispose() { Cm.StopWorking(); Host.Dispose(); }
    }

    [Fact]
    public void Get_of_one_id_and_of_several()
    {
        using var d = new Dev();
        var res = d.Run(d.To("GET", "1.650"));
        Assert.Equal(("ok", "12", "0"), (res.Content.status, res.fromdevice, res.todevice));
        Assert.Equal(@"1.650=\76\31\2E\32", d.Data(res));
        Assert.Equal(@"1.650=\76\31\2E\32;1.772=\01;9.652=\06", d.Data(d.Run(d.To("GET", "1.650;1.772;9.652"))));
    }

    [Fact]
    public void Set_then_get_shows_the_new_value()
    {
        using var d = new Dev();
        var res = d.Run(d.To("SET", "1.650=76322E30"));
        Assert.Equal("ok", res.Content.status);
        Assert.Equal(@"1.650=\76\32\2E\30", d.Data(res));
        Assert.Equal(@"1.650=\76\32\2E\30", d.Data(d.Run(d.To("GET", "1.650"))));
    }

    [Fact]
    public void Get_of_an_id_the_device_lacks_answers_the_device_error()
    {
        using var d = new Dev();
        var res = d.Run(d.To("GET", "1.999"));
        Assert.Equal("error", res.Content.status);
        Assert.Equal("4 : ERROR_UNSUPPORTED_ID", res.Content.errorStatus);
        Assert.Equal("1.999", Assert.Single(res.Data).ID);
    }

    [Fact]
    public void Get_all_returns_every_value_after_the_count()
    {
        using var d = new Dev();
        var res = d.Run(d.To("SET", "1.3091=01"));
        Assert.Equal("ok", res.Content.status);
        Assert.Equal(@"0.1=\00\08;1.256=\4E\56;1.395=\01\02;1.398=\03;1.650=\76\31\2E\32;1.769=\04\05;1.772=\01;1.3090=\00;9.652=\06", d.Data(res));
    }

    [Fact]
    public void Array_count_get_item_add_item_and_delete_all()
    {
        using var d = new Dev();
        Assert.Equal(@"1.3208=\00\02;1.3208[0]=\0A\00\00\01;1.3208[1]=\0A\00\00\02", d.Data(d.Run(d.To("GET", "1.3208"), "array")));
        Assert.Equal(@"1.3208[1]=\0A\00\00\02", d.Data(d.Run(d.To("GET", "1.3208[1]"))));
        Assert.Equal(@"1.3208[2]=\0A\00\00\03", d.Data(d.Run(d.To("SET", "1.3208[2]=0A000003"), "array.add")));
        Assert.Equal(@"1.3208[2]=\0A\00\00\03", d.Data(d.Run(d.To("GET", "1.3208[2]"))));
        var res = d.Run(d.To("SET", "1.3208[0]="), "array.clear");
        Assert.Equal("ok", res.Content.status);
        Assert.Equal(@"1.3208[0]=;1.3208=\00\00", d.Data(res));
        res = d.Run(d.To("GET", "1.3208[0]"));
        Assert.Equal("error", res.Content.status);
        Assert.Equal("11 : ERROR_ARRAY_ERR_INVALID_INDEX", res.Content.errorStatus);
    }

    [Fact]
    public void Ping_wink_restart_and_identity_verbs()
    {
        using var d = new Dev();
        Assert.Equal(@"1.772=\01", d.Data(d.Run(d.To("PING", ""))));
        Assert.Equal(@"1.772=\01", d.Data(d.Run(d.To("WINK", ""))));
        Assert.Equal(@"1.3090=\01", d.Data(d.Run(d.To("RESTART", ""))));
        var res = d.Run(d.To("IDENTITY", ""));
        Assert.Equal("ok", res.Content.status);
        Assert.Equal(@"1.256=\4E\56;1.395=\01\02;1.398=\03;1.769=\04\05;1.650=\76\31\2E\32;9.652=\06;1.772=\01", d.Data(res));
    }

    [Fact]
    public void Silent_device_gives_the_timeout_answer()
    {
        using var d = new Dev(silent: true);
        var sw = Stopwatch.StartNew();
        var res = d.Run(d.To("GET", "1.650", "nmsg1p2:trntmo=500"));
        Assert.True(sw.ElapsedMilliseconds >= 500);
        Assert.Equal(("error", "timeout"), (res.Content.status, res.Content.errorStatus));
        Assert.Equal("1.650", Assert.Single(res.Data).ID);
    }

    static byte[] Frame(NMSContent c) { var l = new List<byte>(); new NMSFrame(c).GetData(l); return l.ToArray(); }

    [Fact]
    public void Frames_are_encoded_and_decoded_with_length_and_checksum()
    {
        var get = new NMSContent(new NMSRoutingData((NMSAddress)"0", (NMSAddress)"12", 2), new NMSCommandGetVal(new NMSValueID("1.650")));
        byte[] f = Frame(get);
        Assert.Equal("02000B000002000C0000FA3A128A", Convert.ToHexString(f[..^2]));
        Assert.Equal(Hash.CountNMSCRC(f[3..^2]), f[^2..].FromNetData());

        var value = new NMSContent(new NMSRoutingData((NMSAddress)"12", (NMSAddress)"0", 3), new NMSCommandValue(new NMSValueID("1.650"), new byte[] { 0x76, 0x31 }));
        var rx = new List<byte> { 0x55 };                     // noise before STX is skipped
        rx.AddRange(Frame(value));
        rx.AddRange(f[..5]);                                  // a frame not complete yet stays in the buffer
        var frames = new List<NMSContent>();
        NMSFrameUtil.HandleIncomingData(rx, frames, "t");
        var v = (NMSCommandValue)Assert.Single(frames).Command;
        Assert.Equal(("1.650", "76-31", (ushort)3), (v.ValueID.ToDottedString(), BitConverter.ToString(v.GetDataContentListCopy().ToArray()), frames[0].RoutingData.RequestID));
        Assert.Equal(5, rx.Count);

        byte[] bad = Frame(value);
        bad[^1] ^= 0xFF;                                      // wrong checksum: no frame
        frames.Clear();
        NMSFrameUtil.HandleIncomingData(new List<byte>(bad), frames, "t");
        Assert.Empty(frames);

        var err = new NMSContent(new List<byte>(Convert.FromHexString("0000030000000CFA2B3A0004")));
        Assert.Equal(NMSCommand.errCode.ERROR_UNSUPPORTED_ID, ((NMSCommandError)err.Command).ErrorCode);
    }

    [Fact]
    public void Checksum_is_crc16_ccitt()
    {
        Assert.Equal(0x29B1, Hash.CountNMSCRC(System.Text.Encoding.ASCII.GetBytes("123456789")));
        Assert.Equal(0xFFFF, Hash.CountNMSCRC(Array.Empty<byte>()));
    }

    [Fact]
    public void Value_ids_and_addresses_convert_between_text_and_16_bits()
    {
        Assert.Equal(0x128A, (ushort)new NMSValueID("1.650"));
        Assert.Equal(0x1C13, (ushort)new NMSValueID("1.3091"));
        Assert.Equal("9.671", ((NMSValueID)(ushort)0x929F).ToDottedString());
        Assert.Equal("0.4095", ((NMSValueID)(ushort)0x0FFF).ToDottedString());
        Assert.True(new NMSValueID("1.650") == (NMSValueID)(ushort)0x128A);
        Assert.Throws<FormatException>(() => new NMSValueID("1.4096"));
        Assert.Throws<FormatException>(() => new NMSValueID("16.1"));

        Assert.Equal(0x100C, (ushort)new NMSAddress("12.1"));
        Assert.Equal(12, (ushort)new NMSAddress("12"));
        Assert.Equal(0, (ushort)new NMSAddress(""));         // a response's empty address
        Assert.Equal("0.1", new NMSAddress("cu").ToSubUnitString());
        Assert.Equal("0.0", new NMSAddress("ru").ToSubUnitString());
        Assert.Equal("7.1", new NMSAddress("7.cu").ToSubUnitString());
        Assert.Equal(0, TypeConverter.FlexParseInt(""));
    }

    [Fact]
    public void Array_rows_read_ipv4_addresses_as_32_bits_and_answers_without_request_are_dropped()
    {
        byte[] row = { 10, 0, 0, 1, 24, 1, 192, 168, 1, 254, 0, 0, 0, 0 };
        var route = new NMSArrayIPRoute(row, 0);
        Assert.Equal(row, route.ByteArray);
        Assert.Contains("IP Addr: 167772161", route.Text);

        var p = ProtocolFactory.GetProtocol("nmsg1p2:");
        var value = new NMSContent(new NMSRoutingData((NMSAddress)"12", (NMSAddress)"0", 3), new NMSCommandValue(new NMSValueID("1.650"), new byte[] { 1 }));
        p.ReceiveIncomingData(new List<byte>(Frame(value)));   // before any request: no exception
    }
}
