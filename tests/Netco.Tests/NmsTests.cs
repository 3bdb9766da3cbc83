using System.Diagnostics;
using System.Text.Json;
using Norvinia.Conversions;
using Norvinia.Cryptography;
using Norvinia.Data.Nms1;
using Norvinia.Protocol;
using Norvinia.Protocol.Nmsg1v2;
using Norvinia.Protocol.Transaction;

namespace Netco.Tests;

/// <summary>
/// NETCO CS NMS requests (norvinia_nmsg1p2) through the running program's /msg.cgi (JSON and text form),
/// against the device stand-in (stubs/Device --nms); then the frame, checksum, id and address rules.
/// </summary>
public class NmsTests
{
    const string Table = "1.650=76312E32;1.772=01;1.256=4E56;1.395=0102;1.398=03;1.769=0405;9.652=06;1.3090=00;1.3208[]=0A000001,0A000002";

    /// <summary>The NMS device stand-in and NETCO CS started as processes; requests go to /msg.cgi.</summary>
    sealed class Dev : IDisposable
    {
        readonly ProgramHost _dev, _cs;
        public Dev(bool silent = false)
        {
            _dev = new ProgramHost();
            var args = new List<string> { "--port", _dev.Port.ToString(), "--nms", Table };
            if (silent) args.Add("--silent");
            _dev.Start(ProgramHost.Dll("stubs/Device", "Device"), args);
            _cs = NetcoCsDeviceRequestTests.StartCs();
        }

        /// <summary>JSON request; items as (id, v, idx, iopt); answer (status, error, "id[idx]=v;...").</summary>
        public (string, string, string) Json(string verb, params (string id, string v, int idx, string iopt)[] items) => Json(verb, "nmsg1p2:", items);

        public (string, string, string) Json(string verb, string prot, params (string id, string v, int idx, string iopt)[] items)
        {
            string data = string.Join(",", items.Select(i => "{\"id\":\"" + i.id + "\",\"v\":\"" + i.v + "\",\"idx\":" + i.idx + ",\"iopt\":\"" + i.iopt + "\"}"));
            string body = "{\"verb\":\"" + verb + "\",\"prot\":\"" + prot + "\",\"media\":\"127.0.0.1:" + _dev.Port + "\",\"from\":\"0\",\"to\":\"12\",\"data\":[" + data + "]}";
            var json = JsonDocument.Parse(NetcoCsDeviceRequestTests.Post(_cs, body).Result).RootElement;
            var atoms = json.GetProperty("data").EnumerateArray().Select(d =>
                d.GetProperty("id").GetString() + (d.GetProperty("idx").GetInt32() >= 0 ? "[" + d.GetProperty("idx").GetInt32() + "]" : "") + "=" + d.GetProperty("v").GetString());
            return (json.GetProperty("status").GetString(), json.GetProperty("error").GetString(), string.Join(";", atoms));
        }

        /// <summary>Text request "VERB/nmsg1p2:/media/0/12/data"; the answer line.</summary>
        public string Text(string verb, string data) => NetcoCsDeviceRequestTests.Post(_cs, verb + "/nmsg1p2:/127.0.0.1:" + _dev.Port + "/0/12/" + data).Result;

        public string Media => "127.0.0.1:" + _dev.Port;

        public void Dispose() { _cs.Dispose(); _dev.Dispose(); }
    }

    static (string, string, int, string) Id(string id, string v = "", int idx = -1, string iopt = "") => (id, v, idx, iopt);

    [Fact]
    public void Get_of_one_id_and_of_several()
    {
        using var d = new Dev();
        Assert.Equal(("ok", "", @"1.650=\76\31\2E\32"), d.Json("GET", Id("1.650")));
        Assert.Equal(("ok", "", @"1.650=\76\31\2E\32;1.772=\01;9.652=\06"), d.Json("GET", Id("1.650"), Id("1.772"), Id("9.652")));
        Assert.Equal("GET/norvinia_nmsg1p2:/" + d.Media + @"/12/0/1.650=\76\31\2E\32;1.772=\01", d.Text("GET", "1.650;1.772"));
    }

    [Fact]
    public void Set_then_get_shows_the_new_value()
    {
        using var d = new Dev();
        Assert.Equal(("ok", "", @"1.650=\76\32\2E\30"), d.Json("SET", Id("1.650", "76322E30")));
        Assert.Equal(("ok", "", @"1.650=\76\32\2E\30"), d.Json("GET", Id("1.650")));
    }

    [Fact]
    public void Get_of_an_id_the_device_lacks_answers_the_device_error()
    {
        using var d = new Dev();
        Assert.Equal(("error", "4 : ERROR_UNSUPPORTED_ID", "1.999="), d.Json("GET", Id("1.999")));
    }

    [Fact]
    public void Get_all_returns_every_value_after_the_count()
    {
        using var d = new Dev();
        Assert.Equal(("ok", "", @"0.1=\00\08;1.256=\4E\56;1.395=\01\02;1.398=\03;1.650=\76\31\2E\32;1.769=\04\05;1.772=\01;1.3090=\00;9.652=\06"),
            d.Json("SET", Id("1.3091", "01")));
    }

    [Fact]
    public void Array_count_get_item_add_item_and_delete_all()
    {
        using var d = new Dev();
        Assert.Equal(("ok", "", @"1.3208=\00\02;1.3208[0]=\0A\00\00\01;1.3208[1]=\0A\00\00\02"), d.Json("GET", Id("1.3208", iopt: "array")));
        Assert.Equal(("ok", "", @"1.3208[1]=\0A\00\00\02"), d.Json("GET", Id("1.3208", idx: 1)));
        Assert.Equal(("ok", "", @"1.3208[2]=\0A\00\00\03"), d.Json("SET", Id("1.3208", "0A000003", 2, "array.add")));
        Assert.Equal(("ok", "", @"1.3208[2]=\0A\00\00\03"), d.Json("GET", Id("1.3208", idx: 2)));
        Assert.Equal(("ok", "", @"1.3208[0]=;1.3208=\00\00"), d.Json("SET", Id("1.3208", "", 0, "array.clear")));
        Assert.Equal(("error", "11 : ERROR_ARRAY_ERR_INVALID_INDEX", "1.3208[0]="), d.Json("GET", Id("1.3208", idx: 0)));
    }

    [Fact]
    public void Ping_wink_restart_and_identity_verbs()
    {
        using var d = new Dev();
        Assert.Equal(("ok", "", @"1.772=\01"), d.Json("PING"));
        Assert.Equal(("ok", "", @"1.772=\01"), d.Json("WINK"));
        Assert.Equal(("ok", "", @"1.3090=\01"), d.Json("RESTART"));
        Assert.Equal(("ok", "", @"1.256=\4E\56;1.395=\01\02;1.398=\03;1.769=\04\05;1.650=\76\31\2E\32;9.652=\06;1.772=\01"), d.Json("IDENTITY"));
    }

    [Fact]
    public void Silent_device_gives_the_timeout_answer()
    {
        using var d = new Dev(silent: true);
        var sw = Stopwatch.StartNew();
        Assert.Equal(("error", "timeout", "1.650="), d.Json("GET", "nmsg1p2:trntmo=500", Id("1.650")));
        Assert.True(sw.ElapsedMilliseconds >= 500);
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
