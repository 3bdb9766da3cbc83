/*
 * Gathers static helpers that describe the host: Windows version text and its friendly name,
 * whether the platform counts as Linux, which path separator to use, and where the executable and
 * its default config file live. The platform is read as the integer value of
 * Environment.OSVersion.Platform. The separator and path helpers build on that check, so
 * ResolveDirectory first rewrites separators to the host's form and then walks up parent folders.
 * The version helpers give Major.Minor text, which GetFriendlyName can match against the fixed
 * table below.
 */
using System;

namespace Norvinia.Configuration
{
    public static class OSExpert
    {

        /// <summary>
        /// Each row is "friendly name, version prefix". GetFriendlyName scans every row, so a later
        /// and longer prefix overrides an earlier and shorter one, and rows must stay ordered from
        /// general to specific.
        /// </summary>
        private static string[] table = {
                "Win7, 6.1",
                "Win8, 6.2",
                "Win8.1, 6.3",
                "Win10, 10",
    	        "Win10.update, 10.0.10240",
    	        "Win10.v1511, 10.0.10586",
    	        "Win10.v1607, 10.0.14393",
                "Win10.v1703, 10.0.15063",
                "Win10.v1709, 10.0.16299",
                "Win10.v1803, 10.0.17134",  
                "Win10.v1809, 10.0.17763",
                "Win10.v1903, 10.0.18362"

                };

        // Gets standard version string just like Environment.OsVersion but without any attributes -> "Microsoft Windows NT 6.1.7601 Service Pack 1"
        public static string GetStdVersionString()
        {
            return System.Environment.OSVersion.ToString();
        }

        public static string GetVersionFull()
        {
            int build = System.Environment.OSVersion.Version.MajorRevision * 65536 + System.Environment.OSVersion.Version.MinorRevision;
            return System.Environment.OSVersion.Version.Major.ToString() + "." + System.Environment.OSVersion.Version.Minor.ToString();
        }

        public static string GetVersion()
        {
            // Build and revision are dropped, so version 10.0.17763 reads as "10.0", which
            // GetFriendlyName maps to the generic "Win10" row.
            return System.Environment.OSVersion.Version.Major.ToString() + "." + System.Environment.OSVersion.Version.Minor.ToString();
        }

        /// <summary>
        /// Only platform values 4 and 128 count as Linux; every other value, 6 included, makes
        /// GetPathSeparator choose a backslash.
        /// </summary>
        public static bool RunningPlatformIsLinux()
        {
            int platform = (int)System.Environment.OSVersion.Platform;
            
            if ((platform == 4) || (platform ==128))
            {
                // Unix (4) & Mono on Linux(128) -> we are on Linux!
                return true; 
            }
            return false;
        }

        public static string GetRunningPlatformOS()
        {
            int platform = (int)System.Environment.OSVersion.Platform;
            if ((platform == 4) || (platform == 128))
            {
                // Unix (4) & Mono on Linux(128) -> we are on Linux!
                return "Linux";
            }
            // Any value not matched here or above falls through to "WindowsNT".
            if (platform == 6) { return "WindowsMono"; }
            // Default windows
            return "WindowsNT";
        }

        public static string GetPathSeparator()
        {
            if (RunningPlatformIsLinux()) { return "/"; }
            return @"\";
        }

        public static char GetPathSeparatorChar()
        {
            if (RunningPlatformIsLinux()) { return '/'; }
            return '\\';
        }

        /// <summary>
        /// Only the foreign separator is rewritten: "a\b/c" becomes "a/b/c" on Linux and "a\b\c"
        /// elsewhere. A null input throws, since Replace is called on it.
        /// </summary>
        public static string AutoReplacePathCharsToRunningOS(string input)
        {
            // random separators -> OS specific separators
            string checkedFrom = "/";
            string checkedTo = "\\";
            if (GetRunningPlatformOS().ToLower().Contains("linux"))
            {
                checkedFrom = "\\";
                checkedTo = "/";
            }
            return input.Replace(checkedFrom, checkedTo);
        }

