using System;

namespace FenvaNo.BodyHandler
{
    /// <summary>
    /// Class represents a body part of the Protocol: all kind of protocol implementations may be mapped to this.
    /// </summary>
    public class VariantBody
    {
        public bool IsUTF8 = false;
        /// <summary>
        /// True if the body is in binar form, false if it is text based.
        /// </summary>
        public bool IsBinary = true;

        private byte[] _binaryData;

        public VariantBody()
        {
        }

        public VariantBody(byte[] binData)
        {
            SetBin(binData);
        }

        public VariantBody(string textData)
        {
            SetText(textData);
        }

        /// <summary>
        /// Retrieves the body as text, decoded as UTF-8.
        /// </summary>
        public String GetText()
        {
            return GetUTF8Text();
        }

        /// <summary>
        /// Retrieves the body as UTF-8 text.
        /// </summary>
        public String GetUTF8Text()
        {
            // The parameterless constructor leaves the data null, and decoding null throws
            // ArgumentNullException, so set a body first.
            return System.Text.Encoding.UTF8.GetString(_binaryData);
        }

        /// <summary>
        /// Retrieves the body as ASCII text.
        /// </summary>
        public String GetASCIIText()
        {
            // Text from SetText is stored as UTF-8, so "é" becomes two bytes and ASCII decoding
            // gives "??".
            return System.Text.Encoding.ASCII.GetString(_binaryData);
        }

        public void SetText(string textBody)
        {
            IsBinary = false;
            _binaryData = System.Text.Encoding.UTF8.GetBytes(textBody);
        }

        public byte[] GetBin()
        {
            return _binaryData;
        }

        public void SetBin(byte[] newBodyData)
        {
            IsBinary = true;
            // The caller's array is kept, not copied, so later changes to it show in this body.
            _binaryData = newBodyData;
        }

        public int GetLength()
        {
            // A body never set reports length 0.
            if (_binaryData != null)
                return _binaryData.Length;
            return 0;
        }

        public override int GetHashCode()
        {
            if (_binaryData == null) return 0;
            // Arrays hash by reference, so two bodies with equal bytes usually get different hash
            // codes.
            return _binaryData.GetHashCode();
        }
    }
}
