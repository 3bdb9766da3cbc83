/*
 * Loads a table of data-object descriptors (id, name, UI name, format) from a JSON file and uses
 * it to convert values between raw bytes and text. Construction reads the file through
 * ReadDataFromFile, which passes its text to FromJsonMessage to fill dataInfoBase. Until a load
 * succeeds, each lookup or conversion call that calls ReadDataFromFile tries the load again.
 * BinToText and TextToBin pick a descriptor by id and then check whether its format contains the
 * value of ya.yy.L(). If it does, they use the record/field walkers DataToValString and
 * StrToByteArray; if not, they use the single-value ValueToString and the format-driven
 * StrToByteArray. ParseFormat and GetDataLengthValueFromFormatType turn a format string into a
 * base type name and a byte width, which both directions share.
 */
using System;
using System.Collections.Generic;

using Norvinia.Conversions;
using Norvinia.Protocol;
using System.IO;
using System.Linq;

namespace Norvinia.Data
{
    public class CustomPresentation : IPresentationProvider
    {
        private const string kDataPresentationAttributeKey = "data";
        private const string kDataPresentationId = "id";
        private const string kDataPresentationName = "n";
        private const string kDataPresentationUIName = "uin";
        private const string kDataPresentationFormat = "f";

        /// <summary>
        /// Becomes true once a descriptor load has succeeded. ReadDataFromFile checks it so that a
        /// loaded table is not read again; while it is false, every public call that invokes
        /// ReadDataFromFile retries the load.
        /// </summary>
        bool isDescriptorAvailable = false;

        /// <summary>
        /// Field initializers run before either constructor body, so the path-taking constructor
        /// replaces this default before the first read happens.
        /// </summary>
        string fileName = ya.yy.ux();
        /// <summary>
        /// Descriptors keyed by id. Entries from every FromJsonMessage call accumulate here,
        /// including entries added before a failure, and nothing in this class removes them.
        /// </summary>
        Dictionary<string, CustomDataObjectInfo> dataInfoBase = new Dictionary<string, CustomDataObjectInfo>();

        public CustomPresentation()
        {
            // A failed load leaves the table empty but does not throw; later calls to
            // IsIdSupported, BinToText or TextToBin try again.
            isDescriptorAvailable = ReadDataFromFile();
        }

        public CustomPresentation(string datasrcfile)
        {
            // The path must be assigned before ReadDataFromFile runs, because the read uses the
            // field.
            fileName = datasrcfile;
            isDescriptorAvailable = ReadDataFromFile();
        }

        /// <summary>
        /// Parses a JSON descriptor message with LightJsmn and adds one CustomDataObjectInfo per
        /// indexed element to dataInfoBase. It returns false on a parse error or when the required
        /// top-level key is absent; in both cases nothing is added.
        /// </summary>
        public bool FromJsonMessage(string jsonMsg)
        {
            LightJsmn jsmn = new LightJsmn();

            LightJsmn.jsmnerr_t result = jsmn.Parse(jsonMsg);

            if (result != LightJsmn.jsmnerr_t.JSMN_SUCCESS)
                return false;

            if (!jsmn.HasKey(ya.yy.MA()))
                return false;

            int n = 0;
            string obj = ya.yy.bV();
            string key = ya.yy.B();
            // Each pass builds the lookup key for index n and fetches that element. The scan stops
            // at the first index whose value comes back empty, so elements must be numbered
            // contiguously from 0; anything after a gap is never read.
            while (obj.Length > 0)
            {
                key = ya.yy.uY();
                key += n.ToString();
                key += ya.yy.X();
                obj = jsmn.GetValue(key);
                if (obj.Length > 0)
                {
                    LightJsmn o = new LightJsmn();
                    o.Parse(obj);
                    key += ya.yy.aY();
                    key = ya.yy.B();
                    // Each of the four properties is copied only when its key is present;
                    // otherwise the field keeps whatever a new CustomDataObjectInfo holds.
                    CustomDataObjectInfo obj1 = new CustomDataObjectInfo();
                    if (o.HasKey(key + ya.yy.Ci()))
                    {
                        obj1.id = o.GetValue(key + ya.yy.Ci());
                    }
                    if (o.HasKey(key + ya.yy.uy()))
                    {
                        obj1.format = o.GetValue(key + ya.yy.uy());
                    }
                    if (o.HasKey(key + ya.yy.ec()))
                    {
                        obj1.name = o.GetValue(key + ya.yy.ec());
                    }
                    if (o.HasKey(key + ya.yy.uZ()))
                    {
                        obj1.ui_name = o.GetValue(key + ya.yy.uZ());
                    }
                    // The id falls back in order to name, then ui_name, then the element index.
                    // For example, element 3 with none of the three properties is stored under id
                    // "3".
                    if (obj1.id.Length == 0)
                        obj1.id = obj1.name;
                    if (obj1.id.Length == 0)
                        obj1.id = obj1.ui_name;
                    if (obj1.id.Length == 0)
                        obj1.id = n.ToString();
                    
                    // Dictionary.Add throws ArgumentException on a duplicate id. The exception
                    // leaves this method, but entries added before it stay in the table;
                    // ReadDataFromFile swallows the exception.
                    dataInfoBase.Add(obj1.id, obj1);
                }
                n++;
            }
            // The count covers the whole table, including entries from earlier calls. A message
            // holding exactly one entry, parsed into an empty table, stores that entry but still
            // returns false.
            if (dataInfoBase.Count > 1)
                return true;
            return false;
        }

