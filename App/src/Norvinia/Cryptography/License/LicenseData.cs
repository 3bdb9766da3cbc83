/*
 * Holds license fields as public values that can be changed and has no logic: the strings start
 * empty, the counts at zero, the lock list empty, and four timestamps at the UTC time of
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Norvinia.Cryptography.License
{
    public class LicenseData
    {
        public string customer = "";

        public string pcName = "";

        public string os = "";

        public string osversion = "";

        public string user = "";

        public string udomain = "";

        public string publicIP = "";

        public string mac = "";

        /// <summary>
        /// Each initializer reads the clock separately, so these four values can differ by a few
        /// ticks.
        /// </summary>
        public DateTime created = DateTime.Now.ToUniversalTime();

        public DateTime usage_start = DateTime.Now.ToUniversalTime();

        public DateTime updates_end = DateTime.Now.ToUniversalTime();

        public DateTime usage_end = DateTime.Now.ToUniversalTime();

        /// <summary>
        /// Unlike the timestamps above, this field starts at DateTime.MinValue and not at the
        /// current time.
        /// </summary>
        public DateTime registered = DateTime.MinValue;

        public  int installs;

        public  int tz;

        public  int locktolerance;

        public  string licensedProduct = "";

        public  string licensedProdVer = "";

        public  string licensedFeatures = "";

        public string licenceKey = "";

        public string hash = "";

        public string description = "";

        /// <summary>
        /// Each instance gets its own list, so adding items to one LicenseData does not change
        /// another.
        /// </summary>
        public  List<LockItem> locklist = new List<LockItem>();

        public string fxudomain = "";

        public string fxlocks = "";

        public string locks = "";

        public string cultname = "";

        public string cultinfo = "";

        public string slcVersion = "";

        public string slmVersion = "";

        public LicenseData()
        {
        }
    }
}
