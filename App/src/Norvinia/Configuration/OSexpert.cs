/*
 * Reports the OS version and platform, and rewrites paths between '/' and '\' separators. Platform
 * checks read Environment.OSVersion.Platform as an integer. The separator helpers and
 * ResolveDirectory treat only the Linux values as '/' systems, so platform 6 reports "MAC" yet
 * still gets '\'.
 */
using System;
using System.Runtime.CompilerServices;

namespace Norvinia.Configuration
{
	public static class OSExpert
	{
		#region OS
		/// <summary>
		/// Each entry is "name,version prefix". GetFriendlyName skips any entry that does not split
		/// into exactly two parts.
		/// </summary>
		static string[] knownVersionList =
			{
				"Windows 2000,5.0.2195",
				"Windows XP,5.1.2600",
				"Windows XP,5.2.3790",
				"Windows Vista,6.0.6000",
				"Windows Vista,6.6002",
				"Windows Vista,6.0.6002",
				"Windows 7,6.1.",
				"Windows 7,6.1.7600",
				"Windows 7,6.1.7601",
				"Windows 8,6.2",
				"Windows 8.1,6.3",
				"Windows 10,10.0",
			};


		public static string GetStdVersionString()
		{
			return Environment.OSVersion.ToString();
		}


		public static string GetVersionFull()
		{
			int iMajRev = Environment.OSVersion.Version.MajorRevision;
			int iMinRev = Environment.OSVersion.Version.MinorRevision;
			int good = Environment.OSVersion.Version.Major;
			return good + "." + Environment.OSVersion.Version.Minor;
		}



		public static string GetVersion()
		{
			int good = Environment.OSVersion.Version.Major;
			return good + "." + Environment.OSVersion.Version.Minor;
		}

		public static bool RunningPlatformIsLinux()
		{
			int platform = (int) Environment.OSVersion.Platform;
			// PlatformID.Unix is 4 and PlatformID.MacOSX is 6; 128 is also treated here as Unix.
			if ((platform == 4) || (platform == 128)) // Unix
			{
				// Linux
				return true;
			}
			return false;
		}

		public static string GetRunningPlatformOS()
		{
			int platform = (int) Environment.OSVersion.Platform;
			if ((platform == 4) || (platform == 128)) // Unix
			{
				// Linux
				return "Linux";
			}
			if (platform == 6) //  MacOSX
			{
				return "MAC";
			}

			return "Windows";
		}

		public static string GetPathSeparator()
		{
			if (RunningPlatformIsLinux())
			{
				return "/";
			}
			return @"\";
		}

		public static char GetPathSeparatorChar()
		{
			if (RunningPlatformIsLinux())
			{
				return '/';
			}
			return '\\';
		}

		/// <summary>
		/// Only the separator foreign to the running OS is swapped, so an already native path is
		/// returned unchanged.
		/// </summary>
		public static string AutoReplacePathCharsToRunningOS(string input)
		{
			string searchForSep = "/";
			string replaceWithSep = @"\";
			if (GetRunningPlatformOS().ToLower().Contains("linux"))
			{
				searchForSep = @"\";
				replaceWithSep = "/";
			}
			return input.Replace(searchForSep, replaceWithSep);
		}

		/// <summary>
		/// Each leading "../" removes the last segment of the current directory. A rooted remainder
		/// replaces the result, and a relative one is appended. On Linux, with /home/app/bin as
		/// current and "../conf" as input, this gives "/home/app/conf". Empty input returns the
		/// current directory.
		/// </summary>
		public static string ResolveDirectory(string configuredWorkingDir)
		{
			string currentDirName;
			currentDirName = Environment.CurrentDirectory;

			string refitConfigDir = AutoReplacePathCharsToRunningOS(configuredWorkingDir);
			string working = ".." + GetPathSeparator();

			while (refitConfigDir.StartsWith(working))
			{
				int lastSep = currentDirName.LastIndexOf(GetPathSeparator());
				if (lastSep >= 0)
				{
					currentDirName = currentDirName.Substring(0, lastSep);
				}
				refitConfigDir = refitConfigDir.Substring(working.Length);
			}
			if (System.IO.Path.IsPathRooted(refitConfigDir))
			{
				currentDirName = refitConfigDir;
			}
			else if (refitConfigDir.Length > 0)
			{
				currentDirName = currentDirName + GetPathSeparator() + refitConfigDir;
			}
			return currentDirName;
		}

		public static string GetFriendlyName(string versionNumber)
		{
			string ret = "";
			
			string friendlyname = "";
			string versionhit = "";

			foreach (string item in knownVersionList)
			{
				var listing = item.Split(',');

				if (listing.Length == 2)
				{
					friendlyname = listing[0];
					versionhit = listing[1];


					// A direct prefix hit overwrites ret, so a later matching entry wins. The
					// reverse test applies only while nothing has matched: "6" yields "Windows
					// Vista", and "" yields the first entry.
					if (versionNumber.IndexOf(versionhit.Trim()) == 0)
					{
						ret = friendlyname;
					}
					if (ret.Length == 0 && versionhit.Trim().IndexOf(versionNumber.Trim()) == 0)
					{
						ret = friendlyname;
					}

				}

			}


			return ret;
		}


	}
	#endregion
}
