using Norvinia.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Norvinia.IO
{
    /// <summary>
    /// Contains methods and utilities that can be used to access files.
    /// </summary>
    public static class File
    {
        /// <summary>
        /// Reads a binary file.
        /// </summary>
        /// <param name="filePath">File name</param>
        public static byte[] ReadBinFile(string filePath)
        {
            return ReadBinFile(filePath, false);
        }

        /// <summary>
        /// Reads a binary file.
        /// </summary>
        /// <param name="filePath">File name</param>
        /// <param name="share">true to set FileShare.Read, otherwise false</param>
        public static byte[] ReadBinFile(string filePath, bool share)
        {
            var result = new List<byte>();
            
            BinaryReader br = null;
            FileShare fs = FileShare.None;

            if (share)
            {
                fs = FileShare.Read;
            }

            try
            {
                br = new BinaryReader(System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, fs));
                while (true)
                {
                    byte b = br.ReadByte();
                    result.Add(b);
                }
            }
            catch (EndOfStreamException)
            {
            }
            finally
            {
                if (br != null)
                {
                    br.Close();
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Reads a text file.
        /// </summary>
        /// <param name="filePath">File name</param>
        /// <param name="encoding">System.Text.Encoding</param>
        public static string ReadTextFile(string filePath, Encoding encoding)
        {
            return ReadTextFile(filePath, encoding, false);
        }

        /// <summary>
        /// Reads a text file.
        /// </summary>
        /// <param name="filePath">File name</param>
        /// <param name="encoding">System.Text.Encoding</param>
        /// <param name="share">true to set FileShare.Read, otherwise false</param>
        public static string ReadTextFile(string filePath, Encoding encoding, bool share)
        {
            string content;

            StreamReader sr = null;
            FileShare fs = FileShare.None;
            if (share)
            {
                fs = FileShare.Read;
            }

            try
            {
                sr = new StreamReader(System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, fs), encoding);
                content = sr.ReadToEnd();
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }

            return content;
        }

        /// <summary>
        /// Writes a buffer to a file.
        /// </summary>
        /// <param name="buffer">Buffer</param>
        /// <param name="filePath">File name</param>
        public static void WriteBytesToFile(byte[] buffer, string filePath)
        {
            BinaryWriter bw = null;

            try
            {
                bw = new BinaryWriter(System.IO.File.Open(filePath, FileMode.Create));
                bw.Write(buffer);
            }
            finally
            {
                if (bw != null)
                {
                    bw.Close();
                }
            }
        }

        /// <summary>
        /// Writes a text to a file.
        /// </summary>
        /// <param name="text">Text to be written</param>
        /// <param name="filePath">File name</param>
        /// <param name="encoding">System.Text.Encoding</param>
        public static void WriteTextToFile(string text, string filePath, Encoding encoding)
        {
            StreamWriter sw = null;

            try
            {
                sw = new StreamWriter(System.IO.File.Open(filePath, FileMode.Create), encoding);
                sw.Write(text);
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Add assembly full file name path to a file name.
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>Full file path</returns>
        public static string SetFullPath(string fileName)
        {
            return Path.Combine(OSExpert.GetAsmDirectoryName(), fileName);
        }

        /// <summary>
        /// Copies one file to another.
        /// </summary>
        /// <param name="srcfilename">Source file name</param>
        /// <param name="destfilename">Destination file name</param>
        public static bool CopyBinaryFile(String srcfilename, String destfilename)
        {
            if (!System.IO.File.Exists(srcfilename))
            {
                return false;
            }

            FileStream f = new FileStream(srcfilename, FileMode.Open, FileAccess.Read);
            Stream destStream = System.IO.File.Open(destfilename, FileMode.Create);
            BinaryWriter destWriter = new BinaryWriter(destStream);

            Byte[] array = new Byte[10240];
            int Lido = 0;
            do
            {
                Lido = f.Read(array, 0, 10240);
                if (Lido <= 0) break;
                destWriter.Write(array, 0, Lido);
            }
            while (Lido > 0);

            f.Close();
            destWriter.Close();
            return true;
        }
    }
}
