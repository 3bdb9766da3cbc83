/*
 * Serializes a file-system tree into one JSON-style string by recursive descent. The public Build
 * creates a single StringBuilder, and the private Build appends to it. Each file becomes an object
 * of four key/value pairs. Each directory gets the same four pairs, followed by its child entries:
 * subdirectories first, then files. Keys and string values pass through escape, and timestamps
 * pass through toSeconds.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Norvinia.IO
{
    /// <summary>
    /// Contains methods and utilities that can be used to build a Json from a directory.
    /// </summary>
    public static class DirectoryJson
    {
        /// <summary>
        /// The path must exist, or File.GetAttributes throws; a file path yields one object, while
        /// a directory path yields its whole subtree.
        /// </summary>
        public static string Build(string path)
        {
            StringBuilder sb = new StringBuilder();

            Build(path, sb);

            return sb.ToString();
        }

        private static void Build(string path, StringBuilder sb)
        {
            // System.IO.File is spelled out because Norvinia.IO.File, in this same namespace,
            // would otherwise be chosen.
            FileAttributes attr = System.IO.File.GetAttributes(path);

            bool isDirectory = (attr & FileAttributes.Directory) == FileAttributes.Directory;

            if (isDirectory)
            {
                DirectoryInfo info = new DirectoryInfo(path);

                sb.Append('{');

                Append(sb, fa.fl.j(), info.Name);
                sb.Append(',');
                Append(sb, fa.fl.K(), fa.fl.k());
                sb.Append(',');
                Append(sb, fa.fl.L(), toSeconds(info.LastWriteTimeUtc));
                sb.Append(',');
                // Directories report 0 for the key that files fill with their byte length.
                Append(sb, fa.fl.l(), 0);
                sb.Append(',');
                sb.Append(fa.fl.M());

                // Both loops share this flag, so a comma precedes every child except the first,
                // including the first file after any subdirectories.
                bool first = true;

                foreach (string directory in getDirectories(path))
                {
                    // Reparse points such as junctions and symbolic links are skipped, so a link
                    // pointing back up the tree cannot make the recursion loop forever.
                    if ((System.IO.File.GetAttributes(directory) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                    {
                        continue;
                    }

                    if (!first)
                    {
                        sb.Append(',');
                    }

                    Build(directory, sb);

                    first = false;
                }

                foreach (string file in getFiles(path))
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }

                    Build(file, sb);

                    first = false;
                }

                sb.Append(fa.fl.m());
            }
            else
            {
                FileInfo info = new FileInfo(path);

                sb.Append('{');

                Append(sb, fa.fl.j(), info.Name);
                sb.Append(',');
                Append(sb, fa.fl.K(), fa.fl.N());
                sb.Append(',');
                Append(sb, fa.fl.L(), toSeconds(info.LastWriteTimeUtc));
                sb.Append(',');
                Append(sb, fa.fl.l(), info.Length);

                sb.Append('}');
            }
        }

        private static void Append(StringBuilder sb, string key, string value)
        {
            sb.Append('"').Append(escape(key)).Append('"').Append(':');
            sb.Append('"').Append(escape(value)).Append('"');
        }

        private static void Append(StringBuilder sb, string key, long value)
        {
            sb.Append('"').Append(escape(key)).Append('"').Append(':');
            sb.Append(value);
        }

        /// <summary>
        /// Any exception thrown by the call is swallowed and an empty array is returned, so the
        /// folder is still written, just with no children; getFiles does the same for files.
        /// </summary>
        private static IEnumerable<string> getDirectories(string path)
        {
            try
            {
                return Directory.EnumerateDirectories(path);
            }
            catch
            {
                return new string[0];
            }
        }

        private static IEnumerable<string> getFiles(string path)
        {
            try
            {
                return Directory.EnumerateFiles(path);
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Returns whole seconds between the value and the DateTime built below; the cast truncates
        /// toward zero, so a time 1.5 s after it gives 1 and 1.5 s before it gives -1.
        /// </summary>
        private static long toSeconds(System.DateTime value)
        {
            return (long)(value - new System.DateTime(1970, 1, 1)).TotalSeconds;
        }

        private static string escape(string input)
        {
            // Null and empty input both map to the same fixed text returned here.
            if (string.IsNullOrEmpty(input))
            {
                return fa.fl.d();
            }

            StringBuilder sb = new StringBuilder();

            foreach (char c in input)
            {
                switch (c)
                {
                    case '\"':
                        sb.Append(fa.fl.n());
                        break;
                    case '\\':
                        sb.Append(fa.fl.O());
                        break;
                    case '\b':
                        sb.Append(fa.fl.o());
                        break;
                    case '\f':
                        sb.Append(fa.fl.P());
                        break;
                    case '\n':
                        sb.Append(fa.fl.p());
                        break;
                    case '\r':
                        sb.Append(fa.fl.Q());
                        break;
                    case '\t':
                        sb.Append(fa.fl.q());
                        break;
                    default:
                        {
                            // Control characters and anything outside printable ASCII are written
                            // through the format from fa.fl.R() with the character code as its
                            // argument; for 'é' that argument is 233, and each half of a surrogate
                            // pair is handled separately.
                            if (c < 32 || c > 126)
                            {
                                sb.AppendFormat(fa.fl.R(), (int)c);
                            }
                            else
                            {
                                sb.Append(c);
                            }
                        }
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
