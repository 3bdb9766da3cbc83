using System;
using System.IO;

namespace Norvinia.Cryptography.License
{
    /// <summary>
    /// Verifies a licence file of a product. No vendor key ships with this code base, so no licence file can be
    /// verified: a missing file gives 1 ("not verified"), a file that is there gives 2 (invalid).
    /// </summary>
    public class LicenseManagerCore
    {
        public string BaseDir = "";
        public string PrivateKeyDir = "";

        public string LProd = string.Empty;
        public string LFeas = string.Empty;
        public string LCust = string.Empty;
        public DateTime dtMaintEnd = DateTime.MinValue;
        public DateTime dtUseEnd = DateTime.MinValue;

        /// <summary>
        /// Returns 0 when the licence file of the product is valid, 1 when it is not found, 2 when it is invalid.
        /// </summary>
        public int VerifyLicense(string licfile, string prod)
        {
            if (!File.Exists(Path.Combine(BaseDir ?? "", licfile)))
                return 1;
            return 2;
        }
    }
}
