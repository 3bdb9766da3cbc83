using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Norvinia.Protocol;
using Norvinia.Conversions;

namespace Norvinia.Cryptography
{
    public class BitMess1
    {
        public delegate void OutputHandler(bool isError, string s);
        private OutputHandler _outputHandler;
        private UnicodeEncoding _encoder = new UnicodeEncoding();
        private string _privateKey;
        private string _publicKey;
        const int KeySize = 1024;    // Bits

        #region BitMess1 Constructors

        public BitMess1()
        {

        }

        #endregion
        private byte[] aux2key = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 } ;

        string _pubKeyDir = "";
        string _privKeyDir = "";
        public string BaseDir
        {
            get { return _pubKeyDir; }
            set
            {
                _pubKeyDir = value;
                if (string.IsNullOrEmpty(_privKeyDir))
                {
                    _privKeyDir = _pubKeyDir;
                }
            }
        }
        public string PrivateKeyDir
        {
            get { return _privKeyDir; }
            set { _privKeyDir = value; }
        }

        public void SetOutputHandler(OutputHandler handler)
        {
            _outputHandler = handler;
        }
        void ConsoleWriteLine(string s)
        {
            if (_outputHandler != null)
                _outputHandler(false, s);
        }
        void WriteErrorMessage(string s)
        {
            if (_outputHandler != null)
                _outputHandler(true, s);
        }


        string GetKeyFilename(bool pub, string node)
        {
            string fn = "";
            if (pub)
            {
                fn = _pubKeyDir + node + ".pub_key";
            }
            else
            {
                fn = _privKeyDir + node + ".priv_key";
            }
            return fn;
        }
        string PubkeyFile(string node)
        {
            return GetKeyFilename(true, node);
        }
        string PrivKeyFile(string node)
        {
            return GetKeyFilename(false, node);
        }

        public bool RSA_checkExistingPrivateKeys(string sender)
        {
            if (File.Exists(PrivKeyFile(sender))) return true;
            if (File.Exists(PubkeyFile(sender))) return true;
            return false;
        }

        public bool RSA_checkExistingPublicKeys(string destination)
        {
            if (File.Exists(PubkeyFile(destination))) return true;
            return false;
        }

        public void RSA_generatekeys(string node)
        {
            RSACryptoServiceProvider RSAwp = new RSACryptoServiceProvider(KeySize);
            _privateKey = RSAwp.ToXmlString(true);
            _publicKey = RSAwp.ToXmlString(false);

            File.WriteAllText(PrivKeyFile(node), _privateKey);
            File.WriteAllText(PubkeyFile(node), _publicKey);
        }

        public int RSA_deletekeys(string node)
        {
            if (File.Exists(PrivKeyFile(node))) { File.Delete(PrivKeyFile(node)); }
            if (File.Exists(PubkeyFile(node))) { File.Delete(PubkeyFile(node)); }
            return 0;
        }

