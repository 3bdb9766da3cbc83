/*
 * Represents the GETVAL request for one value ID. It encodes as the GETVAL code byte plus the
 * two-byte ID, has no payload, and returns its ID from GetNmsId.
 */
using System.Collections.Generic;
using Norvinia.Conversions;
using Norvinia.Data.Nms1;

namespace Norvinia.Protocol.Nmsg1v2
{
	public class NMSCommandGetVal : NMSCommand
	{
		public NMSValueID ValueID { get { return _id; } }

		public NMSCommandGetVal(NMSValueID id)
			: base(commandType.GETVAL)
		{
			_id = id;
		}

		public NMSCommandGetVal(List<byte> data)
			: base(commandType.GETVAL)
		{
			// Byte 0 is the GETVAL code, so the ID is taken from bytes 1 and 2.
			_id = (NMSValueID)
				ByteConverter.FromNetData(data.GetRange(1, 2).ToArray());
		}

		public override void GetData(List<byte> list)
		{
			list.Add((byte)_dType);
			list.AddRange(ByteConverter.ToNetData((ushort)_id));
		}

		public override string ToString()
		{
			return GetCommandName() + " " + _id.ToDottedString();
		}

		public override List<byte> GetDataContentListCopy()
		{
			return null;
		}
		public override void GetDataContentListCopy(List<byte> list)
		{
		}
		
		public override NMSValueID GetNmsId()
		{ 
			return _id; 
		}

		private NMSValueID _id;
	}
}
