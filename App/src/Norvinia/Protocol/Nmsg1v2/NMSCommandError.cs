/*
 * Represents the ERROR reply, carrying the type of the failed command and an error code. It
 * encodes as the ERROR code byte, the failed command byte and the error code as two bytes, and it
 * has no payload or value ID.
 */
using System.Collections.Generic;
using Norvinia.Conversions;

namespace Norvinia.Protocol.Nmsg1v2
{
	public class NMSCommandError : NMSCommand
	{
		public commandType ErrorFor { get { return _errorCmd; } }
		public errCode ErrorCode { get { return _errorCode; } }

		private commandType _errorCmd;
		private errCode _errorCode;

		public NMSCommandError(commandType eCmd, errCode errorCode)
			: base(commandType.ERROR)
		{
			_errorCmd = eCmd;
			_errorCode = errorCode;
		}

		public NMSCommandError(List<byte> data)
			: base(commandType.ERROR)
		{
			_errorCmd = (commandType)data[1];

			// Bytes 2 and 3 are read with FromNetData, the counterpart of the ToNetData call in
			// GetData. A code not listed in errCode keeps its number, which GetErrorCodeText then
			// returns as digits.
			_errorCode = (errCode)ByteConverter.FromNetData(data.GetRange(2, 2).ToArray());
		}


		public override void GetData(List<byte> list)
		{
			list.Add((byte)_dType);
			list.Add((byte)_errorCmd);
			list.AddRange(ByteConverter.ToNetData((ushort)_errorCode));
		}



		public override List<byte> GetDataContentListCopy()
		{
			return null;
		}
		public override void GetDataContentListCopy(List<byte> list)
		{
		}

		public string GetErrorCodeText()
		{
			return _errorCode.ToString();
		}


		public override string ToString()
		{
			return GetCommandName() + "  '" + _errorCode + "' (for " + _errorCmd + " )";
		}
		
		public override Norvinia.Data.Nms1.NMSValueID GetNmsId()
		{
			return null;
		}
	}
}