        /*
         * "Enveloped" message has format:
         *
         {
         "f" : "<from>",
         "p" : "<sender public key in XML format>"           (optional)
         "c" : "<date-time created at sender, UTC>",
         "m" : "<base-64 encoded encrypted content as below>",
         "s" : "<base-64 encoded signature>"                  (optional)
         }
         * -- -- --
         * 
         * content is a compound of 128 bytes + ciphertext:
         *
         *   128 bytes  : RSA encrypted (recipient's public key) 32 bytes =
         *                16 bytes AES key + 16 bytes AES IV, generated
         *                randomly for every message.
         *   ciphertext : AES-CTR encrypted message using the keys above
         *                and the auxiliary key.
         *
         * If signed, the signature is calculated over the 128 byte RSA part
         * with the sender's private key.
         */
        public string CreateSendMessage(
            string fromNode, 
            string toNode, 
            string plaintext, 
            bool sendSendersPubKey, 
            bool sign, 
            out byte[] cipherBytesOut)
        {
            cipherBytesOut = new byte[1];

            bool pubkeyIsInMsg = false;
            if (toNode.IndexOf("<RSAKeyValue>") == 0)
            {
                pubkeyIsInMsg = true;
            }
            else
            {
                if (!File.Exists(PubkeyFile(toNode)))
                {
                    return "";
                }
            }

            RSACryptoServiceProvider RSAkey = new RSACryptoServiceProvider(KeySize);
            RSAParameters RSAkeyInfo = RSAkey.ExportParameters(false);

            if (pubkeyIsInMsg)
            {
                RSAkeyInfo.Modulus = ExtractPubkeyFromXMLText(toNode);
            }
            else
            {
                RSAkeyInfo.Modulus = ExtractPubkeyFromFile(PubkeyFile(toNode));
            }

            RSAkey.ImportParameters(RSAkeyInfo);

            string senderPubkeyText = "";

            if (sendSendersPubKey)
            {
                if (string.IsNullOrEmpty(fromNode)) return "";
                if (!File.Exists(PubkeyFile(fromNode))) return "";
                senderPubkeyText = File.ReadAllText(PubkeyFile(fromNode));
            }


            // Convert Unicode string to byte array
            byte[] clearbytes = _encoder.GetBytes(plaintext);

            AesCtrCrypt aes = new AesCtrCrypt();
            byte[] outkey = null;
            byte[] outiv = null;
            List<byte> aesKeys = new List<byte>();

            aes.GenRandomKeys(out outkey, out outiv);
            aesKeys.AddRange(outkey);
            aesKeys.AddRange(outiv);

            // THIS IS THE AES_CTR 2-key
            byte[] rsaEncoded = RSAkey.Encrypt(aesKeys.ToArray(), false);

            byte[] ctrEncrMessage;

            // Sign
            byte[] signature = null;
            if (sign)
            {
                if (string.IsNullOrEmpty(fromNode)) return "";
                signature = HashAndSign(fromNode, rsaEncoded);

                // Failed to sign
                if (signature == null)
                {
                    return "";
                }
            }

            aes.SetEncryptAuxKey(aux2key);

            aes.SetBothKeys(outkey, outiv);

            aes.EncryptMsg(77621, clearbytes, out ctrEncrMessage);

            List<byte> ciphertextCatenated = new List<byte>();
            ciphertextCatenated.AddRange(rsaEncoded);
            ciphertextCatenated.AddRange(ctrEncrMessage);

            cipherBytesOut = ciphertextCatenated.ToArray();

            string ending = "\"" + "\r\n";
            string enveloped = "{" + "\r\n" +
                "    \"f\" : \"" + fromNode + ending;
            if (sendSendersPubKey)
            {
                enveloped += "   ,\"p\" : \"" + senderPubkeyText + ending;
            }
            enveloped += "   ,\"c\" : \"" +
                DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + ending +
                "   ,\"m\" : \"" + Convert.ToBase64String(ciphertextCatenated.ToArray()) + ending;
            if (sign && signature != null)
            {
                enveloped += "   ,\"s\" : \"" + Convert.ToBase64String(signature) + ending;
            }
            enveloped += "}" + "\r\n";

            return enveloped;
        }   // end of CreateSendMessage()


        /// <summary>
        /// Signs hashed byte array with specifi RSA key provider.
        /// This implementation does not support specifying hashing algorithm. 
        /// It assumes SHA1 will be used.
        /// </summary>
        /// <param name="asNode">Used to resolve nodename to specific RSA private key file</param>
        /// <param name="cipherBytes">Byte array that will be hashed with SHA1 and then 
        /// digitally signed with private RSA key </param>
        /// <returns>null if any error occured. Otherwise digitally signed available in return</returns>
        public byte[] HashAndSign(string asNode, byte[] cipherBytes)
        {
            string keyFile = PrivKeyFile(asNode);
            if (!File.Exists(keyFile)) return null;

            RSACryptoServiceProvider RSAkeyFromXML = new RSACryptoServiceProvider();
            SHA1Managed Sha1 = new SHA1Managed();

            RSAkeyFromXML.FromXmlString(File.ReadAllText(PrivKeyFile(asNode)));

            byte[] hashedData = Sha1.ComputeHash(cipherBytes);

            return RSAkeyFromXML.SignHash(hashedData, CryptoConfig.MapNameToOID("SHA1"));
        }


