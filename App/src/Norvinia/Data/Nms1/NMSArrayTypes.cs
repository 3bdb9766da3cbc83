    /*
     * Decodes and encodes the fixed byte layouts that array rows carry. Each subclass of
     * NMSArrayType reads its fields from a byte array starting at a given offset and reports its
     * encoded length through Size. It rebuilds the same layout through ByteArray and gives a
     * readable form through Text. Multi-byte numbers pass through ByteConverter when read and
     * written, and a subclass reading past the end of the array throws from BitConverter or the
     * indexer.
     */
    using System;
    using System.Collections.Generic;
    using System.Text;

    using Norvinia.Conversions;

namespace Norvinia.Data.Nms1
{
    #region IArrayType

    /// <summary>
    /// In every subclass here, Size equals the length that ByteArray returns.
    /// </summary>
    public abstract class NMSArrayType
    {
        public abstract int Size { get; }
        public abstract byte[] ByteArray { get; }
        public abstract string Text { get;  }

        #region ctors
        protected NMSArrayType() { }
        #endregion ctors
    }

    #endregion IArrayType

    #region Type1
    #region NMSArrayByteList
    public class NMSArrayByteList : NMSArrayType
    {
        #region ctors
        /// <summary>
        /// Takes every byte from startIndex to the end, so a startIndex at or past the end gives an
        /// empty list and Size 0.
        /// </summary>
        public NMSArrayByteList(byte[] data, int startIndex)
        {
            for (int n = startIndex; n < data.Length; n++)
            {
                _byteList.Add(data[n]);
            }
        }
        #endregion ctors

        #region Inherited
        public override int Size { get { return _byteList.Count; } }
        public override string Text
        {
            get
            {
                // BitConverter.ToString renders hex pairs joined by dashes, so bytes 01 0A show as
                // "Bytes: 01-0A".
                return "Bytes: " + BitConverter.ToString(_byteList.ToArray());
            }
        }
        public override byte[] ByteArray
        {
            get
            {
                return _byteList.ToArray();
            }
        }
        #endregion Inherited
        #region Data
        protected List<byte> _byteList = new List<byte>();
        #endregion Data
    }
    #endregion NMSArrayByteList

    #region NMSArraySubUnitList

    public class NMSArraySubUnitList : NMSArrayByteList
    {
        #region ctors
        public NMSArraySubUnitList(byte[] data, int startIndex)
            : base(data, startIndex) { }
        #endregion ctors
        #region Inherited
        /// <summary>
        /// Lists the bytes as decimal numbers, so bytes 01 0A show as "SubUnits 1 10".
        /// </summary>
        public override string Text
        {
            get
            {
                string s = "SubUnits";
                foreach (byte b in _byteList)
                {
                    s = s + " " + (int)b;
                }
                return s;
            }
        }
        #endregion Inherited
    }

    #endregion NMSArraySubUnitList

    #endregion Type1

    #region Type2

    #region NMSArrayDeviceSetting
     

    public class NMSArrayDeviceSetting : NMSArrayType
    {
        #region ctors
        public NMSArrayDeviceSetting(UInt16 RMAC, byte Flag)
        {
            _rmac = RMAC;
            _flag = Flag;
        }

        /// <summary>
        /// The layout is three bytes: a 16-bit RMAC at startIndex and a flag byte after it.
        /// ToUInt16 followed by GetBytes gives back the two bytes in their stored order, which
        /// FromNetData then decodes.
        /// </summary>
        public NMSArrayDeviceSetting(byte[] data, int startIndex)
        {
            _rmac = ByteConverter.FromNetData(BitConverter.GetBytes(BitConverter.ToUInt16(data, startIndex)));
            _flag = data[startIndex + 2];
        }
        #endregion ctors
        #region Inherited
        public override int Size { get { return 3; } }
        /// <summary>
        /// Only a flag of 1 reads as ON; 0 and any other value read as OFF.
        /// </summary>
        public override string Text { get { return "RMAC: " + _rmac + " Flag: " + (_flag == 1 ? "ON" : "OFF"); } }
        public override byte[] ByteArray
        {
            get
            {
                byte[] retarr = new byte[Size];
                ByteConverter.ToNetData(_rmac).CopyTo(retarr, 0);
                retarr[2] = _flag;
                return retarr;
            }
        }
        #endregion
        #region Data
        UInt16 _rmac;
        byte _flag;
        #endregion Data
    }

