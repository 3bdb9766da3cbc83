using System;
using System.Net;


namespace netco
{
    /// <summary>
    /// Class ReqHandlerCtx is adding some needed info like request counter to HttpListenerContext.
    /// ALso used for carrying parsed IchRequest around in multithreaded service
    /// </summary>
    public class ReqHandlerCtx
    {
        public HttpListenerContext context;

        public int reqCount;

        public DateTime dtStart;

        private VariantBody _vbody;

        // Parsed IchRequest object can be placed here to move between threads more easily
        public IchRequest ichReq;

        public ReqHandlerCtx(HttpListenerContext _context, int _reqCount)
        {
            ichReq = null;
            // Local clock time, taken when this object is constructed.
            dtStart = DateTime.Now;
            context = _context;
            reqCount = _reqCount;
        }

        // Calls to bodyVariant
        public VariantBody GetVariantBody() { return _vbody; }

        public void SetVariantBody(VariantBody vbody)
        {
            _vbody = vbody;
        }


        /// <summary>
        /// With no body this reports false, so an absent body looks like text.
        /// </summary>
        public bool IsBinaryBody()
        {
            if (_vbody == null) return false;
            return _vbody.IsBinary;
        }

  
        public string GetTextBody()
        {
            if (_vbody == null) return "";
            return _vbody.GetText();
        }



        /// <summary>
        /// An existing body is changed in place rather than replaced, so anyone holding it through
        /// GetVariantBody sees the new text and mode.
        /// </summary>
        public void SetTextBody(string textBody)
        {
            if (_vbody == null)
            {
                _vbody = new VariantBody(textBody);
            }
            else
            {
                _vbody.SetText(textBody);
            }
        }

        /// <summary>
        /// With no body this returns a new empty array; otherwise it returns the stored array
        /// itself, not a copy.
        /// </summary>
        public byte[] GetBinBody()
        {
            if (_vbody == null) return new byte[0];
            return _vbody.GetBin();
        }

        public void SetBinBody(byte[] newBodyData)
        {
            if (_vbody == null)
            {
                _vbody = new VariantBody(newBodyData);
            }
            else
            {
                _vbody.SetBin(newBodyData);
            }

        }

        public int GetLength()
        {
            if (_vbody != null) return _vbody.GetLength();
            else return 0;
        }


    };
}
