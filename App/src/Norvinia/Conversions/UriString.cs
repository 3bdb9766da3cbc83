/*
 * Percent-decodes and encodes URI text; decoding first turns each plus sign into a space, as
 * form-encoded data does.
 */
using System;

namespace Norvinia.Conversions
{
	public static class UriString
	{
		public static string UrlDecode(string text)
		{
			text = text.Replace("+", " ");
			return System.Uri.UnescapeDataString(text);
		}

		public static string UrlEncode(string text)
		{
			return System.Uri.EscapeDataString(text);
		}
	}
}
