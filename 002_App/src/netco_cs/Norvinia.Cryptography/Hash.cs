namespace Norvinia.Cryptography
{
    public static class Hash
    {
        /// <summary>
        /// 16-bit checksum of an NMS frame's content (CRC-16/CCITT-FALSE: poly 0x1021, init 0xFFFF).
        /// The original algorithm is not in the sources; host and device stand-in share this one.
        /// </summary>
        public static ushort CountNMSCRC(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
