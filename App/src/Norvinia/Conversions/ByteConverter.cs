namespace Norvinia.Conversions
{
    /// <summary>
    /// Conversions between numbers and their network-order (big-endian) bytes.
    /// </summary>
    public static class ByteConverter
    {
        public static ushort FromNetData(this byte[] data)
        {
            return (ushort)((data[0] << 8) | data[1]);
        }

        public static short FromNetDataInt16(this byte[] data)
        {
            return (short)FromNetData(data);
        }

        public static uint FromNetDataUInt32(this byte[] data)
        {
            return ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];
        }

        public static int FromNetDataInt32(this byte[] data)
        {
            return (int)FromNetDataUInt32(data);
        }

        public static byte[] ToNetData(this ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        public static byte[] ToNetData(this short value)
        {
            return ToNetData((ushort)value);
        }

        public static byte[] ToNetData(this uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static byte[] ToNetData(this int value)
        {
            return ToNetData((uint)value);
        }

        /// <summary>The two bytes in the other order.</summary>
        public static byte[] Swap(this byte[] data)
        {
            return new byte[] { data[1], data[0] };
        }

        /// <summary>The four bytes in the other order.</summary>
        public static byte[] Swap4(this byte[] data)
        {
            return new byte[] { data[3], data[2], data[1], data[0] };
        }
    }
}
