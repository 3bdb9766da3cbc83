/*
 * Derives a keystream and XORs it with the data, so the same code path both encrypts and decrypts.
 * Starting a message builds a per-message nonce: the message counter is XORed into the IV and the
 * result is AES-encrypted under the aux key for that direction. Each 16-byte block then gets its
 * keystream by XORing the block index into that nonce and encrypting under the secret key. The
 * secret key and the right aux key must be set, and StartMsg called, before the Bytes methods; the
 * block index carries across Bytes calls until the next StartMsg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Norvinia.Cryptography
{
	public class AesCtrCrypt
	{
		private const int _NBITS = 128;
		private const int _BLOCK_SIZE_BITS = 128;
		private const int _NMCBITS = 32;
		private const int _NBYTES = 16;

		private byte[] _msgNonce = new byte[_NBYTES];
		private byte[] _IV = new byte[_NBYTES];
		private byte[] _decryptAuxKey;
		private byte[] _encryptAuxKey;
		private uint _msgCounter;

		private byte[] _aesCryptoKey;
		/// <summary>
		/// Index of the next keystream block in the current message; each StartMsg resets it to
		/// zero, and it advances once per 16 bytes consumed.
		/// </summary>
		private int _blockCount;
		private RijndaelManaged _aesCipher;

		private readonly byte[] CRYPT_STATIC_DATA = new byte[] {
			0x63, 0x7C, 0x77, 0x7B, 0xF2, 0x6B, 0x6F, 0xC5,
			0x30, 0x01, 0x67, 0x2B, 0xFE, 0xD7, 0xAB, 0x76
		};

		public AesCtrCrypt()
		{
			_aesCipher = new RijndaelManaged();
			_aesCipher.BlockSize = _BLOCK_SIZE_BITS;
			_aesCipher.KeySize = _NBITS;
			// The cipher only ever transforms single 16-byte blocks with no padding; counters and
			// nonces are combined by hand in MakeNonce and DoCtrAlgorithm.
			_aesCipher.Mode = CipherMode.ECB;
			_aesCipher.Padding = PaddingMode.None;
			SetIV(CRYPT_STATIC_DATA);
		}

		public void SetSecretKey(byte[] key)
		{
			// A key shorter than 16 bytes is zero-padded and a longer one is cut to 16 bytes; both
			// aux key setters follow the same rule.
			_aesCryptoKey = new byte[_NBYTES];
			for (int i = 0; i < key.Length && i < _aesCryptoKey.Length; i++)
			{
				_aesCryptoKey[i] = key[i];
			}
		}

		public void SetIV(byte[] iv)
		{
			// Copies into the existing buffer without clearing it, so an IV shorter than 16 bytes
			// keeps the old tail bytes.
			for (int i = 0; i < iv.Length && i < _IV.Length; i++)
			{
				_IV[i] = iv[i];
			}
		}

		public void SetDecryptAuxKey(byte[] key)
		{
			_decryptAuxKey = new byte[_NBYTES];
			for (int i = 0; i < key.Length && i < _decryptAuxKey.Length; i++)
			{
				_decryptAuxKey[i] = key[i];
			}
		}

		public void SetEncryptAuxKey(byte[] key)
		{
			_encryptAuxKey = new byte[_NBYTES];
			for (int i = 0; i < key.Length && i < _encryptAuxKey.Length; i++)
			{
				_encryptAuxKey[i] = key[i];
			}
		}

		public void SetBothKeys(byte[] key, byte[] IV)
		{
			SetSecretKey(key);
			SetIV(IV);
		}

		public void GenRandomKeys(out byte[] key, out byte[] IV)
		{
			var aes128 = new RijndaelManaged();
			aes128.BlockSize = _BLOCK_SIZE_BITS;
			aes128.KeySize = _NBITS;
			aes128.Mode = CipherMode.ECB;
			aes128.Padding = PaddingMode.None;
			// The fresh random key and IV are only returned, not installed; pass them to
			// SetBothKeys to use them.
			aes128.GenerateKey();
			aes128.GenerateIV();
			key = aes128.Key;
			IV = aes128.IV;
		}

		public void DecryptStartMsg(uint messageCounter)
		{
			_msgCounter = messageCounter;
			_blockCount = 0;
			MakeMsgNonce(_decryptAuxKey);
		}

		public int DecryptBytes(byte[] cipherTextBytes, int cipherTextByteCount,
								out byte[] plainTextBytes)
		{
			return DoCtrAlgorithm(cipherTextBytes, cipherTextByteCount, out plainTextBytes);
		}

		public void DecryptEndMsg()
		{
		}

		public int DecryptMsg(uint msgCounter, byte[] cipherTextBytes, out byte[] plainTextBytes)
		{
			DecryptStartMsg(msgCounter);
			int ret = DecryptBytes(cipherTextBytes, cipherTextBytes.Length, out plainTextBytes);
			DecryptEndMsg();
			return ret;
		}

		public void EncryptStartMsg(uint messageCounter)
		{
			_msgCounter = messageCounter;
			_blockCount = 0;
			MakeMsgNonce(_encryptAuxKey);
		}

		public int EncryptBytes(byte[] plainTextBytes, int plainTextByteCount, out byte[] cipherBytes)
		{
			return DoCtrAlgorithm(plainTextBytes, plainTextByteCount, out cipherBytes);
		}

		private int DoCtrAlgorithm(byte[] plainTextBuf, int inBytesCount, out byte[] cipherTextBuf)
		{
			List<byte> cipherTextList = new List<byte>();
			byte[] blockNonce = new byte[_NBYTES];
			int n = 0;
			// Each pass consumes a whole 16-byte keystream block even when fewer input bytes
			// remain. For chunked calls to match a one-shot call, every chunk except the last must
			// therefore be a multiple of 16. For example, 20 bytes use blocks 0 and 1, leave
			// _blockCount at 2 and drop the last 12 keystream bytes.
			while (n < inBytesCount)
			{
				MakeBlockNonce((uint)_blockCount, out blockNonce);
				_blockCount += 1;

				foreach (byte val in blockNonce)
				{
					if (n < inBytesCount)
					{
						cipherTextList.Add((byte)(plainTextBuf[n] ^ val));
					}
					// n keeps counting past the end of the input so the outer loop can stop; the
					// returned count equals inBytesCount.
					n += 1;
				}
			}
			cipherTextBuf = cipherTextList.ToArray();
			return cipherTextList.Count;
		}

		public void EncryptEndMsg()
		{
		}

		public int EncryptMsg(uint msgCounter, byte[] plainTextBytes, out byte[] cipherBytes)
		{
			EncryptStartMsg(msgCounter);
			int ret = EncryptBytes(plainTextBytes, plainTextBytes.Length, out cipherBytes);
			EncryptEndMsg();
			return ret;
		}

		private void MakeMsgNonce(byte[] auxKey)
		{
			MakeNonce(_msgCounter, auxKey, _IV, out _msgNonce);
		}

		private void MakeBlockNonce(uint blockCounter, out byte[] blockNonce)
		{
			MakeNonce(blockCounter, _aesCryptoKey, _msgNonce, out blockNonce);
		}

		private void MakeNonce(uint counter, byte[] key, byte[] pseudoRandomData, out byte[] outData)
		{
			outData = new byte[_NBYTES];
			byte i = 0;
			byte[] data = new byte[_NBYTES];
			byte[] counterBytes = new byte[4];
			// BitConverter gives the counter in machine byte order, and those four bytes repeat
			// across the block. So counter 1 on a little-endian machine flips the low bit of bytes
			// 0, 4, 8 and 12.
			counterBytes = BitConverter.GetBytes(counter);
			for (i = 0; i < _NBYTES; i++)
			{
				data[i] = (byte)(pseudoRandomData[i] ^ counterBytes[i % 4]);
			}

			DoAesEncrypt(data, key, null, out outData);
		}

		private void DoAesEncrypt(byte[] inBuffer, byte[] key, byte[] IV, out byte[] outBuffer)
		{
			outBuffer = null;
			// The input here is always one 16-byte block, so the unpadded transform yields exactly
			// 16 output bytes.
			ICryptoTransform encrypt = _aesCipher.CreateEncryptor(key, IV);
			using (MemoryStream ms = new MemoryStream())
			{
				using (CryptoStream encStream = new CryptoStream(ms, encrypt, CryptoStreamMode.Write))
				{
					encStream.Write(inBuffer, 0, inBuffer.Length);
					encStream.FlushFinalBlock();
					// The buffer is read after FlushFinalBlock, so the encrypted block is already
					// in the stream.
					outBuffer = ms.ToArray();
				}
			}
		}
	}
}
