using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Norvinia.Configuration;

namespace Norvinia.IO
{
    public static class File
    {
        /// <summary>
        /// Чтение файла в байтовый массив
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static byte[] ReadBinFile(string filePath)
        {
            return ReadBinFile(filePath, false);
        }

        /// <summary>
        /// Чтение в бинарный массив байт
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static byte[] ReadBinFile(string filePath, bool share)
        {
            List<byte> list = new List<byte>();
            BinaryReader reader = null;
            FileShare flshare = FileShare.None;

            if (share)
            {
                flshare = FileShare.Read;
            }

            try
            {
            
                reader = new BinaryReader(System.IO.File.Open(filePath, FileMode.Open,
                                                              FileAccess.Read, flshare));

                while (true)
                {
                    byte B = reader.ReadByte();
                    list.Add(B);
                }
            }
            catch (EndOfStreamException )
            {
                //EndOfStream
            }
            finally
            {
                if (reader != null)    
                    reader.Close();
            }
            return list.ToArray();
        }

        /// <summary>
        /// Прочитать текстовый файл с заданной кодировкой
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string ReadTextFile(string filePath, Encoding encoding)
        {
            return ReadTextFile(filePath, encoding, false);
        }

        /// <summary>
        /// Прочитать текстовый файл с заданной кодировкой.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="encoding"></param>
	    /// <param name="share">open for sharing (readings only) or exclusive</param>
        /// <returns></returns>
        public static string ReadTextFile(string filePath, Encoding encoding, bool share)
        {
            string text = "";
            StreamReader reader = null;
            FileShare flshare = FileShare.None;

            if (share)
            {
                flshare = FileShare.Read;
            }

            try
            {
                reader = new StreamReader(System.IO.File.Open(filePath, FileMode.Open,
                                                              FileAccess.Read, flshare), encoding);
                text = reader.ReadToEnd();
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return text;
        }


        /// <summary>
        /// Перезаписать файл массивом байт
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="filePath"></param>
        public static void WriteBytesToFile(byte[] buffer, string filePath)
        {
            BinaryWriter writer = null;
            try
            {
                writer = new BinaryWriter(System.IO.File.Open(filePath, FileMode.Create));
                writer.Write(buffer);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Перезаписать файл текстом
        /// </summary>
        /// <param name="text"></param>
        /// <param name="filePath"></param>
        /// <param name="encoding"></param>
        public static void WriteTextToFile(string text, string filePath, Encoding encoding)
        {
            StreamWriter writer = null;
            try
            {
                writer = new StreamWriter(System.IO.File.Open(filePath, FileMode.Create), encoding);
                writer.Write(text);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Установить полный путь ДО файла (на основе Asm)
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string SetFullPath(string fileName)
        {
            return System.IO.Path.Combine(OSExpert.GetAsmDirectoryName(), fileName);
        }

        /// <summary>
        /// Копировать бинарный файл в указанное место
        /// </summary>
        /// <param name="srcfilename"></param>
        /// <param name="destfilename"></param>
        /// <returns></returns>
        public static bool CopyBinaryFile(string srcfilename, string destfilename)
        {
            //Copy file
            const int BUFSIZE = 10240;
            if (!System.IO.File.Exists(srcfilename))
                return (false);

            FileStream srcstream = new FileStream(srcfilename, FileMode.Open, FileAccess.Read);

            Stream dststream = System.IO.File.Open(destfilename, FileMode.Create);

            BinaryWriter writer = new BinaryWriter(dststream);
            byte[] buf = new byte[BUFSIZE];
            int len = 0;
            do
            {
                len = srcstream.Read(buf, 0, BUFSIZE);
                if (len <= 0)
                    break;
                writer.Write(buf, 0, len);
            } while (len > 0);

            srcstream.Close();
            writer.Close();
            return (true);
        }
    }
}
