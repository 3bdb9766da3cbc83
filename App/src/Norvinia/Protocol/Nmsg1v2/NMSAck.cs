/*
 * Represents the ACK command that answers another command. It keeps the acknowledged command type
 * and the ack kind, and both constructors and GetData use the same three-byte layout: ACK code,
 * acknowledged command, ack kind.
 */
using System.Collections.Generic;

namespace Norvinia.Protocol.Nmsg1v2
{
	public class NMSCommandAck: NMSCommand
	{
		public ackType AckType { get { return _ackType; } }
		public commandType AckFor { get { return _ackCmd; } }

		private ackType _ackType;
		private commandType _ackCmd;

		public NMSCommandAck(commandType ackCMD, ackType type)
			: base(commandType.ACK)
		{
			_ackCmd = ackCMD;
			_ackType = type;
		}

		public NMSCommandAck(List<byte> data)
			: base(commandType.ACK)
		{
			// Byte 0 is the ACK code that the factory switched on, so the fields start at byte 1.
			_ackCmd = (commandType)data[1];
			_ackType = (ackType)data[2];
		}

		public override void GetData(List<byte> list)
		{
			list.Add((byte)_dType);
			list.Add((byte)_ackCmd);
			list.Add((byte)_ackType);
		}

		public override string ToString()
		{
			return GetCommandName() + "    '" + _ackType + "' (for " + _ackCmd + " )";
		}
		public override List<byte> GetDataContentListCopy()
		{
			return null;
		}
		public override void GetDataContentListCopy(List<byte> list)
		{
		}

		public override Norvinia.Data.Nms1.NMSValueID GetNmsId()
		{
			return null;
		}
	}
}
