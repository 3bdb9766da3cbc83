/*
 * Models an ERROR (0x2B) message that reports which command failed and with what error code.
 * Serialize writes the type byte, then the failed command byte, then the error code as two bytes
 * from ByteConverter, and the buffer constructor reads the same layout back from offsets 1 and 2.
 * Like the acknowledgement message it has no payload or address, so CopyPayload and GetId return
 * null.
 */
using CommandArguments;
using App.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace App.Messages
{
    public class ErrorMessage : Messaging.Message
    {
        private CommandType _errorCmd;
        public CommandType Command()
        {
            return _errorCmd;
        }

        private Messaging.Codes.ErrorCode _errorCode;
        public Messaging.Codes.ErrorCode CommandName()
        {
            return _errorCode;
        }

        public ErrorMessage(CommandType errorCmd, Messaging.Codes.ErrorCode errorCode) : base(CommandType.ERROR)
        {
            _errorCmd = errorCmd;
            _errorCode = errorCode;
        }

        public ErrorMessage(List<byte> buffer) : base(CommandType.ERROR)
        {
            _errorCmd = (CommandType)buffer[1];
            // The code occupies offsets 2 and 3, so GetRange throws if the buffer has fewer than
            // four bytes.
            _errorCode = (Messaging.Codes.ErrorCode)ByteConverter.Convert(buffer.GetRange(2, 2).ToArray());
        }

        public override void Serialize(List<byte> buffer)
        {
            buffer.Add((byte)_dType);
            buffer.Add((byte)_errorCmd);
            buffer.AddRange((ByteConverter.Convert((ushort)((int)_errorCode))));
        }

        public override List<byte> CopyPayload()
        {
            return (null);
        }

        public override void AppendPayload(List<byte> buffer)
        {
        }

        public string ErrorCodeName()
        {
            return _errorCode.ToString();
        }

        public override string ToString()
        {
            return (base.CommandName() + StringTable.CachedString2476() + _errorCode.ToString() + StringTable.CachedString2475() + _errorCmd.ToString() + StringTable.GetString353());
        }

        public override Address GetId()
        {
            return null;
        }

    }
}
