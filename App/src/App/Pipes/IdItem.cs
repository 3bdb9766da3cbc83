/*
 * Carries a single id byte as a one-byte payload, for commands that take no further arguments; its
 * text form is "ID=" plus the decimal value, and string input is rejected.
 */
using CommandArguments;
using System;

namespace App.Pipes
{
    public class IdItem : Field
    {
        #region Member Variable

        private byte _id;

        #endregion

        #region Public

        public IdItem(byte id):base(Field.FieldKind.NONE, null, "")
        {
            _id = id;
        }

        public override string GetString()
        {
            return $"ID={_id}";
        }
        public override void setString(string szString)
        {
            throw new NotSupportedException();
        }

        // return byte stream
        public override byte[] GetSendData()
        {
            byte[] data = new byte[1 ];
            data[0] = _id;
            return data;
        }
        #endregion
    }
}
