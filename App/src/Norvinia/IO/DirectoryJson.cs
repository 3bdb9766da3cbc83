/*
 * Serializes a file or directory path into compact JSON text. Directories become objects with a
 * SubItems array, and files become leaf objects. Build creates one StringBuilder, and BuildJson
 * recursively appends to it: subdirectories first, then files, with siblings comma-separated.
 * Every node carries the same four keys: Name, Extension, LastWriteTimeUtc and Size. Keys and
 * string values pass through JsonEscape, and numbers are written unquoted. If the enumeration call
 * for a directory throws, that directory gets an empty SubItems array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Norvinia.IO
{
   /// <summary>
   /// Pomocná statická trída pro vytvorení JSON zprávy reprezentujícího adresárovou strukturu.
   /// </summary>
   public static class DirectoryJson
   {
      /// <summary>
      /// Metoda vrací json string s klíči vyjadřujícími strukturu adresářů a souborů daného adresáře.
      /// </summary>
      /// <param name="path">Název cesty k adresáři.</param>
      public static string Build(string path)
      {
         var sb = new StringBuilder();
         BuildJson(path, sb);
         return sb.ToString();
      }

      private static void BuildJson(string path, StringBuilder sb)
      {
         // File.GetAttributes throws for a path that does not exist, and nothing here catches it,
         // so Build fails on a missing root.
         FileAttributes attr = System.IO.File.GetAttributes(path);
         bool isDir = (attr & FileAttributes.Directory) == FileAttributes.Directory;
         if (isDir)
         {
            var di = new DirectoryInfo(path);
            sb.Append('{');
            AppendKeyValue(sb, "Name", di.Name);
            sb.Append(',');
            // Directories get an empty Extension and a Size of 0, so their objects have the same
            // shape as file objects.
            AppendKeyValue(sb, "Extension", "");
            sb.Append(',');
            AppendKeyValue(sb, "LastWriteTimeUtc", ToUnixEpochSeconds(di.LastWriteTimeUtc));
            sb.Append(',');
            AppendKeyValue(sb, "Size", 0);
            sb.Append(',');
            sb.Append("\"SubItems\":[");
            // One flag is shared by both loops, so a comma goes before every child except the very
            // first, whether that child is a directory or a file.
            bool first = true;
            foreach (var dir in EnumerateDirsSafe(path))
            {
               // Reparse points such as links and junctions are skipped and never recursed into,
               // so a link that points back up the tree cannot cause endless recursion.
               if ((System.IO.File.GetAttributes(dir) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) continue;
               if (!first) sb.Append(',');
               BuildJson(dir, sb);    // Samo-volání služeb rekursivity
               first = false;
            }
            foreach (var file in EnumerateFilesSafe(path))
            {
               if (!first) sb.Append(',');
               BuildJson(file, sb);   // Samo-volání služeb rekurzivity
               first = false;
            }
            sb.Append(']');
            sb.Append('}');
         }
         else
         {
            var fi = new FileInfo(path);
            sb.Append('{');
            AppendKeyValue(sb, "Name", fi.Name);
            sb.Append(',');
            // Files get the fixed marker ".file" rather than their real extension, which lets a
            // consumer tell files from directories.
            AppendKeyValue(sb, "Extension", ".file");
            sb.Append(',');
            AppendKeyValue(sb, "LastWriteTimeUtc", ToUnixEpochSeconds(fi.LastWriteTimeUtc));
            sb.Append(',');
            // Size is the file length in bytes, written as an unquoted number by the long
            // overload.
            AppendKeyValue(sb, "Size", fi.Length);
            sb.Append('}');
         }
      }

      // Pomocny generátor klíč : hodnota pro string
      private static void AppendKeyValue(StringBuilder sb, string key, string value)
      {
         sb.Append('"').Append(JsonEscape(key)).Append('"').Append(':');
         sb.Append('"').Append(JsonEscape(value)).Append('"');
      }
      // Pomocny generátor klíč : hodnota pro long
      private static void AppendKeyValue(StringBuilder sb, string key, long value)
      {
         sb.Append('"').Append(JsonEscape(key)).Append('"').Append(':');
         sb.Append(value);                              // int a long bez uvozovek
      }
      /// <summary>
      /// Only exceptions thrown by the enumeration call itself are caught and turned into an empty
      /// list. Enumeration is lazy, so errors raised later while iterating are not caught here.
      /// </summary>
      private static IEnumerable<string> EnumerateDirsSafe(string dir) { try { return Directory.EnumerateDirectories(dir); } catch { return Array.Empty<string>(); } }
      private static IEnumerable<string> EnumerateFilesSafe(string dir) { try { return Directory.EnumerateFiles(dir); } catch { return Array.Empty<string>(); } }

      // Unixový čas od 1/1/1970 v sec
      private static long ToUnixEpochSeconds(DateTime utc) => (long)(utc - new DateTime(1970, 1, 1)).TotalSeconds;

      private static string JsonEscape(string s)
      {
         // Null and empty both return "", so AppendKeyValue writes "" as the value.
         if (string.IsNullOrEmpty(s)) return "";
         var sb = new StringBuilder();
         foreach (char c in s)
         {
            switch (c)
            {
               case '\"': sb.Append("\\\""); break;
               case '\\': sb.Append("\\\\"); break;
               case '\b': sb.Append("\\b"); break;
               case '\f': sb.Append("\\f"); break;
               case '\n': sb.Append("\\n"); break;
               case '\r': sb.Append("\\r"); break;
               case '\t': sb.Append("\\t"); break;
               default:
                  if (c < 32 || c > 126) sb.AppendFormat("\\u{0:X4}", (int)c);
                  else sb.Append(c);
                  break;
            }
         }
         return sb.ToString();
      }

   } // DirectoryJson
} // namespace Norvinia.IO
