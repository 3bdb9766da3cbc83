using System;
using System.IO;
using System.Text;
using System.Xml;
using Norvinia.IO;
using Norvinia.Conversions;
using System.Collections.Generic;

namespace Norvinia.Data.Nms1
{
    public class ChannelListFileHandler : ITranspFileInterface {

        private const String FormatVersion = "1.0.0";
        private const String ContentVersion = "1.0.0";
        private const String FormatModTime = "3.2.2012";

        private XmlTextWriter _writer;

        XmlDocument _channelsXml = new XmlDocument();

        List<String[]> _channelList = new List<String[]>();

        NMSParameter.ParameterType[] _nmsTypes = new NMSParameter.ParameterType[] { 
            NMSParameter.ParameterType.INT16, 
            NMSParameter.ParameterType.UINT32, 
            NMSParameter.ParameterType.UINT32,
            NMSParameter.ParameterType.UINT16 
        };

        public ChannelListFileHandler() {
        }

        public override DataFileInfo GetFileInfo() {
            return default(DataFileInfo);
        }

        public override string GetNmsValue(string nmsId) {
            throw new NotSupportedException();
        }

        public override void AddNmsValue(string nmsId, String nmsValue, string name) {
            UInt16 type;
            UInt16 id;
            NMSValueID.ConvertNmsStringToId(nmsId, out type, out id);
            int channelIndex = (id - 1600) / 40;
            int paramIndex = (id - 1600) % 40;

            byte[] bytes = NMSParameter.StringAsByteArray(nmsValue, _nmsTypes[paramIndex] );
            _channelList[channelIndex][paramIndex] = TypeConverter.BytesToSpacedHexStringByLen(bytes, bytes.Length, "\\");
        }

        public override void AddNmsValue(String nmsId, List<byte> nmsValue, String name) {
            string nmsValueStr = "\\" + TypeConverter.BytesToSpacedHexStringByLen(nmsValue.ToArray(), nmsValue.Count, "\\");
            AddNmsValue(nmsId, nmsValueStr, name);
        }

        public override void Load() {
            string s = "";
            if (_isEncrypted) {
                s = Decrypt(EncryptionKeys.ChannelList);
            }
            else {
                s = Norvinia.IO.File.ReadTextFile(_fileName, Encoding.UTF8);
            }
            try {
                _channelsXml.LoadXml(s);
                _channelList.Clear();
                XmlNodeList channels = _channelsXml.SelectNodes("./CHANNEL_SET/CHANNEL_LIST/CHANNEL");
                foreach( XmlNode node in channels) {
                    String[] channel = new String[4];
                    channel[0] = node["CHANNEL"].InnerText;
                    channel[1] = node["FREQ"].InnerText;
                    channel[2] = node["CHANNEL_WIDTH"].InnerText;
                    channel[3] = node["CHANNEL_POWER"].InnerText;
                    _channelList.Add(channel);
                }
            }
            catch (Exception ex) {
                throw new XmlException("Wrong channel list file format!  " + ex.Message);
            }
        }

        public override Dictionary<string, String> GetNmsIdList() {
            Dictionary<string, String> nmsIdValues = new Dictionary<string, String>();
            int chNum = 0;
            foreach (String[] channel in _channelList) {
                int parNum = 0;
                foreach (String param in channel) {
                    String nmsId = (1600 + 40 * parNum + chNum).ToString();
                    nmsIdValues.Add(nmsId, param);
                    parNum++;
                }
                chNum++;
            }
            return nmsIdValues;
        }

        public override void CreateBegin(bool isLegacyFormat) {
            _channelList.Clear();
            for (int i = 0; i < 40; i++) {
                String[] strParams = new String[] {"", "", "12500", ""};
                _channelList.Add(strParams);
            }
            _memoryStream = new MemoryStream();

            _writer = new XmlTextWriter(_memoryStream, Encoding.UTF8);
            _writer.Formatting = System.Xml.Formatting.Indented;
            _writer.WriteStartDocument();
            
            // Write element <CHANNEL_SET>
            _writer.WriteStartElement("CHANNEL_SET");
            _writer.WriteElementString("CHANNEL_SET_NAME", "Default Channel Set");
            _writer.WriteElementString("CHANNEL_SET_ROOT_FREQ", "430000000");
            _writer.WriteElementString("DEFAULT_CHANNEL_NUMBER", "0");

            // Begin element: <CHANNEL_LIST>
            _writer.WriteStartElement("CHANNEL_LIST");
        }

        public override void CreateEnd() {
            _writer.WriteEndElement();   // </CHANNEL_LIST>
            _writer.WriteEndElement();   // </CHANNEL_SET>
            _writer.WriteEndDocument();
            _writer.Flush();

            _memoryStream.Flush();
            if (_isEncrypted) {
                Encrypt("CHANNEL_LIST_KEY_PLACEHOLDER");
            }
            else {
                Norvinia.IO.File.WriteBytesToFile(_memoryStream.ToArray(), _fileName);
            }
            _writer.Close();
            _memoryStream.Close();
        }

    }    // end of class



}
