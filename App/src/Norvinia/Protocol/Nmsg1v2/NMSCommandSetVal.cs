/*
 * Represents the SETVAL command, which writes a payload to a value ID. The layout is the SETVAL
 * code byte, a length byte counting the two ID bytes plus the payload, the ID, then the payload.
 * NMSCommandGetAllValues reuses it to send payload 01 to ID 1.3091.
 */
using System;
using System.Collections.Generic;
using Norvinia.Conversions;
using System.Collections.ObjectModel;
using Norvinia.Data.Nms1;

namespace Norvinia.Protocol.Nmsg1v2
{
	/// <summary>
	/// represents the SET command
	/// </summary>
	public class NMSCommandSetVal : NMSCommand
	{
		public NMSValueID NMSValueID
		{
			get { return _id; }
		}

		public ReadOnlyCollection<byte> ParameterData
		{
			get
			{
				return new ReadOnlyCollection<byte>(_data);
			}
		}
		private List<byte> _data = new List<byte>();
		private NMSValueID _id;

		public NMSCommandSetVal(NMSValueID id, byte[] data)
			: base(commandType.SETVAL)
		{
			_id = id;
			_data.AddRange(data);
		}

		public NMSCommandSetVal(List<byte> data)
			: base(commandType.SETVAL)
		{
			// The length byte covers the ID and the payload. For 45 05 0A 0B 01 02 03 the length
			// is 5, the ID comes from 0A 0B and the payload is 01 02 03. A length below 2 or
			// beyond the received bytes throws.
			int length = data[1];
			if (length < 2 || data.Count < length + 2)
			{
				throw new ArgumentException("NMSCommandSetVal: invalid data length: " + length);
			}
			_id = (NMSValueID)ByteConverter.FromNetData(data.GetRange(2, 2).ToArray());
			_data.AddRange(data.GetRange(4, length - 2));
		}

		public NMSCommandSetVal(NMSValueID id, NmsConsts.ACMD aCmd, byte[] data)
			: base(commandType.SETVAL)
		{
			_id = id;
			_data.AddRange(data);
		}


		
		public override string ToString()
		{
			string tmp = GetCommandName() + " " + _id.ToDottedString() + " data:";
			tmp += " " + BitConverter.ToString(_data.ToArray());
			return tmp;
		}

		public override void GetData(List<byte> list)
		{
			list.Add((byte)_dType);
			// Adding 2 for the ID bytes mirrors the subtraction in the parsing constructor.
			list.Add((byte)(_data.Count + 2));
			list.AddRange(ByteConverter.ToNetData((ushort)_id));
			list.AddRange(_data);
		}
		public override List<byte> GetDataContentListCopy()
		{
			List<byte> list = new List<byte>();
			foreach (byte b in _data)
			{
				list.Add(b);
			}
			return list;
		}
		public override void GetDataContentListCopy(List<byte> list)
		{
			foreach (byte b in _data)
			{
				list.Add(b);
			}
		}


		public override NMSValueID GetNmsId()
		{
			return _id;
		}

	}

	public sealed class NMSCommandGetAllValues : NMSCommandSetVal
	{
		public const string GetAllValueId = "1.3091";
		public NMSCommandGetAllValues()
			: base((NMSValueID)GetAllValueId, new byte[] { 1 })
		{
		}

		public override string ToString()
		{
			return "GetAllValues";
		}

	}
}
