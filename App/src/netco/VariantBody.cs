using System.Text;


namespace netco
{
    /// <summary>
    /// Class VariantBody is an object class holding data body of received or to be send HTTP Request.
    /// It can be either text or binary. If text then the body encoding is UTF-8
    /// </summary>
    public class VariantBody
    {
        public bool IsBinary = true;
        public bool IsUTF8 = false; // In text mode if UTF-8 YES (expected form NETCO programs)


        private byte[] _bodyBytes;

        /// <summary>
        /// Leaves the bytes null, so GetLength gives 0 but the text getters throw, because decoding
        /// a null array fails.
        /// </summary>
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


        public string GetText()
        {
            return GetUTF8Text();
        }

        public string GetUTF8Text()
        {
            // Always decodes as UTF-8, even in binary mode. Invalid sequences become replacement
            // characters.
            return System.Text.Encoding.UTF8.GetString(_bodyBytes);
        }

        public string GetASCIIText()
        {
            return System.Text.Encoding.ASCII.GetString(_bodyBytes);
        }

        public void SetText(string textBody)
        {
            IsBinary = false;
            _bodyBytes = System.Text.Encoding.UTF8.GetBytes(textBody);
        }

        public byte[] GetBin()
        {
            return _bodyBytes;
        }

        public void SetBin(byte[] newBodyData)
        {
            IsBinary = true;
            // Stores the caller's array without copying, so later changes to that array alter this
            // body.
            _bodyBytes = newBodyData;
        }


        public int GetLength()
        {
            if (_bodyBytes != null) return _bodyBytes.Length;
            else return 0;
        }

        public override int GetHashCode()
        {
            if (_bodyBytes == null) return 0;
            // Uses the array's reference hash, so two bodies with equal bytes usually hash
            // differently.
            return _bodyBytes.GetHashCode();
        }
    }



}
