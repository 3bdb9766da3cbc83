/*
 * Represents an IPv4 address entry as a fixed 14-byte element whose tail depends on a mode byte.
 * Bytes 0–3 hold the address, byte 4 the prefix length, byte 5 the mode, and from byte 6 either a
 * 4-byte gateway when the mode is 1 or an 8-character device name otherwise. Parsing and ToBytes
 * branch on the same mode test, and the value constructor always sets mode 1.
 */
using App.Resources;
using CommandArguments;
using System;
using System.Text;

namespace App.Pipes
{
    public class NetworkAddressItem : Element
    {
        #region Member Variable

        private uint _ipAddr;
        private byte _cidr;
        private byte _mode;
        private uint _gateway;
        /// <summary>
        /// Always 8 characters, matching bytes 6–13 of the layout.
        /// </summary>
        private char[] _dev = new char[8];

        #endregion

        #region Public

        public NetworkAddressItem(byte[] byteArray, int iStart)
        {
            _ipAddr = ByteConverter.toBigEndian(BitConverter.GetBytes(BitConverter.ToUInt32(byteArray, iStart)));
            _cidr = byteArray[iStart + 4];
            _mode = byteArray[iStart + 5];
            if (_mode == 1)
            {
                _gateway = ByteConverter.toBigEndian(BitConverter.GetBytes(BitConverter.ToUInt32(byteArray, iStart + 6)));
                // With mode 1, bytes 10–13 are not read, and ToBytes leaves them zero.
                return;
            }
            Array.Copy(byteArray, iStart + 6, _dev, 0, 8);
        }

        public NetworkAddressItem(uint ipAddr, byte cidr, uint gateway)
        {
            _ipAddr = ipAddr;
            _cidr = cidr;
            _gateway = gateway;
            _mode = 1;
        }

        public override int Size
        {
            get { return 14; }
        }

        public override string Describe
        {
            get
            {
                // The address and gateway appear as single decimal integers, not in dotted
                // notation.
                string address = StringTable.GetString2648() + _ipAddr.ToString() + StringTable.GetString2649() + _cidr.ToString()
                    + StringTable.GetString2650() + _mode.ToString();
                string target = _mode == 1
                    ? StringTable.GetString2652() + _gateway.ToString()
                    : StringTable.GetString2651() + new string(_dev);
                return address + target;
            }
        }

        // return byte stream
        public override byte[] ToBytes
        {
            get
            {
                byte[] data = new byte[Size];
                ByteConverter.toBigEndianByteArray32(_ipAddr).CopyTo(data, 0);
                data[4] = _cidr;
                data[5] = _mode;
                if (_mode == 1)
                {
                    ByteConverter.toBigEndianByteArray32(_gateway).CopyTo(data, 6);
                }
                else
                {
                    // Each of the 8 characters becomes one ASCII byte, filling bytes 6–13.
                    Encoding.ASCII.GetBytes(_dev).CopyTo(data, 6);
                }
                return data;
            }
        }

        #endregion
    }
}
