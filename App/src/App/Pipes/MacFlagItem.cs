/*
 * Represents a 16-bit value and a one-byte flag as a fixed 3-byte element: bytes 0–1 hold _rmac
 * through ByteConverter, byte 2 holds the flag. It is parsed from an array at iStart or built from
 * values, and ToBytes writes the same layout back.
 */
using App.Resources;
using CommandArguments;
using System;

namespace App.Pipes
{
    public class MacFlagItem : Element
    {
        #region Member Variable

        private ushort _rmac;
        private byte _flag;

        #endregion

        #region Public

        public MacFlagItem(ushort rmac, byte flag)
        {
            _rmac = rmac;
            _flag = flag;
        }

        public MacFlagItem(byte[] byteArray, int iStart)
        {
            _rmac = ByteConverter.toBigEndian(BitConverter.GetBytes(BitConverter.ToUInt16(byteArray, iStart)));
            _flag = byteArray[iStart + 2];
        }

        public override int Size
        {
            get { return 3; }
        }

        public override string Describe
        {
            get
            {
                // Only a flag of exactly 1 selects the first wording; 0 and every other value
                // share the second.
                return StringTable.GetString2642() + _rmac.ToString() + StringTable.GetString2643()
                    + (_flag == 1 ? StringTable.GetString2645() : StringTable.GetString2644());
            }
        }

        // return byte stream
        public override byte[] ToBytes
        {
            get
            {
                byte[] data = new byte[Size];
                ByteConverter.toBigEndianByteArray(_rmac).CopyTo(data, 0);
                data[2] = _flag;
                return data;
            }
        }

        #endregion
    }
}
