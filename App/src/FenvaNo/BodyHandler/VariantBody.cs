/*
 * Holds a message body as a byte array, with a flag telling whether it was set as raw bytes or as
 * text. Text is stored as UTF-8 bytes. The getters decode those bytes when called and return "" or
 * 0 when no body is set.
 */
using System.Text;

namespace FenvaNo.BodyHandler
{    
    /// <summary>
    /// Handle various kinds of data that maintain their encoding
    /// Create one with properties from another
    /// </summary>
    public class VariantBody
    {
        /// <summary>
        /// Stays true until SetText runs, so the parameterless constructor gives an empty body
        /// flagged as binary.
        /// </summary>
        public bool IsBinary = true;
        public bool IsUTF8;
        private byte[]? Body;

        public VariantBody()
        {
        }

        public VariantBody(byte[] binData)
        {
            this.SetBin(binData);
        }

        public VariantBody(string textData)
        {
            this.SetText(textData);
        }

        public string GetText()
        {
            return this.GetUTF8Text();
        }

        public string GetUTF8Text()
        {
            if (this.Body is not null)
            {
                return Encoding.UTF8.GetString(this.Body);
            }

            return "";
        }

        /// <summary>
        /// Bytes above 127 decode to '?', so non-ASCII UTF-8 text is lost.
        /// </summary>
        public string GetASCIIText()
        {
            if (this.Body is not null)
            {
                return Encoding.ASCII.GetString(this.Body);
            }

            return "";
        }

        public void SetText(string textBody)
        {
            this.IsBinary = false;
            this.Body = Encoding.UTF8.GetBytes(textBody);
        }

        /// <summary>
        /// Returns the stored array itself, so changes to it alter this body. It is null if no body
        /// was ever set.
        /// </summary>
        public byte[]? GetBin()
        {
            return this.Body;
        }

        public void SetBin(byte[] newBodyData)
        {
            this.IsBinary = true;
            this.Body = newBodyData;
        }

        public int GetLength()
        {
            if (this.Body != null)
            {
                return this.Body.Length;
            }

            return 0;
        }
      
        /// <summary>
        /// Uses the array's identity hash, so two bodies that hold equal bytes in separate arrays
        /// usually hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Body == null)
            {
                return 0;
            }

            return this.Body.GetHashCode();
        }      
    }
}
