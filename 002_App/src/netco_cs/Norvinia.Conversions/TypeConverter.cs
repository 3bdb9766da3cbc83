using System;
using System.Globalization;

namespace Norvinia.Conversions
{
    /// <summary>
    /// Conversions between text and values.
    /// </summary>
    public static class TypeConverter
    {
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
