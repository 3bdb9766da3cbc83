/*
 * Wraps one protection scheme in a byte container that describes itself. Encrypt picks a scheme
 * from the given method, lets it build its payload, and puts a five-byte header in front: a check
 * byte that carries the method, two zero bytes and the payload length. SetEncryptedData reads that
 * header, checks it, creates the matching scheme and passes it the payload. GetLength and
 * DecryptByte forward to that scheme, so Encrypt or SetEncryptedData must run before them, and a
 * null argument to SetEncryptedData leaves the state unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Norvinia.Cryptography
{
    public class KeyProtector
    {
        private KeyProtectorMethods _algorithm;
        private IKeyProtector _keyProtector;
        public KeyProtector()
        {
        }
        public void SetEncryptedData(byte[] data)
        {
            if (data != null)
            {
                byte b = (byte)(data[0] >> 4);
                byte b2 = (byte)(data[0] & 15);
                // The high nibble must be the negation of the low nibble modulo 16, as Encrypt
                // writes it: low nibble 3 needs high nibble 13 (0xD3), since 13 + 3 = 16.
                if (((b + b2) & 15) != 0)
                {
                    throw new ArgumentException("Wrong single key storage format!");
                }
                _algorithm = (KeyProtectorMethods)b2;
                byte[] array = null;
                ushort num;
                byte[] array2 = new byte[]
                {
                    data[3],
                    data[4]
                };
                // Bytes 3 and 4 hold the payload length in BitConverter's byte order, the same
                // order Encrypt uses, and the payload starts at offset 5; bytes 1 and 2 are not
                // read.
                num = BitConverter.ToUInt16(array2, 0);
                array = new byte[(int)num];
                Array.Copy(data, 5, array, 0, (int)num);
                switch (_algorithm)
                {
                    case KeyProtectorMethods.DESAlgorithm:
                        _keyProtector = new KeyProtectorDES();
                        break;
                    case KeyProtectorMethods.SimpleAlgorithm:
                        _keyProtector = new KeyProtectorSimple();
                        break;
                    default:
                        throw new ArgumentException("Wrong single key storage format!");
                }
                _keyProtector.SetEncryptedData(array);
            }
        }
        public int GetLength()
        {
            return _keyProtector.GetKeyLength();
        }
        public byte DecryptByte(int index)
        {
            return _keyProtector.DecryptByte(index);
        }
        public byte[] Encrypt(KeyProtectorMethods algorithm, byte[] data)
        {
            byte[] array = null;
            byte[] array2 = new byte[5];
            ushort num;
            switch (algorithm)
            {
                case KeyProtectorMethods.DESAlgorithm:
                    _keyProtector = new KeyProtectorDES();
                    break;
                case KeyProtectorMethods.SimpleAlgorithm:
                    _keyProtector = new KeyProtectorSimple();
                    break;
                default:
                    throw new ArgumentException("Wrong single key storage format!");
            }
            num = _keyProtector.Encrypt(data);
            array = new byte[(int)num + array2.Length];
            // For a method value of 3, -3 shifted left by 4 becomes 0xD0 when cast to a byte, so
            // the check byte is 0xD3, which passes the nibble test in SetEncryptedData.
            array2[0] = (byte)(((byte)((int)(-(byte)algorithm) << 4) | ((byte)algorithm & 15)));
            array2[1] = 0;
            array2[2] = 0;
            array2[3] = BitConverter.GetBytes(num)[0];
            array2[4] = BitConverter.GetBytes(num)[1];
            array2.CopyTo(array, 0);
            _keyProtector.EncryptedKey.CopyTo(array, array2.Length);
            return array;
        }
    }
}
