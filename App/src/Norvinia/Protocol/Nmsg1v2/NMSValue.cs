/*
 * Represents the VALUE command carrying a value ID and its data. It uses the same layout as
 * SETVAL: type byte, length byte counting the two ID bytes plus the data, the ID, then the data.
 */
using System;
using System.Collections.Generic;
using Norvinia.Conversions;
using Norvinia.Data.Nms1;
using System.Collections.ObjectModel;

namespace Norvinia.Protocol.Nmsg1v2
{
	public class NMSCommandValue : NMSCommand
	{
		public NMSValueID ValueID
		{
			get { return _id; }
		}

		public ReadOnlyCollection<byte> ParameterData
		{
			get
			{
				// The read-only wrapper is created once and kept, and it still shows any later
				// change to the data list.
				if (_roData == null)
				{
					_roData = new ReadOnlyCollection<byte>(_data);
				}
				return _roData;
			}
		}
		private List<byte> _data = new List<byte>();
		private NMSValueID _id;
		private ReadOnlyCollection<byte> _roData;

		public NMSCommandValue(NMSValueID id, byte[] data)
			: base(commandType.VALUE)
		{
			_id = id;
			_data.AddRange(data);
		}

		public NMSCommandValue(List<byte> data)
			: base(commandType.VALUE)
		{
			// For 4D 04 00 10 AA BB the length is 4, the ID comes from 00 10 and the data is AA
			// BB. A length under 2 or beyond the received bytes throws ArgumentException.
			int length = data[1];
			if (length < 2 || data.Count < length + 2)
			{
				throw new ArgumentException("NMSCommandValue: invalid data length: " + length);
			}
			_id = (NMSValueID)ByteConverter.FromNetData(data.GetRange(2, 2).ToArray());
			_data.AddRange(data.GetRange(4, length - 2));
		}
		public override string ToString()
		{
			string tmp = GetCommandName() + "  " + _id.ToDottedString() + " data:";
			tmp += " " + BitConverter.ToString(_data.ToArray());
			return tmp;
		}

		public override void GetData(List<byte> list)
		{
			list.Add((byte)_dType);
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
}
