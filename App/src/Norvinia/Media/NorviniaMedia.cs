/*
 * Turns a free-form connection string into a media object. GetMedia first rewrites shorthand forms
 * into the canonical "media:name=value,..." form: localhost, dotted IPv4 with ":port", bare host
 * names, and strings starting "ip=" or "COM". mediaTypeRegExp then splits off the media name,
 * getParameters turns the rest into a dictionary, and a switch builds MediaSerial,
 * MediaSocketTcpClient or MediaLoopBack from it. GetUniqueConnId runs the same parse with less
 * rewriting to get an identity string from the matching class. GetAvailableInterfaces fills a list
 * of port names for one media kind.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Norvinia.Diagnostics;

namespace Norvinia.Media
{
    public static class MediaFactory
    {
        /// <summary>
        /// Returns the named group of the first match of ex in src, or an empty string when nothing
        /// matches, so callers get "" instead of an exception for malformed input.
        /// </summary>
        private static string getMatchGroupValue(string src, string group, Regex ex)
        {
            string res = string.Empty;
            Match m = ex.Match(src);
            if (m.Success)
            {
                res = m.Groups[group].Value;
            }
            return res;
        }

        /// <summary>
        /// Anchored at both ends: only strings starting with serial:, sockettcp: or loopback:
        /// match, and everything after that first colon becomes mediaparams.
        /// </summary>
        private static Regex mediaTypeRegExp = new Regex(@"^(?<media>serial|sockettcp|loopback):(?<mediaparams>.*)$");
        /// <summary>
        /// Matches one name=value pair with a letters-only name and an optional trailing comma; a
        /// value stops at the first character outside its set, such as a space or a colon.
        /// </summary>
        private static Regex parametersRegExp = new Regex(@"(?<name>[a-z|A-Z]+)=(?<value>[a-z|A-Z|0-9|\.|\/|\-|_]+),?");

        /// <summary>
        /// For "serial:port=COM3" this gives "serial"; for a non-canonical string it gives "".
        /// </summary>
        public static string getMediaType(string connection)
        {
            return getMatchGroupValue(connection, "media", mediaTypeRegExp);
        }
        
        /// <summary>
        /// For "serial:port=COM3" this gives "port=COM3".
        /// </summary>
        public static string getMediaParameterString(string connection)
        {
            return getMatchGroupValue(connection, "mediaparams", mediaTypeRegExp);
        }
        
        public static Dictionary<string, string> getParameters(string parameters)
        {
            Dictionary<string, string> parsedParameters = new Dictionary<string, string>();
            for (Match m = parametersRegExp.Match(parameters); m.Success; m = m.NextMatch())
            {
                string name = m.Groups["name"].Value;
                if (!parsedParameters.ContainsKey(name))
                {
                    parsedParameters.Add(name, m.Groups["value"].Value);
                }
                else
                {
                    // if the key is already present, then override it by new value
                    parsedParameters[name] = m.Groups["value"].Value;
                }
                
            }
            return parsedParameters;
        }

        private static int _getOccurences(string mainstring, string substring)
        {
            int res = 0;
            res = mainstring.Length - mainstring.Replace(substring, "").Length;

            return res;
        }

        public static IMediaInterface GetMedia(string connection)
        {
            string workconn = connection;
            Int32 port = -1;            

            // A null connection is handled as an empty string from here on.
            if(workconn == null)
            {
                workconn = "";
            }
            
            // change localhost:99999 to 127.0.0.1:99999
            if (workconn.ToLower().IndexOf("localhost") == 0)
            {
                workconn = workconn.Replace(workconn.Substring(0, 9), "127.0.0.1");
            }

            // if connection string contains "." or IPV4 address is used
            if (workconn.IndexOf(".") == 1 ||
                workconn.IndexOf(".") == 2 ||
                workconn.IndexOf(".") == 3)
            {
                if (_getOccurences(workconn, ".") == 3)
                {
                    // if IPV4 is present
                    // if port is specified, then change ":9999" to ",port=9999"
                    // and setup sockettcp client connection
                    port = workconn.IndexOf(":");
                    if (port > 0)
                    {
                        workconn = workconn.Substring(0, port) + ",port=" + workconn.Substring(port + 1);
                    }
                    workconn = "sockettcp:ip=" + workconn;
                }
            }
            // check connection type by parameter specified without "sockettcp:"
            if (workconn.IndexOf("ip=") == 0)
            {
                workconn = "sockettcp:" + workconn;
            }
            else if (workconn.IndexOf("port=COM") == 0)
            {
                workconn = "serial:" + workconn;
            }
            else if (workconn.IndexOf("COM") == 0)
            {
                workconn = "serial:port=" + workconn;
            }


            // parse connection string if it is not in standard form
            // example:
            // conato_104:6001
            // conatotcp:6001
            // 127.0.0.1:6001
            if(workconn.IndexOf("sockettcp:") < 0 && workconn.IndexOf("serial:") < 0)
            {
                // Generic host[:port] form: "myhost:6001" becomes "sockettcp:ip=myhost,port=6001".
                // Without a colon, "myhost" becomes "sockettcp:ip=myhost", and the 55555 default
                // only serves the range check.
                string ip = workconn;
                port = workconn.IndexOf(":");
                Int32 iport = 55555;
                if(port > 0)
                {
                    ip = workconn.Substring(0, port);
                    // TryParse writes 0 when it fails. For "loopback:x=1" iport becomes 0, the
                    // range check fails, and the string is left for the regex below.
                    Int32.TryParse(workconn.Substring(port+1), out iport); 
                }
                
                // check if IPv4 or DNS
                if (_getOccurences(ip, ".") < 3 &&
                    _getOccurences(ip, " ") == 0 &&
                    _getOccurences(ip, ",") == 0 &&
                    _getOccurences(ip, "=") == 0 &&
                    iport > 0 && iport < 65535)
                {
                    // if IPV4 or DNS
                    workconn = "sockettcp:ip=" + ip;
                    if(port > 0) workconn += ",port=" + iport.ToString();
                }
            }

            // Only canonical strings reach a constructor; anything else is logged and thrown with
            // the caller's original text.
            Match m = mediaTypeRegExp.Match(workconn);
            if (m.Success)
            {
                Dictionary<string, string> parms = MediaFactory.getParameters(m.Groups["mediaparams"].Value);

                IMediaInterface newMedia = null;
                switch (m.Groups["media"].Value)
                {
                    case "serial":
                        newMedia = new MediaSerial(parms);
                        break;
                    case "sockettcp":
                        newMedia = new MediaSocketTcpClient(parms);
                        break;
                    case "loopback":
                        newMedia = new MediaLoopBack(parms);
                        break;
                    default:
                        throw new Exception("Not supported media:" + m.Groups["media"].Value);
                }
                // The media receives the rewritten string, not the one the caller passed.
                newMedia.SetConnectionString(workconn);
                return newMedia;
            }
            // exception
            Trace.Error("IMedia.GetMedia( ): Invalid media connection string " + connection);
            throw new Exception("IMedia.GetMedia( ): Invalid media connection string " + connection);
        }

        /// <summary>
        /// Only the "COM" shorthand is rewritten here, so forms such as "localhost:6001" fail the
        /// regex and come back unchanged. Canonical strings get their id from the matching class's
        /// GetUniqConnIdFromSettings.
        /// </summary>
        public static string GetUniqueConnId(string connection)
        {
            string result = connection;
            string workconn = connection;

            if (workconn.IndexOf("COM") == 0)
            {
                workconn = "serial:port=" + workconn;
            }

            Match m = mediaTypeRegExp.Match(workconn);
            if (m.Success)
            {
                Dictionary<string, string> parms = MediaFactory.getParameters(m.Groups["mediaparams"].Value);

                switch (m.Groups["media"].Value)
                {
                    case "serial":
                        result = MediaSerial.GetUniqConnIdFromSettings(parms);
                        break;
                    case "sockettcp":
                        result = MediaSocketTcpClient.GetUniqConnIdFromSettings(parms);
                        break;
                    case "loopback":
                        result = MediaLoopBack.GetUniqConnIdFromSettings(parms);
                        break;
                    default:
                        throw new Exception("Not supported media:" + m.Groups["media"].Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Only "serial" adds entries; sockettcp and loopback leave lst as it is, and unknown names
        /// are logged, not thrown.
        /// </summary>
        public static void GetAvailableInterfaces(String medianame, ref List<String> lst)
        {
            switch (medianame)
            {
                case "serial":
                    MediaSerial.GetInterfaceList(ref lst);
                    break;
                case "sockettcp":
                    break;
                case "loopback":
                    break;
                default:
                    Trace.Error("IMedia.GetAvailableInterfaces: Not supported media:" + medianame);
                    break;
            }
        }

    }
}
