using Norvinia.Conversions;

namespace Norvinia.Data.Nms1
{
    /// <summary>
    /// An NMS parameter value kept as bytes; EncodedString is their hex text (the key of NMSStaticChoises).
    /// </summary>
    public class NMSParameterHexData : NMSParameter
    {
        private byte[] _data;

        public NMSParameterHexData(byte[] data)
            : base(ParameterType.MIXED_STRING)
        {
            _data = data ?? new byte[0];
        }

        public string EncodedString { get { return TypeConverter.BytesToHexString(_data); } }

        public override string asString() { return EncodedString; }

        public override byte[] asArray() { return _data; }

        public override void setValue(string val) { _data = TypeConverter.GetBytesFromHexString(val); }
    }
}
