/*
 * Builds a link object from a text of the form name:parameters. The name is taken from a
 * regular-expression match, and one alias is rewritten to another name before the choice. The
 * parameter text is split into a key/value dictionary that goes both to the constructor and onto
 * ProtocolSettings. Text that does not match, or an unknown name, is logged and raised as an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using App.Resources;
using App.Contracts;
using App.Messages;

namespace Messaging {
    public static class ProtocolParser {
        private const string NamePattern = "^(?<protocol>transp|norvinia_nmsg1p2|nmsg1p2|textprotocol):(?<protocolparams>.*)$";

        /// <summary>
        /// Each regex match adds one key/value pair; a key that appears twice makes Dictionary.Add
        /// throw ArgumentException.
        /// </summary>
        private static Dictionary<string, string> GetParams(string parameters) {
            Regex pr = new Regex(StringTable.StringAt495());
            Dictionary<string, string> aprms = new Dictionary<string, string>();
            Match prm = pr.Match(parameters);

            while (prm.Success) {
                aprms.Add(prm.Groups[StringTable.StringAt496()].Value, prm.Groups[StringTable.StringAt497()].Value);
                prm = prm.NextMatch();
            }

            return aprms;
        }

        /// <summary>
        /// Returns the matched name group, case-insensitively, or null when the text does not
        /// match.
        /// </summary>
        public static string GetProtocolName(string protocol) {
            Regex re = new Regex(StringTable.StringAt498(), RegexOptions.IgnoreCase);
            Match m = re.Match(protocol);

            if (m.Success) {
                return m.Groups[StringTable.StringAt499()].Value;
            }

            return null;
        }

        public static LinkSettings CreateProtocol(string protocol) {
            Regex re = new Regex(StringTable.StringAt498(), RegexOptions.IgnoreCase);

            Match m = re.Match(protocol);

            if (m.Success) {
                Dictionary<string, string> protocolSettings = GetParams(m.Groups[StringTable.StringAt500()].Value);
                string useProtocol = m.Groups[StringTable.StringAt499()].Value;
                // After this rewrite the alias takes the same branch as the NmsProtocol name.
                if (useProtocol == StringTable.StringAt501()) {
                    useProtocol = StringTable.StringAt502();
                }
                if (useProtocol == StringTable.StringAt503()) {
                        TransparentProtocol nmsP = new TransparentProtocol(protocolSettings);
                        nmsP.ProtocolSettings = protocolSettings;
                        return nmsP;
                } else if (useProtocol == StringTable.StringAt502()) {
                        NmsProtocol nms = new NmsProtocol(protocolSettings);
                        nms.ProtocolSettings = protocolSettings;
                        return nms;
                } else if (useProtocol == StringTable.StringAt504()) {
                        TextProtocol nmst = new TextProtocol(protocolSettings);
                        nmst.ProtocolSettings = protocolSettings;
                        return nmst;
                } else {
                        Logger.Error(StringTable.StringAt505() + m.Groups[StringTable.StringAt499()].Value);
                        throw new Exception(StringTable.StringAt506() + m.Groups[StringTable.StringAt499()].Value);
                }
            }
            Logger.Error(StringTable.StringAt507() + protocol);
            throw new Exception(StringTable.StringAt508() + protocol + StringTable.GetString21());
        }
    }
}