    #endregion NMSArrayDeviceSetting

    #endregion Type2

    #region Type3

    #region NMSArrayChannelParameterPair

    public class NMSArrayChannelParameterPair : NMSArrayType
    {
        #region ctors
        public NMSArrayChannelParameterPair(byte Modulation, byte ChannelWidth)
        {
            _modulation = Modulation;
            _channelWidth = ChannelWidth;
        }

        /// <summary>
        /// Two bytes: modulation at startIndex and channel width right after it, so 03 14 gives
        /// modulation 3 and width 20.
        /// </summary>
        public NMSArrayChannelParameterPair(byte[] data, int startIndex)
        {
            _modulation = data[startIndex];
            _channelWidth = data[startIndex + 1];
        }
        #endregion ctors
        #region Inherited
        public override int Size { get { return 2; } }
        public override string Text
        {
            get
            {
                return "Modulation: " + _modulation + " Channel Widht: " + _channelWidth;
            }
        }
        public override byte[] ByteArray
        {
            get { byte[] retValue = { _modulation, _channelWidth }; return retValue; }
        }
        #endregion
        #region Data
        byte _modulation;
        byte _channelWidth;
        #endregion Data
    }

    #endregion NMSArrayChannelParameterPair

    #endregion Type3

    #region Type4

    #region NMSArrayIPRoute

    public class NMSArrayIPRoute : NMSArrayType
    {
        #region ctors
        /// <summary>
        /// The fourteen-byte layout is a 4-byte address, a CIDR byte and a mode byte, then eight
        /// bytes. Those eight bytes hold a 4-byte gateway when mode is 1 and an 8-byte device name
        /// otherwise. Mode 1 leaves _dev as eight NUL characters, and other modes leave _gateway at
        /// 0. Only the device case needs all 14 bytes present; the gateway case needs 10.
        /// </summary>
        public NMSArrayIPRoute(byte[] data, int startIndex)
        {
            _ipAddr = ByteConverter.FromNetDataUInt32(BitConverter.GetBytes(BitConverter.ToUInt32(data, startIndex)));
            _cidr = data[startIndex + 4];
            _mode = data[startIndex + 5];
            if (_mode == 1)
            {
                _gateway = ByteConverter.FromNetDataUInt32(BitConverter.GetBytes(BitConverter.ToUInt32(data, startIndex + 6)));
            }
            else
            {
                // Array.Copy widens each byte to a char, one character per byte.
                Array.Copy(data, startIndex + 6, _dev, 0, 8);
            }
        }

        public NMSArrayIPRoute(UInt32 ipAddr, byte CIDR, UInt32 gateway)
        {
            _ipAddr = ipAddr;
            _cidr = CIDR;
            _gateway = gateway;
            _mode = 1;
        }

        private NMSArrayIPRoute(UInt32 ipAddr, byte CIDR, byte[] dev)
        {
            _ipAddr = ipAddr;
            _cidr = CIDR;
            Array.Copy(dev, _dev, _dev.Length);
            _mode = 0;
        }
        #endregion ctors

        #region Inherited
        public override int Size { get { return 14; } }
        public override string Text
        {
            get
            {
                string common = "IP Addr: " + +_ipAddr + ", CIDR: " + _cidr + ", mode: " + _mode;
                // The device name is shown with any NUL padding characters left in.
                string postfix = _mode == 1 ? " gateway:" + _gateway : " device:" + new string(_dev);
                return common + postfix;
            }
        }
        /// <summary>
        /// Mode 1 writes the gateway into bytes 6 to 9 and leaves bytes 10 to 13 zero. Other modes
        /// write each device character back as one byte, keeping only its low eight bits.
        /// </summary>
        public override byte[] ByteArray
        {
            get
            {
                byte[] retarr = new byte[Size];
                ByteConverter.ToNetData(_ipAddr).CopyTo(retarr, 0);
                retarr[4] = _cidr;
                retarr[5] = _mode;
                if (_mode == 1)
                {
                    ByteConverter.ToNetData(_gateway).CopyTo(retarr, 6);
                }
                else
                {
                    for (int n = 0; n < _dev.Length; n++)
                    {
                        retarr[6 + n] = (byte)_dev[n];
                    }
                }
                return retarr;
            }
        }
        #endregion Inherited

