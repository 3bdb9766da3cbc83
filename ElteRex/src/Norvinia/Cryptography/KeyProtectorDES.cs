using System;
using System.Security.Cryptography;

namespace Norvinia.Cryptography
{
	/// <summary>
	/// Алгоритм защиты ключей на основе DES
	/// </summary>
	public class KeyProtectorDES : IKeyProtector
	{
        /// <summary>
        /// Ключ шифрования DES
        /// </summary>
        public KeyProtectorData KPD
        {
            get { return _kpd; }
            set { _kpd = value; }
        }

		/// <summary>
		/// Ключ шифрования DES
		/// </summary>
		private KeyProtectorData _kpd;

		/// <summary>
		/// Текущий индекс
		/// </summary>
		private int _currentIndex = 0;


		/// <summary>
		/// Создание алгоритма с генерированием новых параметров
		/// </summary>
		public KeyProtectorDES()
		{
			//Получение параметров для шифрования
			DES DESalg = DES.Create();
			// DES keys and IVs are 8 bytes each, and the fixed offsets in Encrypt and
			// SetEncryptedData rely on that.
			_kpd.IV		= DESalg.IV;
			_kpd.key    = DESalg.Key;
		}

        /// <summary>
        /// Десифирование байта по его прядковому номеру
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public override byte DecryptByte(int index)
        {
            byte B = 0;
            //Если переходим на более ранний байт, нужно сделать повторное десифирование
            if (_currentIndex > index)
            {
                // The decrypt stream only moves forward, so reading an earlier byte restarts from
                // the first byte.
                StartDecrypt();
            }

            // _currentIndex is the index of the next byte to come from the stream.
            while (_currentIndex <= index)
            {
                B = GetNext();
                _currentIndex++;
            }
            return B;
        }

        /// <summary>
        /// Зашифровать ключ со значением <paramref name="data"/>
        /// </summary>
        /// <param name="data"></param>
        public override ushort Encrypt(byte[] data)
		{
			byte[] enrkey = Encrypt(data, _kpd.key, _kpd.IV);

			// The layout is key at 0–7, IV at 8–15, plain length at 16 and ciphertext from 17. For
			// example, a 16-byte key pads to 24 bytes, giving 41 in total.
			_encryptedKey = new byte[enrkey.Length + 17];
			_kpd.key.CopyTo(_encryptedKey, 0);
			_kpd.IV.CopyTo(_encryptedKey, 8);
			// The plain length is kept in one byte, so keys must be at most 255 bytes.
			_encryptedKey[16] = (byte)data.Length;
			Array.Copy(enrkey, 0, _encryptedKey, 17, enrkey.Length);
			return (ushort)(_encryptedKey.Length);
		}



		/// <summary>
		///  Получить следующий байт
		/// </summary>
		/// <returns></returns>
		public byte GetNext()
		{
			byte[] buffer = new byte[1];
			// Past the end of the plain data, Read yields no byte and 0 is returned.
			decStream.Read(buffer, 0, 1);
			return buffer[0];
		}

		System.IO.MemoryStream decmemoryStream = null;
		System.Security.Cryptography.CryptoStream decStream = null;
		/// <summary>
		///  Начать с нуля
		/// </summary>
		private void StartDecrypt()
		{
			//Сбросить потоки
			if (decmemoryStream != null)
				decmemoryStream.Close();
			if (decStream != null)
				decStream.Close();
			_currentIndex = 0;


			// After SetEncryptedData this array holds only ciphertext, with the 17-byte prefix
			// already stripped.
			decmemoryStream = new System.IO.MemoryStream(_encryptedKey);
			DES alg = DES.Create();
			decStream = new CryptoStream(decmemoryStream,
								alg.CreateDecryptor(_kpd.key, _kpd.IV),
								CryptoStreamMode.Read);
		}

        /// <summary>
        /// Получить длину ключа
        /// </summary>
        /// <returns></returns>
        public override int GetKeyLength()
        {
            // This comes from the stored length byte, not the ciphertext length, which includes
            // padding.
            return _kpd.length;
        }


							/// <summary>
							/// Зашифровать данные массива соответственно ключу и ключу инициализации
							/// </summary>
							/// <param name="data"></param>
							/// <param name="Key"></param>
							/// <param name="IV"></param>
							/// <returns></returns>
							public static byte[] Encrypt(byte[] data, byte[] Key, byte[] IV)
							{
								try
								{
									System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();

									DES alg = DES.Create();
									CryptoStream cryptStream = new CryptoStream(memoryStream,
														alg.CreateEncryptor(Key, IV),
														CryptoStreamMode.Write);
									cryptStream.Write(data, 0, data.Length);
									// This writes the padded final block; without it ToArray would
									// lack the last block.
									cryptStream.FlushFinalBlock();

									byte[] key = memoryStream.ToArray();
									cryptStream.Close();
									memoryStream.Close();

									return key;
								}
								catch (CryptographicException ex)
								{
									Console.WriteLine("A Cryptographic error occurred: {0}", ex.Message);
									return null;
								}
							}

		/// <summary>
		/// Задать зашифрованные параметры
		/// </summary>
		/// <param name="data"></param>
		public override void SetEncryptedData(byte[] data)
		{
			_kpd.key = new byte[8];
			Array.Copy(data, 0, _kpd.key, 0, 8);


			_kpd.IV = new byte[8];
			Array.Copy(data, 8, _kpd.IV, 0, 8);

			_kpd.length = data[16];

			_encryptedKey = new byte[data.Length - 17];
			Array.Copy(data, 17, _encryptedKey, 0, data.Length - 17);

			//Объявление данных
			StartDecrypt();
		}

    }
}
