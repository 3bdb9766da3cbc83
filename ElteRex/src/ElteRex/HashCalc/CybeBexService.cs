/*
 * Computes salted password hashes and answers hash requests over the Ich interface.
 * HandleMsgMakePwdHash reads an auth frame from the request and passes its algorithm, hex salt,
 * password and length to MakeGenericHash. It then sends back a JSON frame whose message field
 * carries the hex digest. MakeGenericHash puts the salt bytes in front of the encoded password,
 * hashes them with SHA-512 or SHA-256 under a shared static lock, and can shorten the digest. The
 * two user helpers call it with a user's stored algorithm and salt, a 16-byte length and the
 * two-bytes-per-char encoding.
 */
using Microsoft.AspNetCore.Http;
using FenvaNo.Services;
using FenvaNo.IchProtocol;
using ElteRex.IchMessages;
using ElteRex.NorviniaAuth;
using Norvinia.Conversions;
using Norvinia.Diagnostics;
using Norvinia.Protocol;
using System.Security.Cryptography;
using System.Text;

namespace ElteRex.HashCalc
{
    public class CybeBexService
    {
        /// <summary>
        /// Set once by the constructor and used only to send the reply built in
        /// HandleMsgMakePwdHash.
        /// </summary>
        IchInterface jx;
        /// <summary>
        /// Static, so digest computations from every instance of the service run one at a time on
        /// this single lock.
        /// </summary>
        private static object hashLock = new object();

        public CybeBexService(IchInterface ichIf)
        {
            jx = ichIf;
        }

        public static byte[] GetBytesNonStd(string str)
        {
            // Copies the raw UTF-16 code units, two bytes per char in machine byte order. On a
            // little-endian machine "ab" becomes the four bytes 61 00 62 00, where UTF-8 would
            // give two.
            byte[] bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }
        public static byte[] GetBytesStd(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            return bytes;
        }

        /// <summary>
        /// When parsedJson is non-null the message was already parsed upstream; otherwise the frame
        /// is parsed from the UTF-8 body. The standard flag chooses UTF-8 over the
        /// two-byte-per-char password encoding.
        /// </summary>
        public void HandleMsgMakePwdHash(IchReqHandlerArgs args, LightJsmn parsedJson, CybeBexBaseFrame baseFrame, bool standard) // makepwdhash/makepwdhashstd
        {
            Trace.Debug("Parsing " + baseFrame.GetContent().verb.ToLower() + " request from " + args.ichReq.src + ": ");
            bool parseOk;
            CybeBexAuthFrame authp = new CybeBexAuthFrame();
            if (parsedJson == null)
            {
                parseOk = authp.FromJSONMessage(args.body.GetUTF8Text());
            }
            else
            {
                parseOk = true;
                authp.FromParsedJSON(parsedJson); // already proxy-parsed message
            }

            byte[] arr;
            int hashLength = authp.Content.hashlength;
            string pwdHash = MakeGenericHash(authp.Content.ha, authp.Content.salt, authp.Content.password, hashLength, standard);
            Trace.Debug("PwdHash: " + pwdHash);

            authp.Content.status = "ok";
            authp.Content.authstatus = "";
            authp.Content.error = "";
            authp.Content.message = pwdHash;

            // The input fields are blanked before serialising, so the reply carries the digest in
            // message but not the password, algorithm, salt or length that produced it.
            authp.Content.password = "";
            authp.Content.ha = "";
            authp.Content.salt = "";
            authp.Content.hashlength = 0;

            args.responseString = authp.ToStringJSON();
            Trace.Debug("MakePwdHash final response: " + args.responseString);
            arr = Encoding.UTF8.GetBytes(args.responseString);
            jx.SendBinResponse(ref args.ichReq, arr, arr.Length, IchInterface.RespStatus.OK, "OK", "");
        }

        public string MakeGenericHash(string ha, string salt, string plaintext, int bytesOut, bool standard)
        {
            // The salt arrives as hex text and is turned into raw bytes; these bytes come first in
            // the hashed buffer, followed by the password bytes.
            byte[] bsalt = TypeConverter.GetBytesFromHexString(salt);
            byte[] bpassword = null;
            if (!standard)
            {
                bpassword = GetBytesNonStd(plaintext); // Unicode: in Java bytes length = str length * 2, each letter to 2 bytes
            }
            else
            {
                bpassword = GetBytesStd(plaintext); // full UTF8 standard, no padding
            }
            byte[] agregated = new byte[bsalt.Length + bpassword.Length];
            Buffer.BlockCopy(bsalt, 0, agregated, 0, bsalt.Length);
            Buffer.BlockCopy(bpassword, 0, agregated, bsalt.Length, bpassword.Length);

            byte[] bhash = null;

            lock (hashLock)
            {
                // Matching ignores case: "SHA-512", "sha-512" and "2" select SHA-512, which gives
                // 64 bytes. Every other value, including an unknown name, falls back to SHA-256,
                // which gives 32 bytes.
                switch (ha.ToLower())
                {
                    case "sha-512":
                    case "2":
                        using (var shacsp = SHA512.Create())
                        {
                            bhash = shacsp.ComputeHash(agregated);
                        }
                        break;
                    default:
                        using (var shacsp = SHA256.Create())
                        {
                            bhash = shacsp.ComputeHash(agregated);
                        }
                        break;
                }
            }

            // The digest is only ever shortened, never padded. With SHA-256 and bytesOut 16, the
            // 32-byte digest keeps its first 16 bytes. A bytesOut of 0, 32 or 40 leaves all 32
            // bytes.
            if (bhash != null && bhash.Length != bytesOut && bytesOut > 0 && bhash.Length > bytesOut)
            {
                byte[] resizeHash = new byte[bytesOut];
                Buffer.BlockCopy(bhash, 0, resizeHash, 0, Math.Min(bytesOut, bhash.Length));
                bhash = resizeHash;
            }

            if (bhash == null)
            {
                return "";
            }
            string s = TypeConverter.BytesToHexString(bhash);
            return s;
        }

        /// <summary>
        /// Hashes with the user's NETCO algorithm and salt, the two-bytes-per-char encoding, and
        /// keeps the first 16 digest bytes.
        /// </summary>
        public string MakeNETCOPasswordHash(UserInfo user, string password)
        {
            string pwd_hash = MakeGenericHash(user.um_netco_hash_alg, user.um_netco_salt, password, 16, false);
            return pwd_hash;
        }

        /// <summary>
        /// Works like MakeNETCOPasswordHash but reads the user's device algorithm and salt fields
        /// instead.
        /// </summary>
        public string MakeDevicePasswordHash(UserInfo user, string password)
        {
            string pwd_hash = MakeGenericHash(user.um_hash_alg, user.um_salt, password, 16, false);
            return pwd_hash;
        }
    }
}
