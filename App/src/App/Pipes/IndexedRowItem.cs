/*
 * Serializes a row for sending as a header and the row's own bytes: an id byte, a 16-bit index,
 * then the row bytes, so a 5-byte row gives 8 bytes. The index is copied from row.index at
 * construction, so setting Index afterwards changes only the header; derived types reuse _row for
 * other layouts.
 */
using CommandArguments;
using System;

namespace App.Pipes
{
    public class IndexedRowItem : Field
    {
        #region Member Variable

        private byte _id;
        protected Row _row;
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

        public IndexedRowItem(byte id, Row row) : base(Field.FieldKind.NONE, null, ""){
            _id = id;
            _index = row.index;
            _row = row;
        }

        public override string GetString()
        {
            return $"ID={_id},Index={_index}";
        }

        public override void setString(string szString)
        {
            throw new NotSupportedException();
        }

        // return byte stream
        public override byte[] GetSendData()
        {
            byte[] data = new byte[3 + _row.GetSendData().Length];
            data[0] = _id;
            ByteConverter.toBigEndianByteArray(_index).CopyTo(data, 1);
            _row.GetSendData().CopyTo(data, 3);
            return data;
        }
        #endregion
    }

}
