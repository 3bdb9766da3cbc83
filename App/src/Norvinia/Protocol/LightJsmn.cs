using System;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Norvinia.Protocol
{
    /// <summary>
    /// Light JSON reader and writer: Parse() takes a JSON text, values are found by a dotted path
    /// ("action.data.username", "obj_list[2].oid"); the static Add*Field methods write "name":value pairs.
    /// </summary>
    public class LightJsmn
    {
        public enum jsmnerr_t
        {
            JSMN_ERROR_NOMEM = -1,  // not enough tokens
            JSMN_ERROR_INVAL = -2,  // invalid character inside the JSON text
            JSMN_ERROR_PART = -3,   // the text is not a full JSON packet
            JSMN_SUCCESS = 0
        }

        JsonDocument doc;

        public jsmnerr_t Parse(string js)
        {
            doc = null;
            if (string.IsNullOrWhiteSpace(js))
                return jsmnerr_t.JSMN_ERROR_PART;
            try
            {
                doc = JsonDocument.Parse(js);
                return jsmnerr_t.JSMN_SUCCESS;
            }
            catch (JsonException)
            {
                return jsmnerr_t.JSMN_ERROR_INVAL;
            }
        }

        // Finds the element at a dotted path; names may carry array indexes: "a.b[1].c"
        bool Find(string path, out JsonElement found)
        {
            found = default;
            if (doc == null || path == null)
                return false;
            JsonElement cur = doc.RootElement;
            if (path.Length == 0)
            {
                found = cur;
                return true;
            }
            foreach (string part in path.Split('.'))
            {
                string name = part;
                int br = name.IndexOf('[');
                string indexes = br >= 0 ? name.Substring(br) : "";
                if (br >= 0) name = name.Substring(0, br);
                if (name.Length > 0)
                {
                    if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(name, out cur))
                        return false;
                }
                while (indexes.Length > 0)
                {
                    int close = indexes.IndexOf(']');
                    if (close < 0 || !int.TryParse(indexes.Substring(1, close - 1), out int idx))
                        return false;
                    if (cur.ValueKind != JsonValueKind.Array || idx < 0 || idx >= cur.GetArrayLength())
                        return false;
                    cur = cur[idx];
                    indexes = indexes.Substring(close + 1);
                }
            }
            found = cur;
            return true;
        }

        public bool HasKey(string path)
        {
            return Find(path, out _);
        }

        /// <summary>Value at the path as text: strings unquoted, objects and arrays as JSON text, "" when absent or null.</summary>
        public string GetValue(string path)
        {
            if (!Find(path, out JsonElement e))
                return "";
            switch (e.ValueKind)
            {
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return "";
                default:
                    return e.GetRawText();
            }
        }

        public string TryGetStringValue(string path)
        {
            return GetValue(path);
        }

        public int TryGetIntValue(string path, int defaultValue)
        {
            if (!Find(path, out JsonElement e))
                return defaultValue;
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int n))
                return n;
            if (e.ValueKind == JsonValueKind.String && int.TryParse(e.GetString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return n;
            return defaultValue;
        }

        /// <summary>Appends "name":"value"; comma: put a comma before it; s: text put before the field (layout), may be null.</summary>
        public static void AddTextField(bool comma, ref string outs, string name, string value, string s = null, bool escape = true)
        {
            string v = value ?? "";
            AddField(comma, ref outs, name, "\"" + (escape ? Escape(v) : v) + "\"", s);
        }

        public static void AddIntField(bool comma, ref string outs, string name, int value, string s = null)
        {
            AddField(comma, ref outs, name, value.ToString(CultureInfo.InvariantCulture), s);
        }

        static void AddField(bool comma, ref string outs, string name, string jsonValue, string s)
        {
            outs += (comma ? "," : "") + (s ?? "") + "\"" + name + "\":" + jsonValue;
        }

        public static string Escape(string v)
        {
            StringBuilder sb = new StringBuilder(v.Length + 8);
            foreach (char c in v)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.AppendFormat("\\u{0:X4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