        /// <summary>
        /// Attempts the load only while no load has succeeded and the file exists. It returns the
        /// resulting flag, so callers can call it freely before every lookup.
        /// </summary>
        private bool ReadDataFromFile()
        {
            if(!isDescriptorAvailable && File.Exists(fileName))
            {
                string s = "";
                // Read errors and parse errors, including a duplicate id thrown by
                // FromJsonMessage, are swallowed here. The flag then stays false and the next call
                // retries.
                try
                {
                    s = File.ReadAllText(fileName);
                    isDescriptorAvailable = FromJsonMessage(s);                                        
                }
                catch(Exception)
                { }
            }            
            return isDescriptorAvailable;
        }

        /// <summary>
        /// Returns a copy of source from startIndex to the end. For example, a 6-byte array with
        /// start 2 gives 4 bytes; a start at or past the end gives an empty array.
        /// </summary>
        byte[] SubBytes(byte[] source, int startIndex)
        {
            List<byte> result = new List<byte>();
            int len = 0;
            if(source.Length > startIndex)
                len = source.Length - startIndex;
            for(int n = startIndex; (n < source.Length) && (n-startIndex < len); n++)
            {
                result.Add(source[n]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Copies at most len bytes from startIndex and stops early at the end of source, so the
        /// result can be shorter than requested. For example, a 5-byte array with start 3 and len 4
        /// gives 2 bytes.
        /// </summary>
        byte[] SubBytes(byte[] source, int startIndex, int len)
        {
            List<byte> result = new List<byte>();
            for (int n = startIndex; (n < source.Length) && (n - startIndex < len); n++)
            {
                result.Add(source[n]);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Splits a format into its base type text and an optional custom length, reported through
        /// customlen as -1 when absent. A leading occurrence of the value of ya.yy.bZ() loses its
        /// first character. If the value of ya.yy.Ce() occurs after position 0, the final character
        /// of the string is dropped.
        /// </summary>
        string ParseFormat(string src, out int customlen)
        {
            string result = src;
            int len = -1;
            if(result.IndexOf(ya.yy.bZ()) == 0)
            {
                result = result.Substring(1, result.Length - 1);
            }
            if(result.IndexOf(ya.yy.Ce()) > 0)
            {
                result = result.Substring(0, result.Length - 1);
            }
            // A '#' at position 0 is not treated as a length. Otherwise FlexParseInt reads the
            // text after '#' as the length, and only the text before it is kept; for example
            // "x#12" yields "x" with length 12.
            if(result.IndexOf('#') > 0)
            {
                len = TypeConverter.FlexParseInt(result.Substring(result.IndexOf('#') + 1));
                result = result.Split('#')[0];
            }
            customlen = len;
            return result;
        }

        /// <summary>
        /// Gives the byte width implied by a format. The comparison ignores case because the base
        /// type is lowercased first.
        /// </summary>
        int GetDataLengthValueFromFormatType(int len, string fmttype)
        {
            int result = len;
            // ParseFormat overwrites result with the custom '#' length, or -1. The len argument
            // therefore only matters in the string-like branch below.
            string dataformat = ParseFormat(fmttype, out result);
            string format = dataformat.ToLower();

            switch (format)
            {
                case "b":
                case var _ when format == ya.yy.CG():
                case var _ when format == ya.yy.uz():
                case var _ when format == ya.yy.VA():
                case var _ when format == ya.yy.CI():
                case var _ when format == ya.yy.Vd():
                case var _ when format == ya.yy.Qx():
                case var _ when format == ya.yy.VE():
                case var _ when format == ya.yy.Ve():
                    // The cases below map each base type to a fixed width of 1, 2, 3, 4, 5, 8, 16
                    // or 32 bytes, and any custom length is discarded.
                    result = 1;
                    break;
                case "w":
                case var _ when format == ya.yy.Va():
                case var _ when format == ya.yy.VB():
                case var _ when format == ya.yy.CH():
                case var _ when format == ya.yy.Vj():
                    result = 2;
                    break;
                case var _ when format == ya.yy.Vb():
                    result = 3;
                    break;
                case var _ when format == ya.yy.VC():
                case var _ when format == ya.yy.VF():
                case var _ when format == ya.yy.Vf():
                case var _ when format == ya.yy.Cg():
                case var _ when format == ya.yy.Vh():
                case var _ when format == ya.yy.Qy():
                case var _ when format == ya.yy.VK():
                case var _ when format == ya.yy.Vk():
                    result = 4;
                    break;
                case var _ when format == ya.yy.Vc():
                    result = 5;
                    break;
                case var _ when format == ya.yy.VD():
                case var _ when format == ya.yy.VG():
                case var _ when format == ya.yy.VI():
                case var _ when format == ya.yy.VL():
                case var _ when format == ya.yy.Vl():
                    result = 8;
                    break;
                case var _ when format == ya.yy.aG():
                case var _ when format == ya.yy.Vi():
                case var _ when format == ya.yy.VJ():
                case var _ when format == ya.yy.Cj():
                    // For these types a "#10" suffix gives 10. Without a suffix the caller's len
                    // is used: StrToByteArray passes the text length, and the multi-field decoder
                    // passes 0.
                    if (result < 1)
                    {
                        result = len;
                    }
                    break;
                case var _ when format == ya.yy.Vg():
                    result = 16;
                    break;
                case var _ when format == ya.yy.VH():
                    result = 32;
                    break;
            }
            // An unmatched base type returns the custom length, or -1 when the format has no '#'
            // part.
            return result;
        }

        /// <summary>
        /// Renders the leading bytes of val as a single value according to a lowercased base type.
        /// The composite format string from ya.yy.EL() is applied through string.Format.
        /// </summary>
        string ValueToString(CustomDataObjectInfo info, byte[] val, string dataformat)
        {
            string result = ya.yy.EL();
            string text = string.Empty;
            // Any exception, such as an empty val indexed at 0, yields an empty string, and so
            // does a base type that matches no case.
            try
            {
                switch (dataformat)
                {
                    case "b":
                    case var _ when dataformat == ya.yy.CG():
                        // Any nonzero first byte renders as true.
                        text = string.Format(result, val[0] > 0);
                        break;
                    case var _ when dataformat == ya.yy.uz():
                    case var _ when dataformat == ya.yy.CI():
                    case var _ when dataformat == ya.yy.VE():
                        text = string.Format(result, val[0]);
                        break;
                    case var _ when dataformat == ya.yy.Vd():
                    case var _ when dataformat == ya.yy.Qx():
                    case var _ when dataformat == ya.yy.Ve():
                        // The byte is reinterpreted as signed, so 0xFF renders as -1.
                        text = string.Format(result, (sbyte)val[0]);
                        break;
                    case "w":
                    case var _ when dataformat == ya.yy.Va():
                    case var _ when dataformat == ya.yy.CH():
                    case var _ when dataformat == ya.yy.Vj():
                        text = string.Format(result, ByteConverter.FromNetData(val));
                        break;
                    case var _ when dataformat == ya.yy.VM():
                    case var _ when dataformat == ya.yy.QY():
                    case var _ when dataformat == ya.yy.Vm():
                        text = string.Format(result, ByteConverter.FromNetDataInt16(val));
                        break;
                    case var _ when dataformat == ya.yy.VF():
                    case var _ when dataformat == ya.yy.Cg():
                    case var _ when dataformat == ya.yy.VK():
                        text = string.Format(result, ByteConverter.FromNetDataUInt32(val));
                        break;
                    case var _ when dataformat == ya.yy.Vf():
                    case var _ when dataformat == ya.yy.Vh():
                    case var _ when dataformat == ya.yy.Qy():
                    case var _ when dataformat == ya.yy.Vk():
                        text = string.Format(result, ByteConverter.FromNetDataInt32(val));
                        break;
                    case var _ when dataformat == ya.yy.aG():
                    case var _ when dataformat == ya.yy.Vi():
                    case var _ when dataformat == ya.yy.VJ():
                    case var _ when dataformat == ya.yy.Cj():
                        // String-like types render the whole slice, so the caller decides how many
                        // bytes it covers.
                        text = TypeConverter.BytesToString(val);
                        break;
                }
            }
            catch (Exception) { }

            return text;
        }

        /// <summary>
        /// Encodes one text value into bytes for a single-field format. The out flag is false when
        /// parsing or a range check fails.
        /// </summary>
        byte[] StrToByteArray(string textval, string format, CustomDataObjectInfo datainfo, out bool result)
        {
            int len = 0;
            string dataformat = ParseFormat(format, out len);
            // The buffer width comes from the format. For string-like types without '#', it equals
            // the text length. An unknown type without a length gives -1, which is clamped to an
            // empty buffer.
            byte[] ret = new byte[Math.Max(0, GetDataLengthValueFromFormatType(textval.Length,format))];
            result = true;
            UInt16 rui16 = 0;
            int ri = 0;
            string[] splitted = textval.Replace(';', ' ').Replace(':', ' ').Replace(',', ' ').Replace(ya.yy.Eo(), ya.yy.K()).Replace(ya.yy.bB(), ya.yy.K()).Split(' ');
            Array.Clear(ret,0, ret.Length);

            switch(dataformat)
            {
                case "b":
                case var _ when dataformat == ya.yy.CG():
                    ret[0] = Convert.ToByte(TypeConverter.FlexParseBoolean(textval));
                    break;
                case var _ when dataformat == ya.yy.uz():
                case var _ when dataformat == ya.yy.CI():
                case var _ when dataformat == ya.yy.VE():
                    // Byte values are parsed as 16-bit and then range-checked. For example, "300"
                    // sets result to false and leaves the buffer as a zero byte.
                    rui16 = TypeConverter.StrictParseUint16(textval, out result);
                    if (rui16 > byte.MaxValue)
                        result = false;
                    else
                        ret[0] = (byte)rui16;
                    break;
                case var _ when dataformat == ya.yy.VN():
                case var _ when dataformat == ya.yy.Vd():
                case var _ when dataformat == ya.yy.Qx():
                case var _ when dataformat == ya.yy.Ve():
                    ri = TypeConverter.StrictParseSint8(textval, out result);
                    // Uses the ToNetDataInt8 output when the combined type string occurs inside
                    // the value of ya.yy.Vp(). Otherwise it stores the two's complement directly,
                    // so -2 becomes 0xFE.
                    if(ya.yy.Vp().IndexOf(dataformat+ya.yy.BC()) > -1)
                    {
                        ret = ByteConverter.ToNetDataInt8((short)ri);
                        break;
                    }
                    ret[0] = unchecked((byte)(sbyte)ri);
                    break;
                case "w":
                case var _ when dataformat == ya.yy.Va():
                case var _ when dataformat == ya.yy.CH():
                case var _ when dataformat == ya.yy.Vj():
                    rui16 = TypeConverter.StrictParseUint16(textval, out result);
                    // The converters replace the preallocated buffer, so the output length is
                    // whatever they return rather than the width computed above.
                    ret = ByteConverter.ToNetData(rui16);
                    break;
                case var _ when dataformat == ya.yy.VM():
                case var _ when dataformat == ya.yy.QY():
                case var _ when dataformat == ya.yy.Vm():
                    short ri16 = 0;
                    ri16 = TypeConverter.StrictParseSint16(textval, out result);
                    ret = ByteConverter.ToNetData(ri16);
                    break;
                case var _ when dataformat == ya.yy.VF():
                case var _ when dataformat == ya.yy.Cg():
                case var _ when dataformat == ya.yy.VK():
                    uint rui = 0;
                    rui = TypeConverter.StrictParseUint32(textval, out result);
                    ret = ByteConverter.ToNetData(rui);
                    break;
                case var _ when dataformat == ya.yy.Vf():
                case var _ when dataformat == ya.yy.Vh():
                case var _ when dataformat == ya.yy.Qy():
                case var _ when dataformat == ya.yy.Vk():
                    int rii = 0;
                    rii = TypeConverter.StrictParseSint32(textval, out result);
                    ret = ByteConverter.ToNetData(rii);
                    break;
                case var _ when dataformat == ya.yy.Vo():
                case var _ when dataformat == ya.yy.VP():
                case var _ when dataformat == ya.yy.Vn():
                case var _ when dataformat == ya.yy.VO():
                    ret = TypeConverter.GetBytesFromHexString(textval);
                    break;
                case var _ when dataformat == ya.yy.aG():
                case var _ when dataformat == ya.yy.Vi():
                case var _ when dataformat == ya.yy.VJ():
                case var _ when dataformat == ya.yy.Cj():
                    // Text is copied into the fixed-width buffer, truncated or zero-padded. With
                    // "#6", a 4-byte encoding gives those 4 bytes plus 2 zeros, and a 9-byte
                    // encoding keeps only the first 6.
                    byte[] textret = TypeConverter.StrToByteArray(textval);
                    int minlen = textret.Length;
                    if (minlen > ret.Length)
                        minlen = ret.Length;
                    Buffer.BlockCopy(textret, 0, ret, 0, minlen);
                    break;
                default:
                   // Unknown types encode the whole text with no width limit.
                   ret = TypeConverter.StrToByteArray(textval);
                   break;
            }
            return ret;
        }

        /// <summary>
        /// Decodes one field of data at startpos according to custFmt and reports through outlen
        /// how many bytes the caller should advance. Negative positions and lengths are normalized
        /// first.
        /// </summary>
        string DataToValString(CustomDataObjectInfo datainfo, string fmttype, byte[] data, string custFmt, int startpos, int data_len, out int outlen)
        {
            string result = string.Empty;

            int dlen = data_len;
            if(dlen < 0)
                dlen = data.Length;
            int startindex = startpos;
            if(startindex < 0)
                startindex = 0;

            string appendingStr = custFmt.ToLower();
            byte[] val = null;

            // For the hex-rendered types VA, VB, Vb and VC, dlen is not reassigned, so outlen
            // equals data_len as passed. The multi-field caller passes the matching width.
            switch (appendingStr)
            {
                case var _ when appendingStr == ya.yy.VA():
                    val = SubBytes(data, startindex, 1);
                    result = TypeConverter.ToJSONHexString(val);
                    break;
                case var _ when appendingStr == ya.yy.VB():
                    val = SubBytes(data, startindex, 2);
                    result = TypeConverter.ToJSONHexString(val);
                    break;
                case var _ when appendingStr == ya.yy.Vb():
                    val = SubBytes(data, startindex, 3);
                    result = TypeConverter.ToJSONHexString(val);
                    break;
                case var _ when appendingStr == ya.yy.VC():
                    val = SubBytes(data, startindex, 4);
                    result = TypeConverter.ToJSONHexString(val);
                    break;
                case var _ when appendingStr == ya.yy.VQ():
                    val = SubBytes(data, startindex, 4);
                    // Renders four bytes as decimals joined by the value of ya.yy.aY(). Fewer than
                    // four available bytes would throw here, which the multi-field caller prevents
                    // by checking the remaining length first.
                    result = val[0].ToString() + ya.yy.aY() + val[1].ToString() + ya.yy.aY() + val[2].ToString() + ya.yy.aY() + val[3].ToString();                    
                    break;
                case var _ when appendingStr == ya.yy.Vq():
                    val = SubBytes(data, startindex, 5);
                    // The same layout as above, with a fifth byte appended after the value of
                    // ya.yy.El().
                    result = val[0].ToString() + ya.yy.aY() + val[1].ToString() + ya.yy.aY() + val[2].ToString() + ya.yy.aY() + val[3].ToString() + ya.yy.El() + val[4].ToString();
                    break;
                case var _ when appendingStr == ya.yy.VR():
                case var _ when appendingStr == ya.yy.Vr():
                    val = SubBytes(data, startindex, 9);
                    // Renders nine bytes: the first five as above, then the value of ya.yy.K(),
                    // then the last four bytes as text through BytesToString.
                    result = val[0].ToString() + ya.yy.aY() + val[1].ToString() + ya.yy.aY() + val[2].ToString() + ya.yy.aY() + val[3].ToString() + ya.yy.El() + val[4].ToString() +ya.yy.K() + TypeConverter.BytesToString(SubBytes(val, 5));
                    break;
                case var _ when appendingStr == ya.yy.VD():
                    // The 8-byte width is capped by the total data length, not by the bytes
                    // remaining after startindex.
                    dlen = 8;
                    if (data.Length < dlen)
                        dlen = data.Length;
                    val = SubBytes(data, startindex, dlen);                    
                    result = TypeConverter.ToJSONHexString(val);
                    break;
                case var _ when appendingStr == ya.yy.VN():
                case var _ when appendingStr == ya.yy.uz():
                case var _ when appendingStr == ya.yy.Ve():
                case var _ when appendingStr == ya.yy.Qx():
                    // For fixed-width numeric types, dlen is overwritten so that outlen reports
                    // exactly the bytes consumed.
                    dlen = 1;
                    result = ValueToString(datainfo, SubBytes(data, startindex, dlen), custFmt.ToLower());
                    break;
                case var _ when appendingStr == ya.yy.VS():
                case var _ when appendingStr == ya.yy.Vm():
                case var _ when appendingStr == ya.yy.QY():
                    dlen = 2;
                    result = ValueToString(datainfo, SubBytes(data, startindex, dlen), custFmt.ToLower());
                    break;
                case var _ when appendingStr == ya.yy.Vf():
                case var _ when appendingStr == ya.yy.Vk():
                case var _ when appendingStr == ya.yy.Qy():
                    dlen = 4;
                    result = ValueToString(datainfo, SubBytes(data, startindex, dlen), custFmt.ToLower());
                    break;
                case var _ when appendingStr == ya.yy.VE():
                case var _ when appendingStr == ya.yy.CI():
                    dlen = 1;
                    result = ValueToString(datainfo, SubBytes(data, startindex, dlen), custFmt.ToLower());
                    break;
                case var _ when appendingStr == ya.yy.CH():
                case var _ when appendingStr == ya.yy.Vj():
                    dlen = 2;
                    result = ValueToString(datainfo, SubBytes(data, startindex, dlen), custFmt.ToLower());
                    break;
                case var _ when appendingStr == ya.yy.Cg():
                case var _ when appendingStr == ya.yy.VK():
                    dlen = 4;
                    result = ValueToString(datainfo, SubBytes(data, startindex, dlen), custFmt.ToLower());
                    break;
                case var _ when appendingStr == ya.yy.aG():
                case var _ when appendingStr == ya.yy.Vi():
                case var _ when appendingStr == ya.yy.VJ():
                case var _ when appendingStr == ya.yy.Cj():
                    // String-like types consume the length the caller passed, for example the '#'
                    // length.
                    result = ValueToString(datainfo, SubBytes(data, startindex, dlen), custFmt.ToLower());
                    break;
            }
            // An unmatched type returns an empty string while still reporting dlen as consumed.
            outlen = dlen;
            return result;
        }

        /// <summary>
        /// Encodes multi-record, multi-field text. The format is split on ':' into parts: part 0 is
        /// the record separator, part 1 is the field separator, and parts 2 onward are the field
        /// formats. Index 1 is read unconditionally, so the format needs at least one ':'.
        /// </summary>
        byte[] StrToByteArray(string textval, CustomDataObjectInfo datainfo, out bool result)
        {
            string fmttype = datainfo.format;
            string[] splittedFormat = fmttype.Split(':');
            List<byte> result_array = new List<byte>();
            // Escape tokens in the separators are replaced by their literal forms. An empty
            // separator falls back to a default.
            string apt = splittedFormat[0].Replace(ya.yy.Vs(), ya.yy.ac()).Replace(ya.yy.VT(), ya.yy.aE()).Replace(ya.yy.Vt(), ya.yy.aF()).Replace(ya.yy.VU(), ya.yy.K());
            if (apt.Length == 0)
                apt = ya.yy.Nu();
            string bpt = splittedFormat[1].Replace(ya.yy.Vs(), ya.yy.ac()).Replace(ya.yy.VT(), ya.yy.aE()).Replace(ya.yy.Vt(), ya.yy.aF()).Replace(ya.yy.VU(), ya.yy.K());
            if (bpt.Length == 0)
                bpt = ya.yy.K();
            // Split(char[]) treats each character of the separator as a separator on its own.
            // Adjacent separators produce empty entries, which are encoded like any other field.
            string[] splitted = textval.Split(apt.ToCharArray());
            result = true;

            foreach (string stv in splitted)
            {
                int n = 0;
                string[] bsplit = stv.Split(bpt.ToCharArray());
                // n counts format parts, and parts 0 and 1 are skipped. The field at n-2 of the
                // record is encoded with format part n, and missing fields are encoded from an
                // empty string. With two field formats A and B and two records "x1 y1" and "x2
                // y2", the output is A(x1), B(y1), A(x2), B(y2).
                foreach (string ft in splittedFormat)
                {
                    if (n > 1)
                    {
                        if (apt.Length < 1)
                            apt = ya.yy.ac();
                        if (bpt.Length < 1)
                            bpt = ya.yy.K();
                        bool partResult;
                        byte[] ret = StrToByteArray(n - 2 < bsplit.Length ? bsplit[n - 2] : string.Empty, ft, datainfo, out partResult);
                        // One failed field makes the overall result false, but the bytes from
                        // every field are still appended.
                        result = result && partResult;
                        result_array.AddRange(ret);
                    }
                    n++;
                }
            }
            return result_array.ToArray();
        }

            /// <summary>
            /// Decodes the whole byte array into text by repeating the field formats (parts 2
            /// onward) as records until the data is used up. The record separator goes between
            /// records and the field separator goes between fields.
            /// </summary>
            string DataToValString(CustomDataObjectInfo datainfo, string val, byte[] data)
        {
            string fmttype = datainfo.format;
            string[] splittedFormat = fmttype.Split(':');
            int n = 0;
            int outlen = 0;
            int len = 0;
            string result = ya.yy.B();
            int val_len = data.Length;
            string apt = splittedFormat[0].Replace(ya.yy.Vs(), ya.yy.ac()).Replace(ya.yy.VT(), ya.yy.aE()).Replace(ya.yy.Vt(), ya.yy.aF()).Replace(ya.yy.VU(), ya.yy.K());
            if (apt.Length == 0)
                apt = ya.yy.Nu();
            string bpt = splittedFormat[1].Replace(ya.yy.Vs(), ya.yy.ac()).Replace(ya.yy.VT(), ya.yy.aE()).Replace(ya.yy.Vt(), ya.yy.aF()).Replace(ya.yy.VU(), ya.yy.K());
            if (bpt.Length == 0)
                bpt = ya.yy.K();

            // Each pass decodes one record, applying every field format starting at offset n.
            do
            {
                if (n > 0)
                {
                    result += apt;
                }
                int startn = n;
                int g = 0;
                foreach (string ft in splittedFormat)
                {
                    if (g > 1)
                    {
                        outlen = 0;
                        // The field separator is added before every field after the first, even if
                        // that field later decodes to nothing.
                        if(g > 2)
                            result += bpt;
                        len = 0;
                        // ParseFormat supplies the base type and the '#' length; that length stays
                        // in effect for types the switch below does not match.
                        string appendingStr = ParseFormat(ft.ToLower(), out len);

                        string format = appendingStr.ToLower();
                        switch (format)
                        {
                            case var _ when format == ya.yy.CI():
                            case var _ when format == ya.yy.Qx():
                            case var _ when format == ya.yy.VE():
                            case var _ when format == ya.yy.Ve():
                            case var _ when format == ya.yy.VN():
                            case var _ when format == ya.yy.VA():
                            case var _ when format == ya.yy.uz():
                                len = 1;
                                break;
                            case var _ when format == ya.yy.VS():
                            case var _ when format == ya.yy.VB():
                            case var _ when format == ya.yy.CH():
                            case var _ when format == ya.yy.QY():
                            case var _ when format == ya.yy.Vj():
                            case var _ when format == ya.yy.Vm():
                                len = 2;
                                break;
                            case var _ when format == ya.yy.Vf():
                            case var _ when format == ya.yy.VC():
                            case var _ when format == ya.yy.Cg():
                            case var _ when format == ya.yy.Qy():
                            case var _ when format == ya.yy.VQ():
                            case var _ when format == ya.yy.VK():
                            case var _ when format == ya.yy.Vk():
                                len = 4;
                                break;
                            case var _ when format == ya.yy.Vb():
                                len = 3;
                                break;
                            case var _ when format == ya.yy.Vq():
                                len = 5;
                                break;
                            case var _ when format == ya.yy.VG():
                            case var _ when format == ya.yy.VD():
                            case var _ when format == ya.yy.VI():
                            case var _ when format == ya.yy.Vu():
                            case var _ when format == ya.yy.VL():
                            case var _ when format == ya.yy.Vl():
                                len = 8;
                                break;
                            case var _ when format == ya.yy.Vr():
                            case var _ when format == ya.yy.VR():
                                len = 9;
                                break;                            
                            case var _ when format == ya.yy.aG():
                            case var _ when format == ya.yy.Vi():
                            case var _ when format == ya.yy.VJ():
                            case var _ when format == ya.yy.Cj():
                                // For string-like types the width is the '#' length, or 0 when
                                // there is none.
                                len = GetDataLengthValueFromFormatType(0, ft.ToLower());
                                
                                break;
                        }
                        // A width below 1 makes the format part appear literally in the output,
                        // after escape replacement, and consumes no bytes. This lets fixed text
                        // sit between fields.
                        if (len < 1)
                        {
                            result += ft.Replace(ya.yy.Vs(), ya.yy.ac()).Replace(ya.yy.VT(), ya.yy.aE()).Replace(ya.yy.Vt(), ya.yy.aF());
                            outlen = 0;
                        }
                        else
                        {
                            // A field is decoded only when enough bytes remain. Otherwise nothing
                            // is appended, outlen stays 0 and the field is skipped.
                            if ((val_len - n) >= len)
                            {
                                result += DataToValString(datainfo, val, data, appendingStr, n, len, out outlen);
                            }
                        }
                        n += outlen;
                    }
                    g++;
                }
                // A pass that consumed nothing ends the walk, which stops the loop when all parts
                // are literal or the data ran short. For example, widths 2 and 4 over 8 bytes: the
                // first pass moves n from 0 to 6, the second decodes only the 2-byte field and
                // reaches 8, and the loop ends.
                if (n == startn)
                    break;

            } while (n < data.Length);
        
            return result;
        }

        /// <summary>
        /// Joins every byte, each formatted with the format string from ya.yy.MY(), using idpatt
        /// between them. The output is reset first, so an empty list gives an empty string.
        /// </summary>
        void GetTextIds(List<byte> input_array, string idpatt, ref string output_text)
        {
            output_text = string.Empty;
            foreach (byte tid in input_array)
            {
                if (output_text.Length > 0)
                    output_text += idpatt;
                output_text += tid.ToString(ya.yy.MY());
            }
        }

        public override void GetInformationBaseVersion(ref string created, ref string modified, ref string version)
        {
            // The values are fixed and do not depend on the loaded descriptor file.
            created = ya.yy.VV();
            modified = ya.yy.VV();
            version = ya.yy.fg();
        }

        /// <summary>
        /// Looks the id up without attempting a reload. An unknown id returns the value of
        /// ya.yy.B().
        /// </summary>
        public override string GetName(string id)
        {
            if (dataInfoBase.ContainsKey(id))
                return dataInfoBase[id].name;
            return ya.yy.B();
        }

        public override string GetOptimizedName(string id)
        {
            // Returns the value of ya.yy.B() for every id.
            return ya.yy.B();
        }

        /// <summary>
        /// Linear scan for an exact name match that returns the first hit in dictionary enumeration
        /// order. If several entries share a name, only one of their ids is returned.
        /// </summary>
        public override string GetDataId(string name)
        {
            foreach (var pair in dataInfoBase)
            {
                if (pair.Value.name == name)
                {
                    return pair.Value.id;
                }
            }

            return ya.yy.B();
        }

        /// <summary>
        /// Retries the descriptor load before checking the id, so an id becomes supported once the
        /// file becomes readable.
        /// </summary>
        public override bool IsIdSupported(string id)
        {
            ReadDataFromFile();
            if (dataInfoBase == null)
                return false;
            return dataInfoBase.ContainsKey(id);
        }

        /// <summary>
        /// Matches substrings with the culture-sensitive string.IndexOf(string). An empty name
        /// matches every entry.
        /// </summary>
        public override string[] SearchDataIds(string name)
        {
            List<string> result = new List<string>();
            foreach (var pair in dataInfoBase)
            {
                if (pair.Value.name.IndexOf(name) > -1)
                    result.Add(pair.Value.id);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Converts bytes to display text for a stored id and returns 0 on success or -3 for an
        /// unknown or empty id. Empty binData returns 0 even for an unknown id, leaving the text as
        /// ya.yy.B().
        /// </summary>
        public override int BinToText(string textDataId, List<byte> binData, string custFmt, out string uiTextData)
        {
            int status = -3;
            CustomDataObjectInfo info = null;
            ReadDataFromFile();

            uiTextData = ya.yy.B();

            if (binData.Count == 0)
            {
                status = 0;
            }

            if (!string.IsNullOrEmpty(textDataId) && dataInfoBase.ContainsKey(textDataId))
            {
                info = dataInfoBase[textDataId];
                string hexstr = TypeConverter.ListOfBytesToSpacedHexStringByLen(binData, binData.Count, ya.yy.El());

                // Formats containing the value of ya.yy.L() use the record/field decoder. Any
                // other format renders all of binData as one value.
                if (info.format.IndexOf(ya.yy.L()) > -1)
                {
                    uiTextData = DataToValString(info, hexstr, binData.ToArray());
                }
                else
                {
                    // The format's prefix, suffix and '#' length are stripped and it is
                    // lowercased, because ValueToString compares base types exactly.
                    uiTextData = ValueToString(info, binData.ToArray(), ParseFormat(info.format, out int fmtlen).ToLower());
                }
                status = 0;                
            }
            return status;
        }

        /// <summary>
        /// Converts display text to bytes and returns 0 on success or -3 otherwise. A non-empty
        /// custFmt is used instead of any stored format, so it also works for ids missing from the
        /// table.
        /// </summary>
        public override int TextToBin(string textDataId, string uiTextData, string custFmt, out List<byte> binData)
        {
            int status = -3;
            bool result = false;
            byte[] bytes = null;
            CustomDataObjectInfo datainfo = null;
            ReadDataFromFile();
            List<byte> local_result = new List<byte>();
            if (custFmt != null && custFmt.Length > 0)
            {
                datainfo = new CustomDataObjectInfo();
                datainfo.id = textDataId;
                datainfo.format = custFmt;
            }

            if (datainfo != null || dataInfoBase.ContainsKey(textDataId))
            {
                if (datainfo == null)
                {
                    datainfo = dataInfoBase[textDataId];                    
                }
                else
                {
                    // The ad hoc descriptor borrows the name fields from a stored entry with the
                    // same id, when one exists.
                    if (dataInfoBase.ContainsKey(textDataId))
                    {
                        datainfo.name = dataInfoBase[textDataId].name;
                        datainfo.ui_name = dataInfoBase[textDataId].ui_name;
                    }
                }
                if (datainfo.format.IndexOf(ya.yy.L()) > -1)
                {
                    bytes = StrToByteArray(uiTextData, datainfo, out result);
                }
                else
                    bytes = StrToByteArray(uiTextData, datainfo.format, datainfo, out result);
                // Bytes are returned only when encoding succeeded. On failure binData is an empty
                // list and the status stays -3.
                if (result)
                {
                    local_result.AddRange(bytes);
                    status = 0;
                }
            }
            binData = local_result;
            return status;
        }
    }
}