        /// <summary>
        /// Verifies signature. Public key is embedded as XML string.
        /// This implementation assums SHA1 algorithm (not given as parameter).
        /// </summary>
        /// <param name="pubKeyXml">XML format public key as string</param>
        /// <param name="signedData">Raw bytes that were hashed and signed</param>
        /// <param name="signature">Raw bytes of the signature</param>
        /// <returns></returns>
        public bool VerifyHashXml(string pubKeyXml, byte[] signedData, byte[] signature)
        {
            // Create a new instance of the RSACryptoServiceProvider class.
            RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider();
            SHA1Managed Sha1 = new SHA1Managed();


            // Import the public key.
            RSAalg.FromXmlString(pubKeyXml);

            // Verify the signature of the hashed data.
            RSAalg.VerifyData(signedData, CryptoConfig.MapNameToOID("SHA1"), signature);

            // Compute the hash value of the signed data. 
            byte[] pubKeyHash = Sha1.ComputeHash(signedData);

            // Verify the hash value.
            return RSAalg.VerifyHash(
                pubKeyHash,
                CryptoConfig.MapNameToOID("SHA1"),
                signature);
        }   // end of VerifyHashXml()


        /// <summary>
        /// Verifies signature using the locally stored public key file
        /// of the node the sender is telling the message was coming from.
        /// This implementation assums SHA1 algorithm (not given as parameter) is used.
        /// </summary>
        /// <param name="fromNode">Node Name</param>
        /// <param name="signedData">raw bytes that were hashed and signed</param>
        /// <param name="signature">raw bytes of the signature</param>
        /// <returns>True if verification passes</returns>
        public bool VerifyHash(string fromNode, byte[] signedData, byte[] signature)
        {
            // Presently we do not have timing information for the request. 
            // Timing information is needed in order to find right key
            // if destination host trust information store contains multiple
            // matches for same IP address during specific time interval.
            // Thus for now original RSA Key (and public key) is stored on fixed basis like this.
            // In other applications there could be some other logic to get RSA public key based
            // on IP address and/or time information.

            if (!File.Exists(PubkeyFile(fromNode)))
            {
                WriteErrorMessage("ERROR: No public key file for '" + fromNode + "'. Cannot verify signature");
                return false;
            }

            return VerifyHashXml(File.ReadAllText(PubkeyFile(fromNode)), signedData, signature);
        }


        public string ReadEnvelopeField(string envelope, string part)
        {
            LightJsmn json = new LightJsmn();
            LightJsmn.jsmnerr_t stat = json.Parse(envelope);
            if (stat != 0)
            {
                WriteErrorMessage("ERROR: RdEnv: JSON parsing encrypted message fails. Broken or invalid message.");
                return "";
            }

            return json.TryGetStringValue(part);
        }   // end of ReadEnvelopeField()


