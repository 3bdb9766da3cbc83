/*
 * Represents an interface entry of variable length: 4 address bytes, one prefix-length byte, then
 * the device name in ASCII with no length field or terminator. Size follows the name, so "eth0"
 * gives 9 bytes, and ToBytes writes the same layout back.
 */
using App.Resources;
using CommandArguments;
using System;
using System.Text;

namespace App.Pipes
{
    public class NetworkInterfaceItem : Element
    {
        #region Member Variable

        private uint _ipAddr;
        private byte _cidr;
        private string _device;

        #endregion

        #region Public

        public NetworkInterfaceItem(uint ipAddr, byte cidr, string device)
        {
            _ipAddr = ipAddr;
            _cidr = cidr;
            _device = device;
        }

        public NetworkInterfaceItem(byte[] byteArray, int iStart)
        {
            _ipAddr = ByteConverter.toBigEndian(BitConverter.GetBytes(BitConverter.ToUInt32(byteArray, iStart)));
            _cidr = byteArray[iStart + 4];
            // The name takes every byte from iStart+5 to the end of the array, so this element
            // must be last in the buffer; an array of exactly iStart+5 bytes gives an empty name.
            _device = Encoding.ASCII.GetString(byteArray, iStart + 5, byteArray.Length - iStart - 5);
        }

        public override int Size
        {
            get { return 5 + _device.Length; }
        }

        public override string Describe
        {
            get
            {
                return StringTable.GetString2653() + _ipAddr.ToString() + StringTable.GetString2649() + _cidr.ToString()
                    + StringTable.GetString2654() + _device;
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
                Encoding.ASCII.GetBytes(_device).CopyTo(data, 5);
                return data;
            }
        }

        #endregion
    }
}
