using System;
using System.Text;

namespace Norvinia.Conversions
{
    /// <summary>
    /// Conversions between strings, hex strings and byte arrays. Text without a named encoding is taken one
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
    }
}
