/*
 * Shows raw bytes as text: the fixed prefix, then each byte in decimal after a space, so {10, 255}
 * gives "Data=0x  10 255".
 */
using App.Pipes;

namespace App.Messages.Requests
{
    public class RawTextItem : RawItem
    {
        #region Public

        public RawTextItem(byte[] byteArray, int iStart) : base(byteArray, iStart)
        {
        }

        // return a string presented byte stream.
        public override string Describe
        {
            get
            {
                string szData = "Data=0x ";
                foreach (byte b in _byteList)
                    szData = szData + " " + b.ToString();
                return szData;
            }
        }
        #endregion
    }
}
