/*
 * Hides a key with fixed XOR masks and interleaving while keeping its length: even slots hold the
 * data read from its end XOR 101, odd slots hold the data read from its start XOR 54, and
 * DecryptByte undoes this for each index.
 */
using System;

namespace Norvinia.Cryptography
{
    public class KeyProtectorSimple : IKeyProtector
    {
        public override void SetEncryptedData(byte[] data)
        {
            this._encryptedKey = new byte[(int)data.Length];
            Array.Copy(data, this._encryptedKey, (int)data.Length);
        }

        public override byte DecryptByte(int index)
        {
            // Data abcd encrypts to slots d, a, c, b (each masked); index 1 reads slot 3, index 2
            // reads slot 2*(3-2) = 2, and index 3 reads slot 0.
            if (index >= (int)this._encryptedKey.Length / 2)
            {
                return (byte)(this._encryptedKey[2 * ((int)this._encryptedKey.Length - 1 - index)] ^ 101);
            }
            return (byte)(this._encryptedKey[2 * index + 1] ^ 54);
        }

        public override ushort Encrypt(byte[] data)
        {
            this._encryptedKey = new byte[(int)data.Length];
            int count = 0;
            int backwards = (int)data.Length - 1;
            for (int i = 0; i < (int)data.Length; i += 2)
            {
                this._encryptedKey[i] = (byte)(data[backwards] ^ 101);
                if (i < (int)data.Length - 1)
                {
                    this._encryptedKey[i + 1] = (byte)(data[count] ^ 54);
                }
                backwards--;
                count++;
            }
            return (ushort)this._encryptedKey.Length;
        }

        public override int GetKeyLength()
        {
            return (int)this._encryptedKey.Length;
        }
    }
}
