/*
 * Holds one row of an array value as a 16-bit index plus the raw item bytes that follow it. Rows
 * built from received data split off the first two bytes as the index and keep the rest, while
 * rows built locally take the index and bytes directly. RowData hands back a fresh array of the
 * item bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Norvinia.Conversions;

namespace Norvinia.Data.Nms1
{
    public class NMSArrayRow
    {

        #region properties
        protected List<byte> _rowItems = new List<byte>();
        protected UInt16 _index;
        #endregion properties

        #region enc/dec
        public byte[] RowData
        {
            get
            {
                return _rowItems.ToArray();
            }
        }

        public UInt16 Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public int ItemByteCount
        {
            get { return _rowItems.Count; }
        }
        #endregion enc/dec
        #region init
        public NMSArrayRow(ReadOnlyCollection<byte> data)
        {
            init(data);
        }
        public NMSArrayRow(byte[] rowData)
        {
            ReadOnlyCollection<byte> rdData = new ReadOnlyCollection<byte>(rowData);
            init(rdData);
        }

        /// <summary>
        /// Input shorter than two bytes makes GetRange throw; exactly two bytes gives an index with
        /// zero items.
        /// </summary>
        private void init(ReadOnlyCollection<byte> data)
        {
            List<byte> tempdata = new List<byte>(data);
            _index = ByteConverter.FromNetData(tempdata.GetRange(0, 2).ToArray());

            _rowItems = tempdata.GetRange(2, tempdata.Count - 2);
        }
        #endregion

        #region ctors
        public NMSArrayRow( UInt16 index, byte[] data )
        {
            _index = index;
            _rowItems.AddRange(data); 
        }

        public NMSArrayRow(UInt16 index)
        {
            _index = index;
        }
        #endregion ctors
    }
}
