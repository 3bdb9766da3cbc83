using System;
using System.IO;

namespace Norvinia.Cryptography
{
    /// <summary>
    /// Checksums of the Protector file format and of NMS frames: CRC-16/CCITT (polynomial 0x1021, start 0xFFFF).
    /// The Protector format stores it after the data in two bytes, high byte first. The product's own algorithms
    /// are not in the sources; host and stand-ins share this one.
    /// </summary>
    public static class Hash
    {
        static ushort Step(ushort crc, byte b)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            return crc;
        }

        public static ushort CountProtectorCRC(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
                crc = Step(crc, b);
            return crc;
        }

        /// <summary>CRC of count bytes of the stream from offset on; the stream position is moved.</summary>
        public static ushort CountProtectorCRC(Stream data, long offset, long count)
        {
            ushort crc = 0xFFFF;
            data.Position = offset;
            for (long i = 0; i < count; i++)
            {
                int b = data.ReadByte();
                if (b < 0)
                    break;
                crc = Step(crc, (byte)b);
            }
            return crc;
        }

        /// <summary>True when the last two bytes (high byte first) hold the CRC of the bytes before them.</summary>
        public static bool CheckCRC(byte[] data)
        {
            if (data == null || data.Length < 2)
                return false;
            ushort crc = 0xFFFF;
            for (int i = 0; i < data.Length - 2; i++)
                crc = Step(crc, data[i]);
            return crc == (ushort)((data[data.Length - 2] << 8) | data[data.Length - 1]);
        }

        /// <summary>16-bit checksum of an NMS frame's content.</summary>
        public static ushort CountNMSCRC(byte[] data)
        {
            return CountProtectorCRC(data);
        }
    }
}
