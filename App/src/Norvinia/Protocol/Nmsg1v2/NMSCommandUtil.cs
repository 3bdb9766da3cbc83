/*
 * Turns a received command byte list into the matching command object by switching on its first
 * byte. MULTI and unlisted codes throw, so callers must catch unsupported commands.
 */
using System;
using System.Collections.Generic;

namespace Norvinia.Protocol.Nmsg1v2
{
	internal static class NMSCommandUtil
	{
		/// <summary>
		/// Creates NMSCommand object compatible for given command string
		/// </summary>
		/// <param name="cmd"></param>
		/// <returns></returns>
		public static NMSCommand commandFactory(List<byte> cmd)
		{
			// Each constructor gets the whole list, type byte included, and reads its fields from
			// index 1 on.
			switch ((NMSCommand.commandType)cmd[0])
			{
				case NMSCommand.commandType.VALUE:
					return new NMSCommandValue(cmd);
				case NMSCommand.commandType.ACK:
					return new NMSCommandAck(cmd);
				case NMSCommand.commandType.ERROR:
					return new NMSCommandError(cmd);
				case NMSCommand.commandType.GETVAL:
					return new NMSCommandGetVal(cmd);
				case NMSCommand.commandType.SETVAL:
					return new NMSCommandSetVal(cmd);
				default:
					throw new Exception("NMSCommandUtil: No Handler for this commandType: " + cmd[0]);
			}
		}
	}
}
