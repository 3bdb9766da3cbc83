/*
 * Defines the contract shared by the key protection schemes: a subclass fills _encryptedKey
 * through Encrypt or SetEncryptedData, then returns plaintext bytes one index at a time through
 * DecryptByte.
 */
namespace Norvinia.Cryptography
{
    public abstract class IKeyProtector
    {
        /// <summary>
        /// Starts as an empty array, so reading EncryptedKey before any Encrypt or SetEncryptedData
        /// call gives an empty array instead of null.
        /// </summary>
        protected byte[] _encryptedKey = new byte[0];

        public byte[] EncryptedKey
        {
            get
            {
                return this._encryptedKey;
            }
            set
            {
                this._encryptedKey = value;
            }
        }

        protected IKeyProtector() : base()
        {
        }

        public abstract byte DecryptByte(int index);

        public abstract ushort Encrypt(byte[] data);

        public abstract int GetKeyLength();

        public abstract void SetEncryptedData(byte[] data);
    }
}
