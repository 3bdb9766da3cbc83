/*
 * Base class of the NMS commands. Each subclass fixes its command type code in its constructor and
 * writes that code as the first byte in GetData. It exposes its payload and value ID through the
 * abstract copy methods and GetNmsId, which return null or add nothing when a command has none.
 */
using System;
using System.Collections.Generic;
namespace Norvinia.Protocol.Nmsg1v2
{
	public abstract class NMSCommand
	{
		public enum commandType { ACK = 0x22, ERROR = 0x2b, GETVAL = 0x3a, SETVAL = 0x45, VALUE = 0x4d, MULTI = 0x35 }
		public enum ackType { ACK_OK = 0x01, ACK_SENT = 0x02 }

		public enum errCode
		{
			ERROR_UNKNOWN,ERROR_CMD_DELETED ,ERROR_NO_ACCESS ,ERROR_NO_ROUTE,ERROR_UNSUPPORTED_ID ,ERROR_PROTOCOL_ERR ,
			ERROR_ARRAY_ERR_FULL =10 ,
			ERROR_ARRAY_ERR_INVALID_INDEX =11,
			ERROR_ARRAY_ERR_EMPTY =12,
			ERROR_ARRAY_ERR_TOO_LONG  =13,
			ERROR_NO_ERROR=0xffff,
			ERROR_TIMEOUT = 0xfffe
			
		};

		public commandType Type { get { return _dType; } }
		protected commandType _dType;



		public NMSCommand(commandType type)
		{
			_dType = type;
		}

		public abstract override string ToString();
		public abstract void GetData(List<byte> data);

		public void GetArrayDataContent(List<byte> dataContent, out int arrIdx)
		{
			List<byte> content = GetDataContentListCopy();
			arrIdx = -1;
			if (content == null)
				return;
			// The first two payload bytes are read as a big-endian array index and dropped:
			// payload 01 02 AA gives arrIdx 258 and appends only AA. A shorter payload keeps
			// arrIdx at -1 and is appended whole.
			if (content.Count >= 2)
			{
				arrIdx = (content[0] << 8) + content[1];
				content.RemoveAt(0);
				content.RemoveAt(0);
			}

			// copy content to out dataContent
			dataContent.AddRange(content);
		}
		public string GetCommandName()
		{
			string name = _dType.ToString("g");
			return name;
		}
		public abstract List<byte> GetDataContentListCopy();
		public abstract void GetDataContentListCopy(List<byte> list);

		public virtual Norvinia.Data.Nms1.NMSValueID GetNmsId()
		{
			return null;
		}
	}
}
