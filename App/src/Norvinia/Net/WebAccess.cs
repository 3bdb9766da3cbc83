using System;
using System.Net;

namespace Norvinia.Net
{
	/// <summary>
    /// A Web access class that is not blocking.
	/// </summary>
    public class WebAccess: WebClient
    {
        private int _timeout;
        private WebResponse m_Resp;

        /// <summary>
        /// Set/Get The HTTP timeout in milliseconds
        /// </summary>
        public int Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
            }
        }

        /// <summary>
        /// Construct with a default 60 second timeout
        /// </summary>
        public WebAccess()
            : this(60000)
        {
        }

        /// <summary>
        /// Construct with a timeout
        /// </summary>
        /// <param name="timeout">The HTTP timeout in milliseconds</param>
        public WebAccess(int timeout)
        {
            this.Timeout = timeout;
        }

        /// <summary>
        /// Hook up the timeout
        /// </summary>
        /// <param name="address">The HTTP uri</param>
        /// <returns>The updated web request object</returns>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (request != null)
                request.Timeout = Timeout;
            return request;
        }

        /// <summary>
        /// Remember the response of an asynchronous request
        /// </summary>
        /// <param name="Req">The web request</param>
        /// <param name="ar">The asynchronous result</param>
        /// <returns>The web response</returns>
        protected override WebResponse GetWebResponse(WebRequest Req, IAsyncResult ar)
        {
            return m_Resp = base.GetWebResponse(Req, ar);
        }

        /// <summary>
        /// The HTTP status of the last remembered response, OK if there is none
        /// </summary>
        public HttpStatusCode StatusCode
        {
            get
            {
                if (m_Resp != null && m_Resp is HttpWebResponse)
                {
                    return (m_Resp as HttpWebResponse).StatusCode;
                }
                else
                {
                    return HttpStatusCode.OK;
                }
            }
        }
    }

}