        #region Data
        UInt32 _ipAddr;
        byte _cidr;
        byte _mode;
        UInt32 _gateway;
        char[] _dev = new char[8];
        #endregion Data
    }

    #endregion NMSArrayIPRoute

    #region NMSArrayIPAddr

    public class NMSArrayIPAddr : NMSArrayType
    {
        #region ctors
        public NMSArrayIPAddr(UInt32 ip, byte mask, string device)
        {
            _ipAddr = ip;
            _cidr = mask;
            _device = device;
        }

        /// <summary>
        /// The device name is every byte from startIndex+5 to the end of the array, read as ASCII.
        /// A 9-byte row at offset 0 therefore yields a 4-character name and Size 9.
        /// </summary>
        public NMSArrayIPAddr(byte[] data, int startIndex)
        {
            _ipAddr = ByteConverter.FromNetDataUInt32(BitConverter.GetBytes(BitConverter.ToUInt32(data, startIndex)));
            _cidr = data[startIndex + 4];
            _device = Encoding.ASCII.GetString(data, startIndex + 5, data.Length - startIndex - 5);
        }
        #endregion ctors
        #region Inherited
        /// <summary>
        /// Counts one byte per device character, matching the ASCII encoding used in ByteArray.
        /// </summary>
        public override int Size { get { return 5 + _device.Length; } }
        public override string Text
        {
            get
            {
                return "IPAddr: " + _ipAddr + ", CIDR: " + _cidr + ", device: " + _device;
            }
        }
        public override byte[] ByteArray
        {
            get
            {
                byte[] retarr = new byte[Size];
                ByteConverter.ToNetData(_ipAddr).CopyTo(retarr, 0);
                retarr[4] = _cidr;
                Encoding.ASCII.GetBytes(_device).CopyTo(retarr, 5);
                return retarr;
            }
        }
        #endregion Inherited
        #region Data
        UInt32 _ipAddr;
        byte _cidr;
        string _device;
        #endregion Data
    }

    #endregion NMSArrayIPAddr

    #endregion Type4

    #region Type5

    #region NMSArrayPRRoute

    public class NMSArrayPRRoute : NMSArrayType
    {
        public const int DataSize = 5;
        #region ctors
        public NMSArrayPRRoute(UInt16 v1, UInt16 v2, byte v3)
        {
            _neighbor = v1;
            _remote = v2;
            _quality = v3;
        }

        /// <summary>
        /// Five bytes: neighbor at startIndex, remote at startIndex+2 and quality at startIndex+4.
        /// The two 16-bit fields go through the same ToUInt16 and GetBytes round trip into
        /// FromNetData as the device setting.
        /// </summary>
        public NMSArrayPRRoute(byte[] data, int startIndex)
        {
            _neighbor = ByteConverter.FromNetData(BitConverter.GetBytes(BitConverter.ToUInt16(data, startIndex)));
            _remote = ByteConverter.FromNetData(BitConverter.GetBytes(BitConverter.ToUInt16(data, startIndex + 2)));
            _quality = data[startIndex + 4];
        }
        #endregion ctors
        #region Inherited
        public override int Size { get { return DataSize; } }
        public override string Text { get { return "PRRoute - Neighbor:" + _neighbor + ", Remote: " + _remote + ", Quality:" + _quality; } }

        /// <summary>
        /// Writes the fields back at the same offsets the decoding constructor reads them from.
        /// </summary>
        public override byte[] ByteArray
        {
            get
            {
                byte[] retarr = new byte[Size];
                ByteConverter.ToNetData(_neighbor).CopyTo(retarr, 0);
                ByteConverter.ToNetData(_remote).CopyTo(retarr, 2);
                retarr[4] = _quality;
                return retarr;
            }
        }
        #endregion Inherited

        #region Data
        UInt16 _neighbor;
        UInt16 _remote;
        byte _quality;
        #endregion Data
    }

    #endregion NMSArrayPRRoute

    #endregion Type5
}