        /// <summary>
        /// Receives message and verifies (if indicated) the signature.
        /// If signature verification is requested, it is carried out in the order described here.
        /// 1) If "pubkey" field is non-empty, then verification is 
        /// performed with this pubkey (sent by sender with message).
        /// 2) If the pubkey field is empty, then search and read pubkey from local key store.
        /// Use of pubkey from local keystore is carried out if the file exists, regardless of it's
        /// nonempty contents. Thus empty key field with local key check permits that sender 
        /// sends public key separately on it's  own if it finds nessesary for some reason. 
        /// </summary>
        /// <param name="forNode">Name of own host to resolve private key file</param>
        /// <param name="message">Ciphertext message in "enveloped" form.</param>
        /// <param name="frNode">Node name of the other node that the sender told to be true.</param>
        /// <param name="mustBeSigned"></param>
        /// <returns></returns>
        public string ReceiveMessage(
            string forNode, 
            string message, 
            out string frNode,
            bool mustBeSigned)
        {
            string ret = "";

            // "Enveloped" message has format:
            //
            // {
            // "f" : "<from>",
            // "p" : "<sender public key in XML format>",
            // "c" : "<ISO date-time created at sender>",
            // "m" : "<base-64 encoded encrypted content ...>"
            // }

            string fromNode = "";
            frNode = "";

            if (!File.Exists(PrivKeyFile(forNode)))
            {
                WriteErrorMessage("ERROR: RcvMsg from " + fromNode + " for " + forNode +
                    " FAILED. No private keyfile ' " + PrivKeyFile(forNode) + "'");

                return ret;
            }

            RSACryptoServiceProvider RSAkey = new RSACryptoServiceProvider(KeySize);

            try
            {
                string privKeyContents = File.ReadAllText(PrivKeyFile(forNode));
                RSAkey.FromXmlString(privKeyContents);
            }
            catch (Exception ex)
            {
                WriteErrorMessage("ERROR: RcvMsg: " + ex.Message + " ->'" + PrivKeyFile(forNode) + "'<-- ");
                return ret;
            }

            LightJsmn json = new LightJsmn();
            LightJsmn.jsmnerr_t stat = json.Parse(message);
            if (stat != 0)
            {
                WriteErrorMessage("ERROR: RcvMsg: JSON parsing encrypted message fails. Broken or invalid message.");
                return ret;
            }

            // read From -part as string
            fromNode = json.TryGetStringValue("f");

            // save it in the return variable
            frNode = fromNode;

            // read encoded content as default option, clear if failed.
            string m_contents = json.TryGetStringValue("m");
            byte[] ciphertext;
            try
            {
                ciphertext = Convert.FromBase64String(m_contents);
            }
            catch (Exception)
            {
                WriteErrorMessage("ERROR: RcvMsg: Likely base64 encoding error. Broken or invalid message");
                return ret;
            }

            // Read signature field if found.
            string signatureRead = "";
            byte[] signature = null;
            if (mustBeSigned)
            {
                signatureRead = json.TryGetStringValue("s");
                if (string.IsNullOrEmpty(signatureRead))
                {
                    WriteErrorMessage("ERROR: RcvMsg: No signature data");
                    return ret;
                }
                else
                {
                    try
                    {
                        signature = Convert.FromBase64String(signatureRead);
                    }
                    catch (Exception)
                    {
                        WriteErrorMessage("ERROR: RcvMsg: Likely base64 encoding error. Broken or invalid signature");
                        return ret;
                    }
                }
            }

            // Copy ciphertext_all to byte list, then bytearray and 
            //      - first part of the pars to RSA decrypt
            //      - second part of the parts to AES decrypt

            List<byte> all_cipher = new List<byte>();
            all_cipher.AddRange(ciphertext);

            if (all_cipher.Count < 128)
            {
                WriteErrorMessage("ERROR: RcvMsg: Encrypted content too short. Broken or invalid message");
                return ret;
            }

            byte[] ciphertext_aes = new byte[128];
            byte[] ciphertext_msg = new byte[all_cipher.Count - 128];

            all_cipher.CopyTo(0, ciphertext_aes, 0, 128);
            all_cipher.CopyTo(128, ciphertext_msg, 0, all_cipher.Count - 128);


            // Verify signature, if signature was read from the message. and signature must be present
            if (mustBeSigned)
            {
                // 1) Read pubkey from the message itself
                string pubKeyFromMsg = json.TryGetStringValue("p");

                // If non-empty set, use it for verification
                if (!string.IsNullOrEmpty(pubKeyFromMsg))
                {
                    if (!VerifyHashXml(pubKeyFromMsg, ciphertext_aes, signature))
                    {
                        WriteErrorMessage("Signature -INVALID-!. Used public key from msg.");
                        return ret;
                    }
                }
                else
                {
                    // Not found in the message -> find from Local File based on node name and 
                    // search for corresponding public key file to verify the signature.
                    if (!VerifyHash(fromNode, ciphertext_aes, signature))
                    {
                        WriteErrorMessage("Signature -INVALID-!. Used locally stored public key from file.");
                        return ret;
                    }
                }
            }


            try
            {
                // Decrypt using RSA

                byte[] plainbytes_aes = RSAkey.Decrypt(ciphertext_aes, false);

                byte[] aesCtrKey = new byte[16];
                byte[] aesCtrIv = new byte[16];
                List<byte> aesReadKeys = new List<byte>();
                aesReadKeys.AddRange(plainbytes_aes);
                aesReadKeys.CopyTo(0, aesCtrKey, 0, 16);
                aesReadKeys.CopyTo(16, aesCtrIv, 0, 16);

                AesCtrCrypt aes = new AesCtrCrypt();

                aes.SetDecryptAuxKey(aux2key);

                aes.SetBothKeys(aesCtrKey, aesCtrIv);

                byte[] plaintextbytes;
                aes.DecryptMsg(77621, ciphertext_msg, out plaintextbytes);

                // Convert byte array to Unicode string
                ret = _encoder.GetString(plaintextbytes);
            }
            catch (Exception ex)
            {
                WriteErrorMessage("RSA decrypt failed: " + ex.Message);
                ret = "";
            }

            return ret;
        }   // end of ReceiveMessage()


