namespace Norvinia.Conversions
{
    /// <summary>
    /// Conversions between numbers and their network-order (big-endian) bytes.
    /// </summary>
    public static class ByteConverter
    {
        public static ushort FromNetData(byte[] data)
        {
            return (ushort)((data[0] << 8) | data[1]);
        }

        public static byte[] ToNetData(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }
    }
}
