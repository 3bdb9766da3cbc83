/*
 * Serializes a row for sending as the Id byte followed directly by the row's own bytes, with no
 * index field, so a 5-byte row gives 6 bytes.
 */
using App.Pipes;
using CommandArguments;

namespace App.Messages.Requests
{
    public class CompactRowItem : IndexedRowItem
    {
        #region Public

        public CompactRowItem(byte id, Row row) : base(id, row)
        {
        }

        public override byte[] GetSendData()
        {
            byte[] data = new byte[1 + _row.GetSendData().Length];
            data[0] = this.Id;
            _row.GetSendData().CopyTo(data, 1);
            return data;
        }
        #endregion
    }
}
