using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Norvinia.Conversions
{
    /// <summary>
    /// Conversions between text, numbers, hex strings and byte arrays. Text without a named encoding is taken one
    /// byte per character (ISO-8859-1), so binary data goes through a string and back unchanged.
    /// </summary>
    public static class TypeConverter
    {
        public static byte[] StrToByteArray(string str)
        {
            return Encoding.Latin1.GetBytes(str ?? "");
        }

        public static byte[] StrToByteArray(string str, Encoding encoding)
        {
            return encoding.GetBytes(str ?? "");
        }

        public static string BytesToString(byte[] bytes)
        {
            return bytes == null ? "" : Encoding.Latin1.GetString(bytes);
        }

        /// <summary>Hex text ("0A1B", "\0A\1B", "/0A/1B", "0A 1B") to bytes.</summary>
        public static byte[] GetBytesFromHexString(string hex)
        {
            var sb = new StringBuilder();
            foreach (char c in hex ?? "")
            {
                if (Uri.IsHexDigit(c)) sb.Append(c);
                else if (c != '\\' && c != '/' && c != ' ' && c != '-' && c != ':')
                    throw new FormatException("Not a hex string: " + hex);
            }
            if (sb.Length % 2 != 0) sb.Insert(0, '0');
            return Convert.FromHexString(sb.ToString());
        }

        public static string BytesToHexString(byte[] bytes)
        {
            return bytes == null ? "" : Convert.ToHexString(bytes);
        }

        /// <summary>
        /// true | t | yes | y | on | 1 give true; false | f | no | n | off | 0 give false (any case); else false is returned.
        /// </summary>
        public static bool TryParseBoolean(string s, out bool value)
        {
            value = false;
            if (s == null) return false;
            switch (s.Trim().ToLowerInvariant())
            {
                case "true": case "t": case "yes": case "y": case "on": case "1":
                    value = true;
                    return true;
                case "false": case "f": case "no": case "n": case "off": case "0":
                    return true;
            }
            return false;
        }

        public static bool FlexParseBoolean(string s)
        {
            TryParseBoolean(s, out bool value);
            return value;
        }

        public static bool TryParseInt(string s, out int value)
        {
            s = (s ?? "").Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return int.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Decimal or 0x-hex; 0 for empty or bad text.</summary>
        /// <summary>Decimal integer within [min, max]; ok tells whether the text was one.</summary>
        private static long StrictParse(string s, long min, long max, out bool ok)
        {
            long v;
            ok = long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= min && v <= max;
            return ok ? v : 0;
        }

        public static int StrictParseSint8(string s, out bool ok) { return (int)StrictParse(s, sbyte.MinValue, sbyte.MaxValue, out ok); }

        public static ushort StrictParseUint16(string s, out bool ok) { return (ushort)StrictParse(s, 0, ushort.MaxValue, out ok); }

        public static short StrictParseSint16(string s, out bool ok) { return (short)StrictParse(s, short.MinValue, short.MaxValue, out ok); }

        public static uint StrictParseUint32(string s, out bool ok) { return (uint)StrictParse(s, 0, uint.MaxValue, out ok); }

        public static int StrictParseSint32(string s, out bool ok) { return (int)StrictParse(s, int.MinValue, int.MaxValue, out ok); }

        public static int FlexParseInt(string s)
        {
            int v;
            return TryParseInt(s, out v) ? v : 0;
        }

        /// <summary>First count bytes as hex pairs, each preceded (leadingSep) or separated by sep.</summary>
        public static string ListToHexStringEx(List<byte> data, int count, string sep, bool leadingSep)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Math.Min(count, data.Count); i++)
            {
                if (leadingSep || i > 0) sb.Append(sep);
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static string BytesToSpacedHexStringByLen(byte[] data, int len, string sep)
        {
            return ListToHexStringEx(new List<byte>(data), len, sep, false);
        }

        public static string BytesToStringASC(byte[] data) { return Encoding.ASCII.GetString(data); }

        public static string BytesToStringUTF8(byte[] data) { return Encoding.UTF8.GetString(data); }

        /// <summary>Text between quote characters as ASCII, everything else as hex: 'AB'0D0A.</summary>
        public static byte[] HybridStringToByteArray(string s, char quote)
        {
            var bytes = new List<byte>();
            var parts = (s ?? "").Split(quote);
            for (int i = 0; i < parts.Length; i++)
                bytes.AddRange(i % 2 == 1 ? Encoding.ASCII.GetBytes(parts[i]) : GetBytesFromHexString(parts[i]));
            return bytes.ToArray();
        }

        public static string ByteArrayToHybridString(byte[] data, char quote)
        {
            var sb = new StringBuilder();
            bool inText = false;
            foreach (byte b in data)
            {
                bool printable = b >= 0x20 && b < 0x7F && b != quote;
                if (printable != inText) { sb.Append(quote); inText = printable; }
                sb.Append(printable ? ((char)b).ToString() : b.ToString("X2"));
            }
            if (inText) sb.Append(quote);
            return sb.ToString();
        }
    }
}
