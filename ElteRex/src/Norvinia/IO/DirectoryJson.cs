/*
 * Serializes a file-system path into a JSON-like text tree. The public Build creates one
 * StringBuilder, and the private recursive Build appends to it. A directory becomes an object with
 * name, type, modification time and size fields, followed by its subdirectories and then its files
 * as nested objects. A file becomes a flat object with the same fields. EC writes each property
 * pair, EncodeString escapes every property name and string value, and GetDirs and GetFiles keep
 * an unreadable directory from stopping the walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Norvinia.IO
{
    public static class DirectoryJson
    {


        /// <summary>
        /// Returns the whole tree as one string; exceptions from reading the attributes of a
        /// missing or inaccessible path are not caught here and reach the caller.
        /// </summary>
        public static string Build(string path)
        {
            StringBuilder builder = new StringBuilder();
 
           Build(path, builder);

            return builder.ToString();
        }

        private static void Build(string path, StringBuilder builder)
        {
 
            //Выяснить тип:
            FileAttributes attr = System.IO.File.GetAttributes(path);
            // Directory is one flag bit among others, so it is tested with a mask rather than by
            // comparing the whole attribute value.
            bool isDir = (attr & FileAttributes.Directory) == FileAttributes.Directory;

            if (isDir)
            {
                
                DirectoryInfo info = new DirectoryInfo(path);
                //Стартовый объект
                builder.Append("{");
                EC(builder, Language.n(), info.Name);
                builder.Append(",");
                EC(builder, Language.t(), Language.Directory());
                builder.Append(",");
                EC(builder, Language.mt(), Get_Timestamp(info.LastWriteTimeUtc));
                builder.Append(",");
                // Directories always get size 0; only files report a byte length.
                EC(builder, Language.s(), 0); //тут ничего не делаем
                //Пишем обязательный элемент
                builder.Append(",");
                builder.Append(Language.c1());

                // Cleared after the first child of either kind, so a comma precedes every child
                // except the first, whether it is a directory or a file.
                bool first_obj = true;


                foreach (var dir in GetDirs(path))
                {
                    // Directories that are reparse points, such as junctions or symbolic links,
                    // are skipped so the walk does not follow them; files get no such check.
                    if ((System.IO.File.GetAttributes(dir) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                        continue;
                    if (!first_obj)
                        builder.Append(",");
                    Build(dir, builder);
                    first_obj = false;
                }

                foreach (string file in GetFiles(path))
                {
                    if (!first_obj)
                        builder.Append(",");
                    Build(file, builder);
                    first_obj = false;
                }

                builder.Append(Language.c2());
            }
            else
            {
                // Every file gets the same fixed type value, regardless of its extension.
                string ftype = Language.default_type();
               
                FileInfo info = new FileInfo(path);
                //Стартовый объект
                builder.Append("{");
                EC(builder, Language.n(), info.Name);
                builder.Append(",");
                EC(builder, Language.t(), ftype);
                builder.Append(",");
                EC(builder, Language.mt(), Get_Timestamp(info.LastWriteTimeUtc));
                builder.Append(",");
                EC(builder, Language.s(), info.Length);
                //Пишем обязательный элемент
                builder.Append("}");
            }
        }

        /// <summary>
        /// Writes "prop":"value" with both sides escaped; the long overload below writes the number
        /// unquoted, for example "prop":42.
        /// </summary>
        private static void EC(StringBuilder builder, string prop, string value)
        {
            builder.Append('\"').Append(EncodeString(prop)).Append('\"').Append(':');
            builder.Append('\"').Append(EncodeString(value)).Append('\"');
        }

        private static void EC(StringBuilder builder, string prop, long value)
        {
            builder.Append('\"').Append(EncodeString(prop)).Append('\"').Append(':');
            builder.Append(value);
        }

        /// <summary>
        /// If the enumeration call throws, an empty array is returned, so the directory is written
        /// with no subdirectories instead of the whole build failing.
        /// </summary>
        private static IEnumerable<string> GetDirs(string path)
        {
            // workaround for Win7 scenario where Users folder is shown but not accessible
            try
            {
                return Directory.EnumerateDirectories(path);
            }
            catch
            {
                return new string[0];
            }
        }

        private static IEnumerable<string> GetFiles(string path)
        {
            // workaround for Win7 scenario where Users folder is shown but not accessible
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
        /// Whole seconds from 1970-01-01 to dt, truncated by the cast; for 1970-01-01 00:01:30.9
        /// this gives 90. The callers pass UTC times.
        /// </summary>
        private static long Get_Timestamp(DateTime dt)
        {
            //Пишем дату число секунд, прошедших с 1 янв 1970  
            return (long)(dt - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// Null or empty input returns Language.EmptyF() instead of being walked.
        /// </summary>
        private static string EncodeString(string str)
        {
            if (string.IsNullOrEmpty(str))
                return Language.EmptyF();

            var builder = new StringBuilder();
            // Iterates UTF-16 code units, so a character outside the Basic Multilingual Plane is
            // emitted as two separately formatted surrogates.
            foreach (char c in str)
            {
                switch (c)
                {
                    case '\"':
                        builder.Append(Language.DoubleQuoteF());
                        break;
                    case '\\':
                        builder.Append(Language.OldedQuoteF());
                        break;
                    case '\b':
                        builder.Append(Language.BackspaceF());
                        break;
                    case '\f':
                        builder.Append(Language.LargeCarriageReturnF());
                        break;
                    case '\n':
                        builder.Append(Language.LineFeedF());
                        break;
                    case '\r':
                        builder.Append(Language.CarriageReturnF());
                        break;
                    case '\t':
                        builder.Append(Language.HorizontalTabF());
                        break;
                    default:
                        int codepoint = Convert.ToInt32(c);
                        // Printable ASCII from 32 to 126 is copied as is; any other unit not
                        // matched above, for example é with code 233, is written through the
                        // Language.OctoForm() format with its numeric code.
                        if ((codepoint >= 32) && (codepoint <= 126))
                        {
                            builder.Append(c);
                        }
                        else
                        {
                            builder.AppendFormat(Language.OctoForm(), codepoint);
                        }
                        break;
                }
            }
            return builder.ToString();
        }

    }
}
