namespace Norvinia.Data.Nms1
{
    /// <summary>
    /// NMS value id: text "level.number" (e.g. "1.650"); on the wire 16 bits, level in the top 4 bits,
    /// number (0..4095) in the low 12 bits, as NMSAddress splits unit and subunit.
    /// </summary>
    public class NMSValueID
    {
        private readonly ushort _raw;

        public NMSValueID(string dotted)
        {
            ushort level, number;
            ConvertNmsStringToId(dotted, out level, out number);
            _raw = (ushort)((level << 12) | number);
        }

        public NMSValueID(ushort level, ushort number)
        {
            if (level > 15 || number > 4095) throw new FormatException("Improper NMS id: " + level + "." + number);
            _raw = (ushort)((level << 12) | number);
        }

        /// <summary>"level.number" (or "number": level 0) to its two parts.</summary>
        public static void ConvertNmsStringToId(string dotted, out ushort level, out ushort number)
        {
            var parts = (dotted ?? "").Trim().Split('.');
            level = parts.Length > 1 ? ushort.Parse(parts[0]) : (ushort)0;
            number = ushort.Parse(parts[parts.Length - 1]);
            if (level > 15 || number > 4095) throw new FormatException("Improper NMS id: " + dotted);
        }

        private NMSValueID(ushort raw) { _raw = raw; }

        public string ToDottedString() { return (_raw >> 12) + "." + (_raw & 0x0FFF); }

        public override string ToString() { return ToDottedString(); }

        public static explicit operator NMSValueID(ushort raw) { return new NMSValueID(raw); }
        public static explicit operator NMSValueID(string dotted) { return new NMSValueID(dotted); }
        public static explicit operator ushort(NMSValueID id) { return id._raw; }

        public static bool operator ==(NMSValueID a, NMSValueID b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return ReferenceEquals(a, b);
            return a._raw == b._raw;
        }
        public static bool operator !=(NMSValueID a, NMSValueID b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is NMSValueID o && o._raw == _raw; }
        public override int GetHashCode() { return _raw; }
    }
}
