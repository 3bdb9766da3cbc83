/*
 * Loads user-facing text strings once, in the static constructor, from a resources file and serves
 * them by id through GetUserText. The file name is the CodeBase file name of
 * Assembly.GetCallingAssembly(), without its extension, plus ".UserText.resources". If reading
 * fails, the collection holds only a single fallback entry under "DrmNote".
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Resources;

namespace Norvinia.Configuration
{
	/// <summary>
	/// Summary description for Localization,
	/// - Unfinihed effort for supporting internationalized string sources in automated magic way
	/// </summary>
	public class Localization
	{
		#region private members
		static NameValueCollection _userTexts;
		#endregion

		#region static constructor and initialization

		static Localization()
		{
			_userTexts = new NameValueCollection();
			InitUserTexts();
		}

		static void InitUserTexts()
		{
			try
			{
				// The name carries no directory, so ResourceReader resolves it against the current
				// directory.
				string text_resource_file = Path.GetFileNameWithoutExtension(Assembly.GetCallingAssembly().CodeBase) +
				                            ".UserText.resources";

				var resourceReader = new ResourceReader(text_resource_file);


				var enumerator = resourceReader.GetEnumerator();

				while (enumerator.MoveNext())
				{
					// A value that is not a string makes this cast throw into the catch, which
					// keeps the entries already added.
					_userTexts.Add((string) enumerator.Key, (string) enumerator.Value);
				}

				resourceReader.Close();

			}
			catch (Exception)
			{
				_userTexts.Add("DrmNote", @"Use of this software is not allowed outside of Norvinia Oy. Please contact Norvinia www.norvinia.example");
			}
		}
		#endregion

		#region public methods
		public static string GetUserText(string stringId)
		{
			// A missing id gives an empty string, so callers cannot tell it apart from a stored
			// empty text.
			if (_userTexts[stringId] == null)
			{
				return string.Empty;
			}
			return _userTexts[stringId];

		}

		#endregion
	}
}