        public byte[] Decrypt(byte[] cipherBytes, string xmlPrivateKey)
        {
            RSACryptoServiceProvider RSAkey = new RSACryptoServiceProvider(KeySize);

            RSAkey.FromXmlString(xmlPrivateKey);

            byte[] plainTextBytes = RSAkey.Decrypt(cipherBytes, false);

            return plainTextBytes;
        }


        public byte[] Encrypt(byte[] plainTextBytes, string xmlPublicKey)
        {
            RSACryptoServiceProvider RSAkey = new RSACryptoServiceProvider(KeySize);

            RSAkey.FromXmlString(xmlPublicKey);

            byte[] cipherBytes = RSAkey.Encrypt(plainTextBytes, false);

            return cipherBytes;
        }

        private string ExtractPubkeyText(string file)
        {
            string pubKeyText = ExtractXmlNodeFromFile(file, "Modulus");
            return pubKeyText;
        }

        private byte[] ExtractPubkeyFromFile(string file)
        {
            // Return empty on error. So "Length" must be checked at other end when converting string to byte[]
            byte[] keyBytes = new byte[1];

            // Read pubkey into text string
            string pubKeyText = "";
    
            // Read pubkey data into text string
            pubKeyText = ExtractPubkeyText(file);

            // Convert BASE64 encoded pub key text to byte arrays
            try
            {
                keyBytes = Convert.FromBase64String(pubKeyText);
            }
            catch (Exception)
            {
                WriteErrorMessage("ERROR: Base64 encoding error. Broken or invalid msg");
            }
            return keyBytes;
        }

        private byte[] ExtractPubkeyFromXMLText(string xmlText)
        {
            // Return empty on error. So "Length" must be checked at other end when converting string to byte[]
            byte[] keyBytes = new byte[1];

            // Read pubkey into text string
            string pubKeyText= ExtractXmlNodeFromText(xmlText, "Modulus");

            // Convert BASE64 encoded pub key text to byte arrays
            try
            {
                keyBytes = Convert.FromBase64String(pubKeyText);
            }
            catch (Exception)
            {
                WriteErrorMessage("ERROR: Base64 encoding error. Broken or invalid msg");
            }
            return keyBytes;
        }

        private string ExtractXmlNodeFromFile(string file, string nodeName)
        {
            string xmlText = "";
            if (file.IndexOf(_pubKeyDir) >= 0)
            {
                xmlText = File.ReadAllText(file);
            }
            else
            {
                xmlText = File.ReadAllText(_pubKeyDir + file);
            }
            string tagContents = ExtractXmlNodeFromText(xmlText, nodeName);
            return tagContents;
        }

        private string ExtractXmlNodeFromText(string xmlText, string nodeName)
        {
            // Somewhat ugly and unappropriate ways of handling XML tags, but for testing it's now ok
            // We know the node path information is coming from wherever and is trusted
            xmlText = xmlText.Replace("\r\n", " ").Replace("\n", " ").Replace(" ", "");
            string openTag = "<" + nodeName + ">";
            string closeTag = "</" + nodeName + ">";
            int firstTagIndex = xmlText.IndexOf(openTag);
            int secondTagIndex = xmlText.IndexOf(closeTag);

            string tagContents = "";

            if (firstTagIndex >= 0 && (secondTagIndex - firstTagIndex) > 100)
            {
                tagContents = xmlText.Substring(firstTagIndex + openTag.Length,
                    secondTagIndex - (firstTagIndex + openTag.Length));
            }
            return tagContents;
        }

    }
}
