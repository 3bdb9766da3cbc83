using System.IO;
using System.Collections.Generic;
using System.Text;
using App.Contracts;

namespace Messaging
{
    public static class FileHelper
    {
        // shared static data utility class for generic binary file I/O
        /// <summary>
        /// Read all bytes from the file into a byte array.
        /// </summary>
        /// <param name="filename">name of the file to read</param>
        /// <returns>byte array</returns>
        public static byte[] ReadAllBytes(string filename)
        {
            return ReadAllBytesShared(filename, false);
        }

        public static byte[] ReadAllBytesShared(string filename, bool bShareRead)
        {
            List<byte> bytelist = new List<byte>();
            BinaryReader reader = null;

            System.IO.FileShare fileShare = System.IO.FileShare.None;

            if (bShareRead)
                fileShare = System.IO.FileShare.Read;

            try
            {
                reader = new BinaryReader(File.Open(filename, FileMode.Open, FileAccess.Read, fileShare));

                while (true)
                {
                    byte addedByte = reader.ReadByte();
                    bytelist.Add(addedByte);
                }
            }
            catch (EndOfStreamException)
            {
                // no code
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            return bytelist.ToArray();
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Read all text from the file into a string.
        /// </summary>
        /// <param name="filename">name of the file to read</param>
        /// <param name="encoding">string encoding</param>
        /// <returns>string</returns>
        public static string ReadAllText(string filename, System.Text.Encoding encoding)
        {
            return ReadAllTextShared(filename, encoding, false);
        }

        public static string ReadAllTextShared(string filename, System.Text.Encoding encoding, bool bShareRead)
        {
            StreamReader reader = null;
            string text;

            System.IO.FileShare fileShare = System.IO.FileShare.None;

            if (bShareRead)
                fileShare = System.IO.FileShare.Read;

            try
            {
                reader = new StreamReader(File.Open(filename, FileMode.Open, FileAccess.Read, fileShare), encoding);

                text = reader.ReadToEnd();
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return text;
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Write the bytes to the named file.
        /// </summary>
        /// <param name="bytes">bytes to write</param>
        /// <param name="filename">output filename</param>
        public static void WriteAllBytes(byte[] bytes, string filename)
        {
            BinaryWriter writer = null;
            try
            {
                writer = new BinaryWriter(File.Open(filename, FileMode.Create));

                writer.Write(bytes);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        //----------------------------------------------------------------------
        /// <summary>
        /// Write the string to the named file.
        /// </summary>
        /// <param name="text">string to write</param>
        /// <param name="filename">output filename</param>
        /// <param name="encoding">string encoding</param>
        public static void WriteAllText(string text, string filename, System.Text.Encoding encoding)
        {
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(File.Open(filename, FileMode.Create), encoding);

                writer.Write(text);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        public static string GetBasePath(string filename)
        {
            return Path.Combine(AppPaths.E(), filename);
        }

        static public bool CopyFile(string sourceFile, string destinationFile)
        {
            if (!File.Exists(sourceFile))
            {
                return false;
            }

            FileStream inSrStreamToRead = new FileStream(sourceFile, FileMode.Open, FileAccess.Read);
            BinaryWriter writer = new BinaryWriter(File.Open(destinationFile, FileMode.Create));

            byte[] data = new byte[10240];  // 10kB

            int read=0;
            
            do
            {
                read = inSrStreamToRead.Read(data, 0, 10240);

                if (read <= 0)
                {
                    break;
                }

                writer.Write(data, 0, read);

            } while (read >= 10240);

            inSrStreamToRead.Close();
            writer.Close();

            return true;
        }


    }
}
