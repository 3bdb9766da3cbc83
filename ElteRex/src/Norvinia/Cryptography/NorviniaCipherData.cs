/*
 * Encrypts and decrypts byte payloads into a container made of a 48-byte header, a run of byte
 * pairs and a 2-byte CRC. Each payload byte is XORed with a repeating key and then with a random
 * mask, and the pair stored is the mask followed by the result. Before encryption the payload can
 * have a file ID and a CR LF separator put in front of it, and it can be compressed. The
 * decryption overloads check the length and CRC, undo both XOR layers, decompress, and check or
 * adopt the file ID. The key, file ID and flags live in instance fields, so they must be set
 * before a call, and each decryption updates keyLen, validKeyFile and possibly fileId.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Norvinia.Conversions;
using Norvinia.Diagnostics;
using Norvinia.Tools;


namespace Norvinia.Cryptography
{
    public class Protector
    {
        /// <summary>
        /// Twelve uint fields, giving 48 bytes. With the default sequential struct layout this
        /// matches the byte image that ToBytes writes, which is what lets ReadHeader map the raw
        /// bytes straight onto the struct.
        /// </summary>
        private struct FileHeader
        {
            public uint signature;      // Signature of the header
            public uint version;        // Version code
            /// <summary>
            /// Holds the length of the payload after the optional file ID prefix and compression.
            /// The encrypted section that follows the header is twice this long, because each byte
            /// is stored as a mask and value pair.
            /// </summary>
            public uint dataSize;       // File size without signature & header
            public uint compression;    // Compression code
            /// <summary>
            /// Encryption always stores fileId.Length here, even when useFileId is false, but
            /// decryption only reads it back when useFileId is set on the decrypting instance.
            /// </summary>
            public uint fileIdLength;   // File id length
            /// <summary>
            /// The reserved fields are never given a value other than zero, and ToBytes does not
            /// copy them, so bytes 20 to 47 of the header stay zero.
            /// </summary>
            public uint reserved1;
            public uint reserved2;
            public uint reserved3;
            public uint reserved4;
            public uint reserved5;
            public uint reserved6;
            public uint reserved7;

            // This is the constructor of the struct
            public FileHeader(uint signature_, uint version_, uint dataSize_, bool compressed, uint fileIdLength_)
            {
                signature = signature_;			// 705
                version = version_;			// 256
                dataSize = dataSize_;
                if (compressed)
                {
                    compression = 1;		// Compression code
                }
                else
                {
                    compression = 0;
                }
                fileIdLength = fileIdLength_;
                reserved1 = 0;
                reserved2 = 0;
                reserved3 = 0;
                reserved4 = 0;
                reserved5 = 0;
                reserved6 = 0;
                reserved7 = 0;
            }


            // Convert the structure to the byte array
            public byte[] ToBytes()
            {
                // Writes only the first five fields, at offsets 0, 4, 8, 12 and 16, in the machine
                // byte order that BitConverter uses. The rest of the 48 bytes are left at the zero
                // the new array starts with.
                byte[] bth = new byte[48];

                Array.Copy(BitConverter.GetBytes(signature), 0, bth, 0, 4);
                Array.Copy(BitConverter.GetBytes(version), 0, bth, 4, 4);
                Array.Copy(BitConverter.GetBytes(dataSize), 0, bth, 8, 4);
                Array.Copy(BitConverter.GetBytes(compression), 0, bth, 12, 4);
                Array.Copy(BitConverter.GetBytes(fileIdLength), 0, bth, 16, 4);

                return bth;
            }


            // Convert the byte array to the structure
            public void FromBytes(byte[] data)
            {
                // Reads the same five fields from the same offsets, again in BitConverter byte
                // order, and ignores bytes 20 to 47. The caller must pass at least 20 bytes.
                byte[] bts = new byte[4];

                Array.Copy(data, 0, bts, 0, 4);
                signature = BitConverter.ToUInt32(bts, 0);

                Array.Copy(data, 4, bts, 0, 4);
                version = BitConverter.ToUInt32(bts, 0);

                Array.Copy(data, 8, bts, 0, 4);
                dataSize = BitConverter.ToUInt32(bts, 0);

                Array.Copy(data, 12, bts, 0, 4);
                compression = BitConverter.ToUInt32(bts, 0);

                Array.Copy(data, 16, bts, 0, 4);
                fileIdLength = BitConverter.ToUInt32(bts, 0);

                reserved1 = 0;
                reserved2 = 0;
                reserved3 = 0;
                reserved4 = 0;
                reserved5 = 0;
                reserved6 = 0;
                reserved7 = 0;
            }
        }


        // Representation of the protection header
        private const uint HeaderSignature = 705;
        private const uint HeaderVersion = 256;

        // ----------------
        private int keyLen = 0;
        /// <summary>
        /// Raw key bytes. When the key protector is used, these bytes are passed to
        /// KeyProtector.SetEncryptedData, and the key bytes come from DecryptByte instead of being
        /// read from this array directly.
        /// </summary>
        private byte[] keyData = new byte[0];
        private bool isCompressed = false;
        /// <summary>
        /// When true, the decryption that works on a byte array runs a second Decompress over the
        /// payload that is left after the file ID has been removed.
        /// </summary>
        private bool decompressWithoutKey = false;
        private bool useFileId = false;
        /// <summary>
        /// ID that goes in front of the payload on encryption. On decryption it is compared with
        /// the decrypted ID, or overwritten by it when passiveFileId is set.
        /// </summary>
        private byte[] fileId = new byte[0];
        /// <summary>
        /// If true, decryption adopts the ID found in the data and sets validKeyFile to true
        /// without comparing anything.
        /// </summary>
        private bool passiveFileId = false;
        /// <summary>
        /// Updated only by a decryption that gets past the length, CRC and decompression checks. A
        /// call that throws leaves the value from the previous call.
        /// </summary>
        private bool validKeyFile = false;

        /// <summary>
        /// Thrown when the container fails the length check, the CRC check or a decompression step.
        /// </summary>
        public class DataException : System.ApplicationException
        {
            public DataException(string message)
              : base(message)
            {
            }
        }


        //Constructor
        public Protector()
        {
        }


        // Properties

        // Setter: Key
        public string Key
        {
            set
            {
                // The key text is turned into bytes with the encoding named by
                // Strings.protector.key_encoding, so the same string with a different encoding
                // gives a different key.
                keyData = TypeConverter.StrToByteArray(value, System.Text.Encoding.GetEncoding(Strings.protector.key_encoding));
            }
        }


        // Setter: Key bytes
        public byte[] KeyBytes
        {
            set
            {
                // Copies the bytes into a new array, so if the caller changes its array afterwards
                // the stored key does not change.
                keyData = new byte[value.Length];
                Array.Copy(value, keyData, value.Length);
            }
        }

        // Settter/Getter File ID

        public string FileId
        {
            get
            {
                return TypeConverter.BytesToString(fileId);
            }
            set
            {
                // Stored as bytes. The length of these bytes is what Encryption writes into the
                // header's fileIdLength.
                fileId = TypeConverter.StrToByteArray(value);
            }
        }


        // Setter: Enable passing of File ID
        public bool UseFileId
        {
            set
            {
                useFileId = value;
            }
        }


        // Setter: Add/Read compression flag => true/false
        public bool IsDataCompressed
        {
            set
            {
                isCompressed = value;
            }
        }


        // Setter: Decompress the decrypted data once more
        public bool DecompressWithoutKey
        {
            set
            {
                decompressWithoutKey = value;
            }
        }


        // Setter: Take the File ID from the data instead of validating it
        public bool PassiveFileId
        {
            set
            {
                passiveFileId = value;
            }
        }

        // Getter: Is passed file id valid [local vs. encrypted file id]
        public bool IsValidKeyFile
        {
            get
            {
                return validKeyFile;
            }
        }



        // Encryption MemoryStream
        public void Encryption(MemoryStream inStream, string outFileName, bool useKeyProtector)
        {
            // The stream is read as UTF-8 text and then turned back into bytes with
            // TypeConverter.StrToByteArray. The bytes that get encrypted are those of the
            // re-encoded text, not the raw stream bytes.
            StreamReader sr = new StreamReader(inStream, System.Text.Encoding.UTF8);

            // Moves the stream back to the start so that ReadToEnd takes in the whole content,
            // wherever the caller left the position.
            inStream.Position = 0;
            string filestr = sr.ReadToEnd();

            Encryption(TypeConverter.StrToByteArray(filestr), outFileName, useKeyProtector);
        }


        // Encryption single files [without key protector]
        public void Encryption(string inFileName, string outFileName)
        {
            Encryption(inFileName, outFileName, false);
        }


        // Encryption single files.
        public void Encryption(string inFileName, string outFileName, bool useKeyProtector)
        {
            byte[] data = null;
            try
            {
                data = Norvinia.IO.File.ReadBinFile(inFileName);
            }
            catch (Exception ex)
            {
                // Any read failure comes back as an IOException that carries only the original
                // message.
                throw new IOException(ex.Message);
            }

            Encryption(data, outFileName, useKeyProtector);
        }


        /**
		 * Data encryption.
		 * 
		 * Parameters:
		 * 1. data .......... Data to encrypt
		 * 2. outFileName ... Encrypted file 
		 */
        public void Encryption(byte[] data, string outFileName, bool useKeyProtector)
        {
            // This list first builds the plaintext (file ID, CR LF, data). It is then cleared and
            // reused to build the output container.
            List<byte> list = new List<byte>();

            if (useFileId)
            {

                foreach (byte b in fileId)
                {
                    list.Add(b);
                }

                // The CR LF bytes separate the ID from the data. This is why the decryptors skip
                // fileIdLength + 2 bytes, or read and discard two bytes, after the ID.
                list.Add(13);
                list.Add(10);
                foreach (byte b in data)
                {
                    list.Add(b);
                }

                // Compression runs after the ID has been put in front, so the ID is compressed
                // together with the data. The decryptor has to decompress before it can see the
                // ID.
                if (isCompressed)
                {
                    data = Compressor.Compress(list.ToArray());
                }
                else
                {
                    data = list.ToArray();
                }
            }
            else if (isCompressed)
            {
                data = Compressor.Compress(data);
            }


            // The header records the length of the final payload, after compression. With 10
            // payload bytes the container is 48 + 20 + 2 = 70 bytes long.
            FileHeader h = new FileHeader(HeaderSignature, HeaderVersion, Convert.ToUInt32(data.Length), isCompressed, (uint)fileId.Length);
            byte[] bth = new byte[48];
            bth = h.ToBytes();

            // From here on the list holds the output. The header comes first, and the CRC later
            // covers it together with the pairs.
            list.Clear();

            foreach (byte b in bth)
            {
                list.Add(b);
            }

            Random r = new Random();

            int i = 0;

            int keyLength = 0;
            KeyProtector keyprot = null;
            // With the key protector, keyData is handed over to KeyProtector, and both the key
            // length and each key byte come from it.
            if (useKeyProtector)
            {
                keyprot = new KeyProtector();
                keyprot.SetEncryptedData(keyData);
                keyLength = keyprot.GetLength();
            }
            else
            {
                keyLength = keyData.Length;
            }

            byte keyByte = 0;
            byte encByte = 0;
            byte encXor = 0;
            int keyOffset = 0;

            for (i = 0; i < data.Length; i++)
            {
                // The key repeats. With a key of length 3, payload bytes 0 to 4 use key offsets 0,
                // 1, 2, 0, 1. The key must not be empty when there is any payload, because offset
                // 0 is read on the first byte.
                if (keyOffset == keyLength)
                {
                    keyOffset = 0;
                }

                if (useKeyProtector)
                {
                    keyByte = keyprot.DecryptByte(keyOffset);
                }
                else
                {
                    keyByte = keyData[keyOffset];
                }
                keyOffset++;

                // A byte is first XORed with the key byte, then XORed with a random mask, and the
                // mask is stored right before the result. The decryptor recovers the byte as
                // (stored ^ mask) ^ key. For example, data 0x41, key 0x10 and mask 0x0F give 0x51
                // and then 0x5E, stored as 0x0F 0x5E.
                encByte = (byte)(data[i] ^ keyByte);

                encXor = (byte)r.Next(256);
                encByte = (byte)(encByte ^ encXor);

                list.Add(encXor);
                list.Add(encByte);
            }

            // The CRC covers the header and every mask and value pair, but not itself.
            ushort crc = Hash.CountProtectorCRC(list.ToArray());

            byte[] bcrc = new byte[2];
            bcrc = BitConverter.GetBytes(crc);

            // The two BitConverter bytes are written in reverse order. The stream decryptor reads
            // the last two bytes into index 1 and then index 0 to put them back in order.
            list.Add(bcrc[1]);
            list.Add(bcrc[0]);

            FileStream mFileStream = null;
            BinaryWriter mStreamWriter = null;

            try
            {
                // FileMode.Create overwrites any existing file at outFileName.
                mFileStream = new FileStream(outFileName, System.IO.FileMode.Create);
                mStreamWriter = new BinaryWriter(mFileStream);

                foreach (byte b in list)
                {
                    mStreamWriter.Write(b);
                }
            }
            catch (Exception ex)
            {
                // Any write failure is rethrown as an IOException with only the original message.
                // The finally block still closes the writer and the stream.
                throw new IOException(ex.Message);
            }
            finally
            {
                if (mStreamWriter != null)
                {
                    mStreamWriter.Close();
                }

                if (mFileStream != null)
                {
                    mFileStream.Close();
                }
            }
        }



        // Data decryption of a file.
        public byte[] Decryption(string inFileName, bool useKeyProtector)
        {

            byte[] data = null;

            try
            {
                // The whole file is read into memory, and the byte array overload then decodes it.
                data = Norvinia.IO.File.ReadBinFile(inFileName, true);
            }
            catch (Exception ex)
            {
                throw new IOException(ex.Message);
            }

            return Decryption(data, useKeyProtector);
        }


        /**
		 * Single byte array [without reading the file].
		 *  Double memory consumptiom, the return result and the original file.
		 * 
		 * @param inputData ... Input data
		 */
        public byte[] Decryption(byte[] inputData, bool useKeyProtector)
        {
            return DecryptionEx(inputData, useKeyProtector, false);
        }


        public byte[] DecryptionEx(byte[] inputData, bool useKeyProtector, bool forceDeCompression)
        {

            // 50 bytes is the smallest valid container: a 48-byte header and a 2-byte CRC with an
            // empty payload.
            if (inputData.Length < 50)
            {
                throw new DataException(Strings.protector.err_data_length);
            }

            byte[] bth = new byte[48];

            FileHeader h = new FileHeader();

            // Only the first 48 bytes are copied, so that FromBytes parses the header separately
            // from the pairs that follow.
            Array.Copy(inputData, bth, bth.Length);
            h.FromBytes(bth);

            // The header's dataSize must match the actual length exactly. For dataSize 10 the
            // input has to be 70 bytes. This check runs before the CRC check.
            if (h.dataSize * 2 + bth.Length + 2 != inputData.Length)
            {
                throw new DataException(Strings.protector.err_data_length);
            }

            // Checks the CRC over the whole input buffer. The caller gets a DataException and no
            // partly decoded data.
            if (!Hash.CheckCRC(inputData))
            {
                throw new DataException(Strings.protector.err_crc);
            }


            int i = 0;

            KeyProtector keyprot = null;
            if (useKeyProtector)
            {
                keyprot = new KeyProtector();

                keyprot.SetEncryptedData(keyData);
                // keyLen is an instance field, so each decryption overwrites the value the
                // previous call left.
                keyLen = keyprot.GetLength();
            }
            else
            {
                keyLen = keyData.Length;
            }

            i = 0;
            // j points at the first mask byte, which comes right after the 48-byte header, and it
            // moves forward by two for each decoded byte.
            int j = bth.Length;

            byte mask;
            byte encByte;
            byte keyChar;

            int keyOffset = 0;

            byte[] decoded = new byte[h.dataSize];
            while (i < h.dataSize)
            {
                mask = inputData[j];
                encByte = inputData[j + 1];

                encByte = (byte)(encByte ^ mask);

                // The key offset wraps in the same way as in Encryption, so the same key byte
                // lines up with each payload byte.
                if (keyOffset == keyLen)
                {
                    keyOffset = 0;
                }

                if (useKeyProtector)
                {
                    keyChar = keyprot.DecryptByte(keyOffset);
                }
                else
                {
                    keyChar = keyData[keyOffset];
                }

                keyOffset++;

                decoded[i] = (byte)(encByte ^ keyChar);

                i++;
                j += 2;
            }

            // Only the compression flag in the header is used here. The isCompressed setting on
            // this instance has no effect on this path.
            if (h.compression == 1)
            {
                try
                {
                    decoded = Compressor.Decompress(decoded);
                }
                catch (Exception)
                {
                    throw new DataException(Strings.protector.err_decompress);
                }
            }


            if (useFileId)
            {

                byte[] id = new byte[h.fileIdLength];

                // The ID is the first fileIdLength bytes of the decompressed payload. It relies on
                // the header value written by the encryptor.
                Array.Copy(decoded, 0, id, 0, (int)h.fileIdLength);
                string idstr = TypeConverter.BytesToString(id);

                // In passive mode the ID found in the data replaces fileId, which a caller can
                // then read through FileId.
                if (passiveFileId)
                {
                    fileId = new byte[id.Length];

                    i = 0;
                    foreach (byte bi in id)
                    {
                        fileId[i] = bi;
                        i++;
                    }

                    validKeyFile = true;
                }
                else
                {
                    // The comparison is done on strings built by TypeConverter.BytesToString, and
                    // validKeyFile records the result. A mismatch does not stop the data from
                    // being returned.
                    if (string.Compare(idstr, TypeConverter.BytesToString(fileId)) == 0)
                    {
                        validKeyFile = true;
                    }
                    else
                    {
                        validKeyFile = false;
                    }
                }

                // Skips the ID and the two CR LF bytes. With an ID of 4 bytes, the payload starts
                // at index 6.
                i = (int)h.fileIdLength + 2;
            }
            else
            {
                validKeyFile = true;
                i = 0;
            }

            // Without a file ID the whole decoded buffer is returned.
            byte[] rb = new byte[decoded.Length - i];

            Array.Copy(decoded, i, rb, 0, decoded.Length - i);

            if (decompressWithoutKey)
            {
                try
                {
                    // A second decompression step that runs after the ID has been removed. It is
                    // used only when DecompressWithoutKey was set.
                    rb = Compressor.Decompress(rb);
                }
                catch (Exception)
                {
                    throw new DataException(Strings.protector.err_decompress);
                }
            }


            return rb;
        }


        /**
		 * Single file
		 */
        public void Decryption(string inFileName, string outFileName, bool useKeyProtector)
        {
            byte[] data = Decryption(inFileName, useKeyProtector);

            FileStream mFileStream = null;
            BinaryWriter mStreamWriter = null;

            try
            {
                // FileMode.Create overwrites the output file. Any write failure is wrapped in an
                // IOException.
                mFileStream = new FileStream(outFileName, System.IO.FileMode.Create);
                mStreamWriter = new BinaryWriter(mFileStream);

                foreach (byte b in data)
                {
                    mStreamWriter.Write(b);
                }
            }
            catch (Exception ex)
            {
                throw new IOException(ex.Message);
            }
            finally
            {
                if (mStreamWriter != null)
                {
                    mStreamWriter.Close();
                }

                if (mFileStream != null)
                {
                    mFileStream.Close();
                }
            }
        }


        /**
			 * Single file decryption to MemoryStream
			 */
        public void Decryption(string inFileName, ref MemoryStream sout, bool useKeyProtector)
        {
            // The file is opened read-only and shared for reading, and it is closed in finally
            // whether the decryption succeeds or throws.
            FileStream fs = new FileStream(inFileName, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);

            try
            {
                Decryption(fs, ref sout, useKeyProtector);
            }
            finally
            {
                fs.Close();
            }
        }


        /**
		 * Single file decryption to MemoryStream
		 */
        public void Decryption(Stream inputData, ref MemoryStream sout, bool useKeyProtector)
        {
            MemoryStream sdec = new MemoryStream();

            if (inputData.Length < 50)
            {
                throw new DataException(Strings.protector.err_data_length);
            }

            // Unlike the byte array path, the CRC is checked first over all bytes except the last
            // two, and only after that is the header read.
            ushort crc = Hash.CountProtectorCRC(inputData, 0, inputData.Length - 2);

            inputData.Position = inputData.Length - 2;
            byte[] bb = new byte[2];
            // The stored CRC bytes are read into index 1 and then index 0, which reverses the
            // order Encryption wrote them in.
            inputData.Read(bb, 1, 1);
            inputData.Read(bb, 0, 1);

            ushort crcfile = BitConverter.ToUInt16(bb, 0);

            if (crcfile != crc)
            {
                throw new DataException(Strings.protector.err_crc);
            }

            // Moves back to the start, because the CRC step left the stream position at the end.
            inputData.Position = 0;

            byte[] bth = new byte[48];
            FileHeader h = new FileHeader();

            inputData.Read(bth, 0, bth.Length);
            // ReadHeader fills all twelve fields from the raw bytes, where FromBytes fills only
            // the first five.
            h = ReadHeader(bth);

            // Same exact-length rule as in DecryptionEx: dataSize * 2 + 48 + 2 must equal the
            // stream length.
            if (h.dataSize * 2 + bth.Length + 2 != inputData.Length)
            {
                throw new DataException(Strings.protector.err_data_length);
            }


            int i = 0;

            KeyProtector keyprot = null;
            if (useKeyProtector)
            {
                keyprot = new KeyProtector();

                keyprot.SetEncryptedData(keyData);
                keyLen = keyprot.GetLength();
            }
            else
            {
                keyLen = keyData.Length;
            }

            byte[] c = new byte[1];
            byte[] E = new byte[1];

            i = 0;
            int j = bth.Length;
            byte keyChar;

            int keyOffset = 0;
            MemoryStream mout = new MemoryStream();

            while (i < h.dataSize)
            {
                // The pairs are read one after another from the position right after the header,
                // the mask first and then the value.
                inputData.Read(c, 0, 1);
                inputData.Read(E, 0, 1);

                E[0] = (byte)(E[0] ^ c[0]);

                if (keyOffset == keyLen)
                {
                    keyOffset = 0;
                }

                if (useKeyProtector)
                {
                    keyChar = keyprot.DecryptByte(keyOffset);
                }
                else
                {
                    keyChar = keyData[keyOffset];
                }

                keyOffset++;

                mout.WriteByte((byte)(E[0] ^ keyChar));

                i++;
                j += 2;
            }

            mout.Position = 0;

            // This path decompresses only when both the header flag and this instance's
            // isCompressed are set. Otherwise the decoded bytes are passed on as they are.
            if (h.compression == 1 && isCompressed)
            {
                try
                {
                    sdec = Compressor.Decompress(mout);
                }
                catch (Exception)
                {
                    mout.Close();
                    sdec.Close();
                    throw new DataException(Strings.protector.err_decompress);
                }
            }
            else
            {
                sdec = mout;
            }

            sdec.Position = 0;

            if (useFileId)
            {
                byte[] id = new byte[h.fileIdLength];

                sdec.Read(id, 0, (int)h.fileIdLength);
                // Reads and discards the CR LF separator that follows the ID.
                sdec.ReadByte();
                sdec.ReadByte();
                string idstr = TypeConverter.BytesToString(id);

                if (passiveFileId)
                {
                    fileId = new byte[id.Length];

                    i = 0;
                    foreach (byte bi in id)
                    {
                        fileId[i] = bi;
                        i++;
                    }

                    validKeyFile = true;
                }
                else
                {
                    if (string.Compare(idstr, TypeConverter.BytesToString(fileId)) == 0)
                    {
                        validKeyFile = true;
                    }
                    else
                    {
                        validKeyFile = false;
                    }
                }
            }
            else
            {
                validKeyFile = true;
            }

            byte[] buf = new byte[255];
            int len;

            // Copies whatever is left after the ID into the caller's stream, in chunks of up to
            // 255 bytes, starting at that stream's current position. The caller's stream is not
            // closed.
            while ((len = sdec.Read(buf, 0, buf.Length)) != 0)
            {
                sout.Write(buf, 0, len);
            }

            sdec.Close();
            mout.Close();
        }


        /// <summary>
        /// Copies the bytes into unmanaged memory and marshals them into the struct. bth must hold
        /// at least Marshal.SizeOf(FileHeader) bytes, which is 48 for twelve uints.
        /// </summary>
        private static FileHeader ReadHeader(byte[] bth)
        {
            FileHeader h = new FileHeader();

            int size = Marshal.SizeOf(h);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(bth, 0, ptr, size);

            h = (FileHeader)Marshal.PtrToStructure(ptr, h.GetType());
            Marshal.FreeHGlobal(ptr);

            return h;
        }
    }
}
