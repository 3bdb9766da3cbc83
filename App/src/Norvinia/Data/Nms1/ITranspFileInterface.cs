using System;
using System.Collections.Generic;
using System.IO;
using Norvinia.Cryptography;
using Norvinia.Conversions;
using Norvinia.IO;

namespace Norvinia.Data.Nms1
{
    public abstract class ITranspFileInterface {
        public enum TranspFileType {
            Config,
            ChannelList
        }

        protected string _fileName = String.Empty;
        protected MemoryStream _memoryStream;
        protected bool _isEncrypted = true;
        protected TranspFileType _fileType;

        public bool IsEncrypted {
            get { return _isEncrypted; }
            set { _isEncrypted = value; }
        }

        public string TransportFileName {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public TranspFileType FileType {
            get { return _fileType; }
            set { _fileType = value; }
        }

        public abstract void AddNmsValue(String nmsId, List<byte> nmsValue, String name);
        public abstract void AddNmsValue(String nmsId, String nmsValue, String name);
        public abstract void CreateBegin(bool isLegacyFormat);
        public abstract void CreateEnd();
        public abstract Dictionary<string, string> GetNmsIdList();
        public abstract void Load();
        public abstract DataFileInfo GetFileInfo();
        public abstract string GetNmsValue(string nmsId);

        protected void Encrypt(String key) {
            Protector p = new Protector();
            p.IsDataCompressed = true;
            p.UseFileId = false;
            p.KeyBytes = TypeConverter.GetBytesFromHexString(key);
            p.Encryption(_memoryStream, _fileName,true);
        }

        /// <summary>
        /// Decrypts the encrypted file '_fileName' and
        /// returns the result as a string.
        /// </summary>
        protected String Decrypt(String key)
        {
            String data = string.Empty;
            Protector p = new Protector();
            p.UseFileId = false;
            p.KeyBytes = TypeConverter.GetBytesFromHexString(key);
            byte[] decr_data = p.Decryption(_fileName, true);
            data = TypeConverter.BytesToString(decr_data);
            return data;
        }

    }
}