        /// <summary>
        /// Example: current "C:\app\bin" with "..\lce\stage" gives "C:\app\lce\stage", while
        /// ".\lce\stage" is appended as is, giving "C:\app\bin\.\lce\stage".
        /// </summary>
        public static string ResolveDirectory(string configuredWorkingDir)
        {
            // configured dir can be "..\lce\stage ,  .\lce\stage or absolutepath 

            string currentDirFull = System.Environment.CurrentDirectory;
            // all to os separators
            string cfgWorkingDirNonRelative = AutoReplacePathCharsToRunningOS(configuredWorkingDir);

            // The prefix is built once from the host separator. Each pass strips one "..\" (or
            // "../") and removes one trailing folder of the current directory.
            for (string startString = ".." + OSExpert.GetPathSeparator(); cfgWorkingDirNonRelative.StartsWith(startString); cfgWorkingDirNonRelative = cfgWorkingDirNonRelative.Substring(startString.Length))
            {
                // Once the current directory holds no separator, further ".." prefixes are still
                // stripped but remove nothing more.
                int separatorPos = currentDirFull.LastIndexOf(OSExpert.GetPathSeparator());
                // Got path 
                if (separatorPos >= 0)
                {
                    // One folder up
                    currentDirFull = currentDirFull.Substring(0, separatorPos);
                }
            }

            // A rooted value replaces the base entirely and discards any parent steps already
            // taken. An empty remainder leaves the possibly shortened current directory as the
            // result.
            if (System.IO.Path.IsPathRooted(cfgWorkingDirNonRelative))
            {
                currentDirFull = cfgWorkingDirNonRelative;
            }
            else if (cfgWorkingDirNonRelative.Length > 0)
            {
                currentDirFull = currentDirFull + OSExpert.GetPathSeparator() + cfgWorkingDirNonRelative;
            }

            return currentDirFull;
        }

        public static string GetFriendlyName(string versionNumber)
        {
            string ret = string.Empty;
            string friendlyName = string.Empty;
            string numbers = string.Empty;

            // Each row is tested first as a prefix of the input and then, only while nothing has
            // matched, with the input as a prefix of the row. For "10.0.17763", "10" first gives
            // Win10 and the later "10.0.17763" row wins with Win10.v1809. For "6", "6.1" starts
            // with the input, so the result is Win7.
            foreach(string row in table)
            {
                string[] cols = row.Split(',');
                if (cols.Length == 2)
                {
                    friendlyName = cols[0];
                    numbers = cols[1];
                    if (versionNumber.IndexOf(numbers.Trim()) == 0)
                    {
                        ret = friendlyName;
                    }
                    if (ret.Length == 0 && numbers.Trim().IndexOf(versionNumber.Trim()) == 0)
                    {
                        ret = friendlyName;
                    }
                }
            }
            // Empty when no row matched in either direction.
            return ret;
        }

        public static string GetExecutingFriendlyName()
        {
            // lce.exe loader -> 
            return AppDomain.CurrentDomain.FriendlyName;
        }

        public static string GetDefaultConfigFile(string optfile = null)
        {
            string executableNoExtensionName = GetExecutingFriendlyName();
            // A name without a dot gains ".exe", so "tool" yields "tool.exe.cfg". A dotted name
            // keeps its form, so "tool.dll" yields "tool.dll.cfg".
            if (!executableNoExtensionName.Contains(".")) { executableNoExtensionName += ".exe"; }
            string absoluteCfgFilename = GetAsmDirectoryName();
            // Path.Combine returns optfile itself when it is rooted, so an absolute file name
            // ignores the base directory.
            if (string.IsNullOrEmpty(optfile))
            {
                // Default
                absoluteCfgFilename = System.IO.Path.Combine(absoluteCfgFilename, executableNoExtensionName + ".cfg");
            }
            else
            {
                // Conf parser can give us file name instead
                absoluteCfgFilename = System.IO.Path.Combine(absoluteCfgFilename, optfile);
            }
            return absoluteCfgFilename;
        }

        public static string GetAsmDirectoryName()
        {
            // Base dir to where dll or exe is executing
            string retPath = AppContext.BaseDirectory;
            
            // The two checks run in order: "file:\" drops 6 characters, and a plain "file:" drops
            // 5.
            if (retPath.StartsWith(@"file:\"))
            {
                retPath = retPath.Remove(0, 6);                    
            }
            if (retPath.StartsWith(@"file:"))
            {
                retPath = retPath.Remove(0, 5);
            }
            return retPath;
        }

        public static string GetProgramDir()
        {
            string path = AppContext.BaseDirectory;
            // CoreCLR / CLR path is like this - file:\INST_PATH\pelvilio.{exe} -> implement as all same
            int pfPos = path.IndexOf("Program Files");
            if (pfPos < 0)
            {
                pfPos = path.IndexOf("Program files (x86)");
            }
            // GetFullPath normalizes the path only when a match lies past index 1, such as index 3
            // in "C:\Program Files\..."; otherwise the base directory is returned unchanged.
            if (pfPos > 1)
            {
                path = System.IO.Path.GetFullPath(path);
            }
            return path;
        }

        public static string GetAssemblyVersion()
        {
            string returnString;
            returnString = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
            return returnString;
        }

    }   // End of class

}// End of namespace
