/*
 * Defines the base for typed NMS parameter values and static helpers that turn raw parameter bytes
 * into display text and text back into bytes according to a ParameterType. Numeric types go
 * through the ToNetData and FromNetData conversions, and endianSwap and conditionalSwap reverse 2-
 * and 4-byte values. The concrete subclasses describe array commands: each holds a one-byte
 * command ID, optionally a 16-bit row index and row data, reports type NONE, rejects setValue, and
 * lays its fields out as bytes in asArray.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Norvinia.Conversions;

namespace Norvinia.Data.Nms1
{
    public abstract class NMSParameter
    {
        /// <summary>
        /// Types not named in a helper's switch fall to its default: size 0, hex text, and
        /// StrToByteArray encoding.
        /// </summary>
        public enum ParameterType
        {
            NONE,
            UINT8,
            UINT16,
            UINT32,
            UINT64,
            BOOLEAN,
            INT8,
            INT16,
            INT32,
            WORD,
            STRING,
            RSSI_RECORD_TYPE_1,
            RSSI_RECORD_TYPE_2,
            BYTE,
            VIRTUAL_ROUTE,
            SOURCE_ROUTE,
            IDENTIFIER_LIST,
            DATE,
            DATETIME,
            ALARM_BITS_1,
            DIAGNOSTICS_MESSAGE_1,
            RSSI_CALIBRATION_VALUES,
            ACCESS_1,
            PACKET_FILTER_NAME,
            PACKET_FILTER_HEADER,
            PACKET_FILTER_LINES,
            MIXED_STRING,
            PACKET_FILTER_EX,
            ARRAY,
            PRROUTE_ARRAY,
            IP_ROUTE_ARRAY,
            IP_ADDR_ARRAY,
        }

        /// <summary>
        /// Set once by the constructor; the array command subclasses pass NONE.
        /// </summary>
        protected ParameterType _type;
        public ParameterType Type
        {
            get { return _type; }
        }

        protected NMSParameter(ParameterType type)
        {
            _type = type;
        }

        public abstract string asString();
        public abstract byte[] asArray();
        public abstract void setValue(string val);

        /// <summary>
        /// Fixed-width types return their byte width and STRING and ACCESS_1 return byteCount as
        /// given, so ParameterSize(5, UINT32) is 4 and ParameterSize(5, STRING) is 5; every other
        /// type returns 0.
        /// </summary>
        public static int ParameterSize(int byteCount, ParameterType type)
        {
            int r;
            switch (type)
            {
                case ParameterType.UINT8:
                case ParameterType.BOOLEAN:
                case ParameterType.INT8:
                case ParameterType.BYTE:
                    r = 1;
                    break;
                case ParameterType.UINT16:
                case ParameterType.INT16:
                case ParameterType.WORD:
                    r = 2;
                    break;
                case ParameterType.UINT32:
                case ParameterType.INT32:
                    r = 4;
                    break;
                case ParameterType.UINT64:
                    r = 8;
                    break;
                case ParameterType.STRING:
                case ParameterType.ACCESS_1:
                    r = byteCount;
                    break;
                default:
                    r = 0;
                    break;
            }
            return r;
        }

        public static string ParameterAsString(byte[] data, ParameterType type)
        {
            // Numbers and booleans go through string.Format with "{0}", so BOOLEAN prints True or
            // False depending on whether the first byte is nonzero.
            string format = "{0}";
            string ret = string.Empty;
            try
            {
                switch (type)
                {
                    case NMSParameter.ParameterType.BOOLEAN:
                        ret = string.Format(format, (data[0] > 0));
                        break;
                    case ParameterType.UINT8:
                    case ParameterType.BYTE:
                        ret = string.Format(format, data[0]);
                        break;
                    case ParameterType.INT8:
                        // The byte is reinterpreted as signed, so 0xFF prints as -1.
                        ret = string.Format(format, (sbyte)data[0]);
                        break;
                    case ParameterType.UINT16:
                    case ParameterType.WORD:
                        ret = string.Format(format, data.FromNetData());
                        break;
                    case ParameterType.INT16:
                        ret = string.Format(format, data.FromNetDataInt16());
                        break;
                    case ParameterType.UINT32:
                        ret = string.Format(format, data.FromNetDataUInt32());
                        break;
                    case ParameterType.INT32:
                        ret = string.Format(format, data.FromNetDataInt32());
                        break;
                    case ParameterType.STRING:
                        ret = TypeConverter.BytesToString(data);
                        break;
                    default:
                        ret = TypeConverter.BytesToHexString(data);
                        break;
                }
            }
            catch (Exception)
            {
                // Any failure, such as an empty array in a one-byte case, falls back to the hex
                // form of the whole array.
                ret = TypeConverter.BytesToHexString(data);
            }
            return ret;
        }

        public static byte[] StringAsByteArray(string param, ParameterType type)
        {
            bool howGo = true;
            // Drops the success flag, so parse failures are invisible to callers of this overload.
            return StringAsByteArray(param, type, out howGo);
        }

        public static byte[] StringAsByteArray(string param, ParameterType type, out bool howGo)
        {
            // The preallocated array matters only for the one-byte cases that write data[0]; every
            // other case replaces it. A null param throws here on Length.
            byte[] data = new byte[ParameterSize(param.Length, type)];
            // Starts true; the parse helpers overwrite it with their own success flag.
            howGo = true;
            switch (type)
            {
                case ParameterType.BOOLEAN:
                    data[0] = Convert.ToByte(TypeConverter.FlexParseBoolean(param));
                    break;
                case ParameterType.UINT8:
                case ParameterType.BYTE:
                    ushort val0 = TypeConverter.StrictParseUint16(param, out howGo);
                    // Values above 255 clear howGo and leave data[0] at 0, so "300" yields a
                    // single 0 byte with howGo false.
                    if (val0 > byte.MaxValue)
                        howGo = false;
                    else
                        data[0] = (byte)val0;
                    break;
                case ParameterType.INT8:
                    int val = TypeConverter.StrictParseSint8(param, out howGo);
                    // unchecked keeps the two's-complement bits, so -1 becomes 0xFF.
                    data[0] = unchecked((byte)(sbyte)val);
                    break;
                case ParameterType.UINT16:
                case ParameterType.WORD:
                    ushort val2 = TypeConverter.StrictParseUint16(param, out howGo);
                    data = val2.ToNetData();
                    break;
                case ParameterType.INT16:
                    short val3 = TypeConverter.StrictParseSint16(param, out howGo);
                    data = val3.ToNetData();
                    break;
                case ParameterType.UINT32:
                    uint val4 = TypeConverter.StrictParseUint32(param, out howGo);
                    data = val4.ToNetData();
                    break;
                case ParameterType.INT32:
                    int val5 = TypeConverter.StrictParseSint32(param, out howGo);
                    data = val5.ToNetData();
                    break;
                case ParameterType.MIXED_STRING:
                    // MIXED_STRING text is read as hex rather than as characters.
                    data = TypeConverter.GetBytesFromHexString(param);
                    break;
                default:
                    // Remaining types, STRING and ACCESS_1 included, use StrToByteArray, whose
                    // result replaces the preallocated array.
                    data = TypeConverter.StrToByteArray(param);
                    break;
            }
            return data;
        }

        public static byte[] endianSwap(byte[] data, ParameterType type)
        {
            // 2-byte values use Swap and 4-byte ones Swap4; WORD, UINT64 and all other types are
            // returned unchanged as the same array.
            switch (type)
            {
                case ParameterType.UINT16:
                case ParameterType.INT16:
                    return data.Swap();
                case ParameterType.UINT32:
                case ParameterType.INT32:
                    return data.Swap4();
                default:
                    return data;
            }
        }

        public static byte[] conditionalSwap(byte[] data, ParameterType type)
        {
            // On a big-endian host data comes back untouched; on little-endian hosts it goes
            // through endianSwap.
            if (!BitConverter.IsLittleEndian)
                return data;

            return endianSwap(data, type);
        }

    }// class NMSParameter

    /// <summary>
    /// Serialises as the ACMD byte, the index as 2 bytes via ToNetData, then the row data; a 4-byte
    /// row gives 7 bytes.
    /// </summary>
    public class NMSParameterArraySetRowArrCmd : NMSParameter
    {
        private byte _id;
        public byte ACMD
        {
            get { return _id; }
            set { _id = value; }
        }
        protected NMSArrayRow _row;

        private UInt16 _index;
        public ushort Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public NMSParameterArraySetRowArrCmd(byte acmd, NMSArrayRow row)
            : base(ParameterType.NONE)
        {
            _id = acmd;
            // The index is copied from the row at construction; changing Index later alters only
            // the encoded index, not the row.
            _index = row.Index;
            _row = row;
        }
        public override string asString()
        {
            return "ACMD id: " + _id + ", index: " + _index;
        }
        public override void setValue(string val)
        {
            // Command parameters cannot be set from text.
            throw new NotSupportedException();
        }

        public override byte[] asArray()
        {
            byte[] rowData = _row.RowData;
            byte[] cmdRowData = new byte[3 + rowData.Length];
            cmdRowData[0] = _id;
            ByteConverter.ToNetData(_index).CopyTo(cmdRowData, 1);
            rowData.CopyTo(cmdRowData, 3);
            return cmdRowData;
        }
    }// class SetRowAcmd

    /// <summary>
    /// Same fields as the set-row command, but asArray leaves out the index: the ACMD byte then the
    /// row data, so a 4-byte row gives 5 bytes, while asString still reports the index.
    /// </summary>
    public class NMSParameterArrayAddRowArrCmd : NMSParameterArraySetRowArrCmd
    {
        public NMSParameterArrayAddRowArrCmd(byte acmd, NMSArrayRow row)
            : base(acmd, row)
        {
        }

        public override byte[] asArray()
        {
            byte[] rowData = _row.RowData;
            byte[] cmdRowData = new byte[1 + rowData.Length];
            cmdRowData[0] = ACMD;
            rowData.CopyTo(cmdRowData, 1);
            return cmdRowData;
        }
    }// class AddRowAcmd

    /// <summary>
    /// A bare array command whose asArray returns just its one ACMD byte.
    /// </summary>
    public class NMSParameterArrayCmd : NMSParameter
    {
        private byte _id;

        public NMSParameterArrayCmd(byte acmd)
            : base(ParameterType.NONE)
        {
            _id = acmd;
        }
        public override string asString()
        {
            return "ACMD: " + _id;
        }
        public override void setValue(string val)
        {
            throw new NotSupportedException();
        }

        public override byte[] asArray()
        {
            byte[] args = new byte[] { _id };
            return args;
        }
    }// class NMSParameterArrayCmd

    /// <summary>
    /// Encodes the ACMD byte and the index as 2 bytes via ToNetData, always 3 bytes, and can be
    /// rebuilt from such bytes.
    /// </summary>
    public class NMSParameterArrayShortACmd : NMSParameter
    {
        private byte _id;
        public byte ACMD
        {
            get { return _id; }
            set { _id = value; }
        }

        private UInt16 _index;
        public UInt16 Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public NMSParameterArrayShortACmd(byte acmd, UInt16 index)
            : base(ParameterType.NONE)
        {
            _id = acmd;
            _index = index;
        }

        public override void setValue(string val)
        {
            throw new NotSupportedException();
        }

        public NMSParameterArrayShortACmd(byte[] data)
            : base(ParameterType.NONE)
        {
            _id = data[0];
            // BitConverter reads and rewrites bytes 1 and 2 in host order, so they reach
            // FromNetData unchanged, mirroring the ToNetData in asArray; fewer than 3 bytes makes
            // BitConverter throw.
            _index = BitConverter.GetBytes(BitConverter.ToUInt16(data, 1)).FromNetData();
        }

        public override string asString()
        {
            return "ACMD id: " + _id + ", index: " + _index;
        }

        public override byte[] asArray()
        {
            byte[] args = new byte[3];
            args[0] = _id;
            ByteConverter.ToNetData(_index).CopyTo(args, 1);
            return args;
        }
    }// class ShortACmd

}// namespace
