/*
 * Holds how one file extension is treated: whether its content is binary, whether it is rejected,
 * its content type, and reserved and default flags. Every constructor sets the binary, reject and
 * content-type values, so their field initializers never survive, while Reserved and IsDefault
 * stay false unless an overload taking them is used.
 */
#region Using Directives


#endregion

namespace netco
{
    public class FileExtInfo
    {
        #region Public Members

        public bool Reserved;

        public bool IsDefault;

        public bool IsBinary = true;

        public bool IsReject = true;

        public string ContentType = "application/octet-stream";

        public FileExtInfo(bool isbin, bool reject, string ctype)
        {
            IsBinary = isbin;
            IsReject = reject;
            ContentType = ctype;
        }

        public FileExtInfo(bool isbin, bool rsvd, bool reject, string ctype)
        {
            IsBinary = isbin;
            Reserved = rsvd;
            IsReject = reject;
            ContentType = ctype;
        }

        public FileExtInfo(bool isbin, bool reject, string ctype, bool deflt)
        {
            IsBinary = isbin;
            IsReject = reject;
            ContentType = ctype;
            IsDefault = deflt;
        }

        /// <summary>
        /// The only overload that sets all five values.
        /// </summary>
        public FileExtInfo(bool isbin, bool rsvd, bool reject, string ctype, bool deflt)
        {
            IsBinary = isbin;
            Reserved = rsvd;
            IsReject = reject;
            ContentType = ctype;
            IsDefault = deflt;
        }

        #endregion
    };
}
