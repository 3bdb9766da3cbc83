using System;
using System.Globalization;
using System.Text;

namespace Norvinia.Conversions
{
    /// <summary>
    /// Conversions between text, values, hex strings and byte arrays. Text without a named encoding is taken one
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

        /// <summary>"0A1b.." → bytes; spaces, '-' and ':' between the pairs are skipped.</summary>
        public static byte[] GetBytesFromHexString(string hex)
        {
            if (string.IsNullOrEmpty(hex))
                return Array.Empty<byte>();
            StringBuilder digits = new StringBuilder(hex.Length);
            foreach (char c in hex)
            {
                if (c != ' ' && c != '-' && c != ':')
                    digits.Append(c);
            }
            return Convert.FromHexString(digits.ToString());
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
            return int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
