/*
 * Converts between text values and hex byte strings, driven by a function code of space- or
 * comma-separated type codes. ValueToDownstreamHex splits the value into one token per code,
 * encodes each token and concatenates the bytes. DownstreamHexToValue gives each fixed-width
 * integer code its width and any other code the rest, then joins the decoded parts with spaces.
 * Integers are big-endian, and every failure yields null instead of an exception.
 */
using System.Text;
using Norvinia.Conversions;

namespace ElteRex.Services.Utils;

public static class ConversionFunctions
{
	private static readonly HashSet<string> KnownCodes = new()
	{
		"u8", "u16", "u32", "s8", "s16", "s32",
		"str", "utf8", "byte_array", "hex", "bit_array_LSB", "base64"
	};

	/// <summary>
	/// Only the last code may be variable-length: "u8,u16 str" passes, but "str u8" fails because
	/// str cannot come before another code.
	/// </summary>
	public static bool IsKnownFunctionCode(string f)
	{
		if (f is null) return false;
		var codes = ParseCodes(f);
		if (codes.Length == 0) return false;
		for (int i = 0; i < codes.Length - 1; i++)
			if (FixedWidth(codes[i]) < 0) return false;
		return KnownCodes.Contains(codes[^1]);
	}

	/// <summary>
	/// Returns null for an empty value, too few tokens, an empty encoded chunk or any thrown parse
	/// error.
	/// </summary>
	public static string? ValueToDownstreamHex(string functionCode, string value)
	{
		if (string.IsNullOrEmpty(value)) return null;
		try
		{
			var codes = ParseCodes(functionCode);
			var parts = SplitValue(value, codes.Length);
			if (parts is null) return null;
			var bytes = new List<byte>();
			for (int i = 0; i < codes.Length; i++)
			{
				var chunk = Encode(codes[i], parts[i]);
				if (chunk is null || chunk.Length == 0) return null;
				bytes.AddRange(chunk);
			}
			return bytes.Count > 0 ? bytes.ToArray().ToJSONHexString() : null;
		}
		catch { return null; }
	}

	public static string? DownstreamHexToValue(string functionCode, string hexValue)
	{
		if (string.IsNullOrEmpty(hexValue)) return null;
		try
		{
			var bytes = TypeConverter.GetBytesFromHexString(hexValue);
			if (bytes is null || bytes.Length == 0) return null;
			var codes = ParseCodes(functionCode);
			var parts = new List<string>();
			int offset = 0;
			for (int i = 0; i < codes.Length; i++)
			{
				int width = FixedWidth(codes[i]);
				byte[] data;
				// A fixed-width code takes exactly its width and fails if bytes run short; any
				// other code takes all remaining bytes, and bytes left after the last code are
				// ignored.
				if (width > 0)
				{
					if (offset + width > bytes.Length) return null;
					data = bytes.Skip(offset).Take(width).ToArray();
					offset += width;
				}
				else
				{
					data = bytes.Skip(offset).ToArray();
					offset = bytes.Length;
				}
				var part = Decode(codes[i], data);
				if (part is null) return null;
				parts.Add(part);
			}
			// For example, codes "u8 u16" over bytes 01 02 03 decode to "1 515".
			return string.Join(" ", parts);
		}
		catch { return null; }
	}

	/// <summary>
	/// s8 keeps the signed value's bits, so -1 encodes as FF and decodes back to -1.
	/// </summary>
	private static byte[]? Encode(string code, string s) => code switch
	{
		"u8" => [TypeConverter.FlexParseUint8(s)],
		"u16" => Pack(TypeConverter.FlexParseUint16(s)),
		"u32" => Pack(TypeConverter.FlexParseUint32(s)),
		"s8" => [(byte)TypeConverter.FlexParseSint8(s)],
		"s16" => Pack(TypeConverter.FlexParseSint16(s)),
		"s32" => Pack(TypeConverter.FlexParseSint32(s)),
		"str" or "utf8" => Encoding.UTF8.GetBytes(s),
		"byte_array" => TypeConverter.HybridStringToByteArray(s, '\''),
		"hex" => TypeConverter.GetBytesFromHexString(s),
		"bit_array_LSB" => BitArray(s),
		"base64" => Convert.FromBase64String(s),
		_ => null
	};

	private static string? Decode(string code, byte[] data) => code switch
	{
		"u8" => data[0].ToString(),
		"u16" => Unpack16(data).ToString(),
		"u32" => Unpack32(data).ToString(),
		"s8" => ((sbyte)data[0]).ToString(),
		"s16" => Unpack16s(data).ToString(),
		"s32" => Unpack32s(data).ToString(),
		"str" or "utf8" => TypeConverter.BytesToStringUTF8(data),
		"byte_array" => TypeConverter.ByteArrayToHybridString(data, '\''),
		"hex" => data.ToJSONHexString(),
		"bit_array_LSB" => string.Join(" ", data.Select(b => b.ToString())),
		"base64" => Convert.ToBase64String(data),
		_ => null
	};

	private static string[] ParseCodes(string f) =>
		f.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

	// Splits a value string into exactly `expected` tokens. Single-code uses Trim. Multi-code
	// extracts tokens greedily: each of the first (expected-1) parts is the prefix of the value
	// up to the next space or comma. The last code always takes the remainder of the string verbatim.
	private static string[]? SplitValue(string value, int expected)
	{
		// With a single code only the ends are trimmed, so "str" receives "a b, c" whole.
		if (expected == 1) return [value.Trim()];
		var parts = new string[expected];
		var rem = value.TrimStart();
		for (int i = 0; i < expected - 1; i++)
		{
			int j = 0;
			while (j < rem.Length && rem[j] != ' ' && rem[j] != ',') j++;
			// j is zero only when the tokens run out or the value starts with a comma.
			if (j == 0) return null;
			parts[i] = rem[..j];
			// Skipping a whole run of spaces and commas means three codes split "1,, 2 hello
			// world" into "1", "2" and "hello world".
			rem = rem[j..].TrimStart(' ', ',');
		}
		if (rem.Length == 0) return null;
		parts[expected - 1] = rem;
		return parts;
	}

	/// <summary>
	/// Each token must parse as a byte from 0 to 255; anything else throws, which the public
	/// methods turn into null.
	/// </summary>
	private static byte[] BitArray(string s) =>
		s.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			 .Select(byte.Parse)
			 .ToArray();
	private static int FixedWidth(string c) => c switch
	{
		"u8" or "s8" => 1,
		"u16" or "s16" => 2,
		"u32" or "s32" => 4,
		_ => -1
	};

	/// <summary>
	/// Most significant byte first: 0x1234 packs to 12 34.
	/// </summary>
	private static byte[] Pack(ushort v) => [(byte)(v >> 8), (byte)v];
	private static byte[] Pack(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
	private static byte[] Pack(short v) => [(byte)((ushort)v >> 8), (byte)v];
	private static byte[] Pack(int v) => [(byte)(v >>> 24), (byte)(v >>> 16), (byte)(v >>> 8), (byte)v];
	private static ushort Unpack16(byte[] b) => (ushort)((b[0] << 8) | b[1]);
	private static uint Unpack32(byte[] b) => (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
	/// <summary>
	/// The int result is truncated to short, so bytes FF FE read back as -2.
	/// </summary>
	private static short Unpack16s(byte[] b) => (short)((b[0] << 8) | b[1]);
    private static int Unpack32s(byte[] b) => (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
}
