using System;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace Norvinia.IO 
{
	/// <summary>
	/// IO class with file utilities.
	/// Offers certain extra stuff, such as finding the application directory before reading a file with
	/// relative path
	/// </summary>
	public static class File 
	{
		/// <summary>
		/// Reads raw binary file to the end.
		/// </summary>
		/// <param name="filePath">Fully qualified file name.</param>
		/// <returns>Binary data as a byte array.</returns>
		public static byte[] ReadBinFile(string filePath) 
		{
			List<byte> buffer = new List<byte>();
			BinaryReader binReader = null;
			try
			{
				binReader = new BinaryReader(System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read));
				while (true)
				{
					byte temp = binReader.ReadByte();
					buffer.Add(temp);
				}
			}
			catch (EndOfStreamException)
			{ }
			finally
			{
				if (binReader != null) binReader.Close();
			}
			return buffer.ToArray();
		}
		
		/// <summary>
		/// Reads raw binary file to the end; share: let other readers open the file meanwhile.
		/// </summary>
		public static byte[] ReadBinFile(string filePath, bool share)
		{
			List<byte> buffer = new List<byte>();
			BinaryReader binReader = null;
			try
			{
				binReader = new BinaryReader(System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, share ? FileShare.Read : FileShare.None));
				while (true)
				{
					buffer.Add(binReader.ReadByte());
				}
			}
			catch (EndOfStreamException)
			{ }
			finally
			{
				if (binReader != null) binReader.Close();
			}
			return buffer.ToArray();
		}

		/// <summary>
		/// Reads a text file to the end character.
		/// </summary>
		/// <param name="filePath">Text file name.</param>
		/// <param name="encoding">The encoding of the file.<br>Allowed values: Encoding.ASCII, Encoding.UTF8, Encoding.UTF7, Encoding.Unicode</param>
		/// <returns>The text of the text file.</returns>
		public static string ReadTextFile(string filePath, Encoding encoding) 
		{
			string text;
			StreamReader reader = null;
			try {
				reader = new StreamReader(System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read), encoding);
				text = reader.ReadToEnd();
			} finally {
				if (reader!=null) reader.Close();
			}
			return text;
		}
		
		/// <summary>
		/// Writes a byte array to a file, replacing an existing file.
		/// </summary>
		/// <param name="buffer">The data to write</param>
		/// <param name="filePath">The file to write to</param>
		public static void WriteBytesToFile(byte[] buffer, string filePath) 
		{
			BinaryWriter writer = null;
			try {
				writer = new BinaryWriter(System.IO.File.Open(filePath, FileMode.Create));
				writer.Write(buffer);
			} finally {
				if (writer!=null) writer.Close();
			}
		}
		
		/// <summary>
		/// Writes a text to a file with the given encoding, replacing an existing file.
		/// </summary>
		/// <param name="text">The text to write</param>
		/// <param name="filePath">The file to write to</param>
		/// <param name="encoding">The encoding of the file</param>
		public static void WriteTextToFile(string text, string filePath, Encoding encoding) 
		{
			StreamWriter writer = null;
			try {
				writer = new StreamWriter(System.IO.File.Open(filePath, FileMode.Create), encoding);
				writer.Write(text);
			} finally {
				if (writer!=null) writer.Close();
			}
		}
		/// <summary>
		/// Gets the directory of the executing assembly.
		/// </summary>
		/// <returns>The directory, without the "file:" prefix</returns>
		public static string GetAsmDirectoryName()
		{
			string asmLoc=Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
			if(asmLoc.StartsWith(@"file:\"))
			{
				asmLoc=asmLoc.Remove(0,6);
			}
			if (asmLoc.StartsWith(@"file:"))
			{
				asmLoc = asmLoc.Remove(0, 5);
			}
			return asmLoc;
		}
		/// <summary>
		/// Combines the directory of the executing assembly with a file name.
		/// </summary>
		/// <param name="fileName">The file name or relative path</param>
		/// <returns>The full path</returns>
		public static string SetFullPath(string fileName)
		{
            return Path.Combine(GetAsmDirectoryName(), fileName);
		}
		
		/// <summary>
		/// Copies a file in blocks of 10kb, replacing an existing destination file.
		/// </summary>
		/// <param name="srcfilename">The file to copy</param>
		/// <param name="destfilename">The file to create</param>
		/// <returns>False if the source file does not exist, otherwise true</returns>
		public static bool CopyBinaryFile(string srcfilename, string destfilename)
		{
			if(!System.IO.File.Exists(srcfilename))
				return false;
			FileStream fsSource=new FileStream(srcfilename, FileMode.Open, FileAccess.Read);
			Stream output = System.IO.File.Open(destfilename, FileMode.Create);
			BinaryWriter bw=new BinaryWriter(output);

			byte[] data=new byte[10*1024]; // 10kb at once
			int t=0;
			do
			{
				t=fsSource.Read(data,0,10*1024);
				if(t<=0) 
					break;
				bw.Write(data,0,t);
			} while(t>0);

			fsSource.Close();
			bw.Close();
			return true;
		}

	}

}
