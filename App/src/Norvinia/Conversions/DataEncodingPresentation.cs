/*
 * Maps data encodings to and from short text codes, and converts between byte lists and their text
 * form by picking the TypeConverter routine for each encoding. Each of the five codes that ToStr
 * returns parses back to the same encoding in GetFromStr.
 */
using System.Text;
using System.Collections.Generic;

namespace Norvinia.Conversions
{
	public static class DataEncodingPresentation
	{
		public const DataEncoding DefaultEncoding = DataEncoding.BinASCHEX;

		public static DataEncoding GetFromStr(string s)
		{
			// A null, empty or unknown code falls back to the hex encoding, so parsing never
			// fails; known codes match regardless of case because of the ToLower call.
			if (string.IsNullOrEmpty(s)) { return DefaultEncoding; }
			switch (s.ToLower())
			{
				case "asciihex": case "ah": return DataEncoding.BinASCHEX;
				case "asciitext": case "at": return DataEncoding.TextASC;
				case "utf8text": case "ut": return DataEncoding.TextUTF8;
				case "htsq": return DataEncoding.HybridTextSingleQuote;
				case "htdq": return DataEncoding.HybridTextDoubleQuote;
				default: return DefaultEncoding;
			}
		}

		public static string ToStr(DataEncoding encoding)
		{
			switch (encoding)
			{
				case DataEncoding.BinASCHEX: return "ah";
				case DataEncoding.TextASC: return "at";
				case DataEncoding.TextUTF8: return "ut";
				case DataEncoding.HybridTextSingleQuote: return "htsq";
				case DataEncoding.HybridTextDoubleQuote: return "htdq";
				// Raw and any other value give "?", which GetFromStr reads back as the default hex
				// encoding rather than the original value.
				default: return "?";
			}
		}

		public static List<byte> StringToByteList(DataEncoding encoding, string dataStr)
		{
			List<byte> bytes = new List<byte>();
			// Raw is read the same way as ASCII text; an encoding with no branch here gives an
			// empty list.
			if (encoding == DataEncoding.BinASCHEX)
			{
				bytes.AddRange(TypeConverter.GetBytesFromHexString(dataStr));
			}
			else if (encoding == DataEncoding.Raw || encoding == DataEncoding.TextASC)
			{
				bytes.AddRange(TypeConverter.StrToByteArray(dataStr, Encoding.ASCII));
			}
			else if (encoding == DataEncoding.TextUTF8)
			{
				bytes.AddRange(TypeConverter.StrToByteArray(dataStr, Encoding.UTF8));
			}
			else if (encoding == DataEncoding.HybridTextSingleQuote)
			{
				bytes.AddRange(TypeConverter.HybridStringToByteArray(dataStr, '\''));
			}
			else if (encoding == DataEncoding.HybridTextDoubleQuote)
			{
				bytes.AddRange(TypeConverter.HybridStringToByteArray(dataStr, '"'));
			}
			return bytes;
		}

		public static string ByteListToString(DataEncoding encoding, List<byte> data)
		{
			string dataStr = "";
			if (encoding == DataEncoding.BinASCHEX)
			{
				// Formats every byte in the list; an encoding with no branch below returns an
				// empty string.
				dataStr = TypeConverter.ListToHexStringEx(data, data.Count, "\\", true);
			}
			else if (encoding == DataEncoding.Raw || encoding == DataEncoding.TextASC)
			{
				dataStr = TypeConverter.BytesToStringASC(data.ToArray());
			}
			else if (encoding == DataEncoding.TextUTF8)
			{
				dataStr = TypeConverter.BytesToStringUTF8(data.ToArray());
			}
			else if (encoding == DataEncoding.HybridTextSingleQuote)
			{
				// The single or double quote passed here is the only difference between the two
				// hybrid encodings.
				dataStr = TypeConverter.ByteArrayToHybridString(data.ToArray(), '\'');
			}
			else if (encoding == DataEncoding.HybridTextDoubleQuote)
			{
				dataStr = TypeConverter.ByteArrayToHybridString(data.ToArray(), '"');
			}
			return dataStr;
		}
	}
}
