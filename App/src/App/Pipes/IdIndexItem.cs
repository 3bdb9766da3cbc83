/*
 * Holds a one-byte id and a 16-bit index and serializes them as a fixed 3-byte payload: the id,
 * then the index in the byte order ByteConverter.toBigEndianByteArray gives. It can be built from
 * values or parsed from bytes 0–2 of an array, and setting it from a string is not supported.
 */
using System;
using CommandArguments;

namespace App.Pipes
{
    public class IdIndexItem : Field
    {
        #region Member Variable

        private byte _id;
        private UInt16 _index;

        #endregion

        #region Public

        public byte Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public UInt16 Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public IdIndexItem(byte id, UInt16 index) : base(Field.FieldKind.NONE, null, "")
        {
            _id = id;
            _index = index;
        }

        public override void setString(string szString)
        {
            throw new NotSupportedException();
        }

        public IdIndexItem(byte[] byteArray) : base(Field.FieldKind.NONE, null, "")
        {
            _id = byteArray[0];
            // Needs at least 3 bytes; bytes 1–2 are read in machine order and passed through
            // ByteConverter.toBigEndian.
            _index = ByteConverter.toBigEndian(BitConverter.GetBytes(BitConverter.ToUInt16(byteArray, 1)));
        }

        public override string GetString()
        {
            return $"ID={_id},Index={_index}";
        }

        // return byte stream
        public override byte[] GetSendData()
        {
            byte[] data = new byte[3];
            data[0] = _id;
            ByteConverter.toBigEndianByteArray(_index).CopyTo(data, 1);
            return data;
        }
        #endregion
    }
}
