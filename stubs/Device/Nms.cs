// NMS side of the device stand-in (see Program.cs): a value table per NMS id and the answers a
// norvinia_nmsg1p2 device gives. Frame: STX(02) | LEN(u16) | CONTENT | CRC(u16), big-endian;
// CONTENT = FLAGS | REQID(u16) | DST(u16) | SRC(u16) | TTL | COMMAND; CRC = CRC-16/CCITT over CONTENT
// (the same checksum NETCO CS computes in Hash.CountNMSCRC). Id "L.N" = (L << 12) | N.
//   GETVAL id        -> ACK, VALUE id data (array: VALUE id count), unknown id: ERROR UNSUPPORTED_ID (4)
//   SETVAL id data   -> ACK, stores, VALUE echo; SETVAL 1.3091 (GET ALL) -> ACK, VALUE 0.1 count, the values, VALUE 0.4095
//   SETVAL array id [ACMD (idx) (row)] -> ACK, VALUE id [idx row] / [count]; ERROR 11 for a bad index
// VALUE and ERROR carry REQID + 1 and the routing mirrored; ACK carries the request's REQID and routing.
namespace Stubs.Device;

public class Nms
{
    const byte ACK = 0x22, ERROR = 0x2B, GETVAL = 0x3A, SETVAL = 0x45, VALUE = 0x4D;
    const ushort UNSUPPORTED_ID = 4, PROTOCOL_ERR = 5, ARRAY_ERR_INVALID_INDEX = 11;
    static readonly ushort GetAllId = Id("1.3091"), CountId = 0x0001, EndId = 0x0FFF;

    readonly SortedDictionary<ushort, byte[]> _values = new SortedDictionary<ushort, byte[]>();
    readonly Dictionary<ushort, List<byte[]>> _arrays = new Dictionary<ushort, List<byte[]>>();

    /// <summary>table: "1.650=76312E32;1.3208[]=0A000001,0A000002" ("[]" marks an array of rows)</summary>
    public Nms(string table)
    {
        foreach (string e in table.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = e.Split('=', 2);
            string key = kv[0].Trim();
            string val = kv.Length > 1 ? kv[1].Trim() : "";
            if (key.EndsWith("[]"))
                _arrays[Id(key[..^2])] = val.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Convert.FromHexString).ToList();
            else
                _values[Id(key)] = Convert.FromHexString(val);
        }
    }

    public static ushort Id(string dotted)
    {
        string[] p = dotted.Split('.');
        return (ushort)((ushort.Parse(p[0]) << 12) | ushort.Parse(p[1]));
    }

    public static ushort Crc(byte[] data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    /// <summary>Takes the complete frames out of rx and returns the bytes to send back.</summary>
    public byte[] Handle(List<byte> rx)
    {
        var output = new List<byte>();
        while (true)
        {
            int stx = rx.IndexOf(0x02);
            if (stx < 0) { rx.Clear(); break; }
            rx.RemoveRange(0, stx);
            if (rx.Count < 3) break;
            int len = (rx[1] << 8) | rx[2];
            if (rx.Count < len + 5) break;
            byte[] content = rx.GetRange(3, len).ToArray();
            if (len < 11 || Crc(content) != ((rx[len + 3] << 8) | rx[len + 4])) { rx.RemoveAt(0); continue; }
            rx.RemoveRange(0, len + 5);
            lock (this) Answer(content, output);
        }
        return output.ToArray();
    }

    void Answer(byte[] req, List<byte> output)
    {
        ushort reqId = (ushort)((req[1] << 8) | req[2]);
        byte[] dst = { req[3], req[4] }, src = { req[5], req[6] };
        byte cmd = req[8];
        if (cmd != GETVAL && cmd != SETVAL) return;
        ushort id = (ushort)((req[cmd == GETVAL ? 9 : 10] << 8) | req[cmd == GETVAL ? 10 : 11]);
        byte[] data = cmd == SETVAL ? req[12..(10 + req[9])] : Array.Empty<byte>();

        Frame(output, reqId, dst, src, new byte[] { ACK, cmd, 1 });
        reqId++;
        void Value(ushort vid, byte[] d) => Frame(output, reqId, src, dst, new byte[] { VALUE, (byte)(d.Length + 2), (byte)(vid >> 8), (byte)vid }.Concat(d).ToArray());
        void Error(ushort code) => Frame(output, reqId, src, dst, new byte[] { ERROR, cmd, (byte)(code >> 8), (byte)code });

        if (cmd == SETVAL && id == GetAllId)
        {
            Value(CountId, Net((ushort)_values.Count));
            foreach (var kv in _values) Value(kv.Key, kv.Value);
            Value(EndId, Array.Empty<byte>());
        }
        else if (_arrays.TryGetValue(id, out List<byte[]> rows))
        {
            if (cmd == GETVAL || data.Length == 0) { Value(id, Net((ushort)rows.Count)); return; }
            int idx = data.Length >= 3 ? (data[1] << 8) | data[2] : -1;
            switch (data[0])
            {
                case 0: Value(id, Net(64)); break;                                   // GetMaxSize
                case 1: Value(id, Net((ushort)rows.Count)); break;                   // GetItemCount
                case 2: rows.Add(data[1..]); Value(id, Item(rows, rows.Count - 1)); break;   // AddNewItem
                case 6: rows.Clear(); Value(id, Net(0)); break;                      // DeleteAllItems
                case 3 or 5 or 7 when idx < 0 || idx >= rows.Count: Error(ARRAY_ERR_INVALID_INDEX); break;
                case 3: Value(id, Item(rows, idx)); break;                           // GetItem
                case 5: rows.RemoveAt(idx); Value(id, Net((ushort)idx)); break;      // DeleteItem
                case 7: rows[idx] = data[3..]; Value(id, Item(rows, idx)); break;    // SetItem
                default: Error(PROTOCOL_ERR); break;
            }
        }
        else if (!_values.ContainsKey(id)) Error(UNSUPPORTED_ID);
        else
        {
            if (cmd == SETVAL) _values[id] = data;
            Value(id, _values[id]);
        }
    }

    static byte[] Net(ushort v) => new[] { (byte)(v >> 8), (byte)v };

    static byte[] Item(List<byte[]> rows, int idx) => Net((ushort)idx).Concat(rows[idx]).ToArray();

    static void Frame(List<byte> output, ushort reqId, byte[] dst, byte[] src, byte[] command)
    {
        byte[] content = new byte[] { 0, (byte)(reqId >> 8), (byte)reqId }.Concat(dst).Concat(src).Concat(new byte[] { 0xFA }).Concat(command).ToArray();
        output.Add(0x02);
        output.AddRange(Net((ushort)content.Length));
        output.AddRange(content);
        output.AddRange(Net(Crc(content)));
    }
}
