/*
 * Protects a key by DES-encrypting it under a key and IV made for each instance, then stores that
 * key, the IV, the plaintext length and the ciphertext together. SetEncryptedData splits such a
 * payload and opens a decrypting stream over the ciphertext. DecryptByte reads that stream forward
 * and reopens it through Reset when an earlier index is asked for, so reading bytes in order costs
 * least.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Norvinia.Cryptography
{
    public class KeyProtectorDES : IKeyProtector
    {
        private KeyProtectorData _kpd = default(KeyProtectorData);

        public KeyProtectorData KPD
        {
            get
            {
                return this._kpd;
            }
            set
            {
                this._kpd = value;
            }
        }

        private int position;
        private MemoryStream _msDecrypt;
        private CryptoStream _csDecrypt;

        public KeyProtectorDES() : base()
        {
            // A new provider supplies a random key and IV, so each instance encrypts differently
            // until SetEncryptedData replaces them.
            DESCryptoServiceProvider dESCryptoServiceProvider = new DESCryptoServiceProvider();
            this._kpd.IV = dESCryptoServiceProvider.IV;
            this._kpd.key = dESCryptoServiceProvider.Key;
        }

        public override byte DecryptByte(int index)
        {
            byte next = (byte)0;
            // position counts the bytes read so far; after index 2 is read it is 3, so a request
            // for index 1 resets the stream and reads two bytes from the start.
            if (this.position > index)
            {
                this.Reset();
            }
            while (this.position <= index)
            {
                next = this.GetNext();
                this.position++;
            }
            return next;
        }

        public override ushort Encrypt(byte[] data)
        {
            byte[] dataEncrypted = KeyProtectorDES.Encrypt(data, this._kpd.key, this._kpd.IV);
            // Key at 0-7, IV at 8-15, plaintext length at 16 (kept only modulo 256 by the byte
            // cast), ciphertext from 17; 20 plaintext bytes pad to 24 under the default PKCS7
            // padding, giving 41 bytes.
            this._encryptedKey = new byte[(int)dataEncrypted.Length + 17];
            this._kpd.key.CopyTo(this._encryptedKey, 0);
            this._kpd.IV.CopyTo(this._encryptedKey, 8);
            this._encryptedKey[16] = (byte)((int)data.Length);
            Array.Copy(dataEncrypted, 0, this._encryptedKey, 17, (int)dataEncrypted.Length);
            return (ushort)this._encryptedKey.Length;
        }

        public byte GetNext()
        {
            byte[] databyte = new byte[1];
            // At the end of the stream Read returns 0 and leaves the buffer untouched, so the
            // method returns 0.
            this._csDecrypt.Read(databyte, 0, 1);
            return databyte[0];
        }

        private void Reset()
        {
            if (this._msDecrypt != null)
            {
                this._msDecrypt.Close();
            }
            if (this._csDecrypt != null)
            {
                this._csDecrypt.Close();
            }
            this.position = 0;
            this._msDecrypt = new MemoryStream(this._encryptedKey);
            this._csDecrypt = new CryptoStream(this._msDecrypt, (new DESCryptoServiceProvider()).CreateDecryptor(this._kpd.key, this._kpd.IV), CryptoStreamMode.Read);
        }

        public override int GetKeyLength()
        {
            return this._kpd.length;
        }

        public static byte[] Encrypt(byte[] data, byte[] Key, byte[] IV)
        {
            byte[] byteEncrypted;
            try
            {
                // FlushFinalBlock writes the padded last block before ToArray copies the output;
                // on a CryptographicException the method prints the message and returns null.
                MemoryStream msEncrypt = new MemoryStream();
                CryptoStream csEncrypt = new CryptoStream(msEncrypt, (new DESCryptoServiceProvider()).CreateEncryptor(Key, IV), CryptoStreamMode.Write);
                csEncrypt.Write(data, 0, (int)data.Length);
                csEncrypt.FlushFinalBlock();
                byteEncrypted = msEncrypt.ToArray();
                csEncrypt.Close();
                msEncrypt.Close();
                return byteEncrypted;
            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("A Cryptographic error occurred: {0}", ex.Message);
            }
            return null;
        }

        public override void SetEncryptedData(byte[] data)
        {
            // Reverses the layout that Encrypt writes, then Reset rewinds the decrypt stream so
            // the next DecryptByte starts at byte 0.
            this._kpd.key = new byte[8];
            Array.Copy(data, 0, this._kpd.key, 0, 8);
            this._kpd.IV = new byte[8];
            Array.Copy(data, 8, this._kpd.IV, 0, 8);
            this._kpd.length = (int)data[16];
            this._encryptedKey = new byte[(int)data.Length - 17];
            Array.Copy(data, 17, this._encryptedKey, 0, (int)data.Length - 17);
            this.Reset();
        }
    }
}
