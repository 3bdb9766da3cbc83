/*
 * Represents an acknowledgement message of type Ack (0x22) that carries the acknowledged command
 * and an AckType. It is built either from values or from a received buffer, and Serialize writes
 * the same three-byte layout that the buffer constructor reads back. It has no payload or address,
 * so CopyPayload and GetId return null, and SerializeWithLength in Message leaves its header at -1
 * and appends nothing.
 */
using App.Resources;
using System.Collections.Generic;

namespace App.Messages
{
    public class AckMessage : Messaging.Message
    {
        private Messaging.Message.AckType _ackType;
        public Messaging.Message.AckType Command()
        {
            return _ackType;
        }

        private Messaging.Message.CommandType _ackCmd;
        public Messaging.Message.CommandType CommandName()
        {
            return _ackCmd;
        }

        public AckMessage(Messaging.Message.CommandType ackCmd, Messaging.Message.AckType ackType) : base(CommandType.Ack)
        {
            _ackCmd = ackCmd;
            _ackType = ackType;
        }

        /// <summary>
        /// Reads offset 1 as the acknowledged command and offset 2 as the AckType. Offset 0 holds
        /// the type byte and is not checked, and a buffer shorter than three bytes makes the
        /// indexer throw.
        /// </summary>
        public AckMessage(List<byte> buffer) : base(CommandType.Ack)
        {
            _ackCmd = (CommandType)buffer[1];
            _ackType = (AckType)buffer[2];
        }

        public override void Serialize(List<byte> buffer)
        {
            buffer.Add((byte)_dType);
            buffer.Add((byte)_ackCmd);
            buffer.Add((byte)_ackType);
        }

        public override string ToString()
        {
            return (base.CommandName() + StringTable.CachedString2474() + _ackType.ToString() + StringTable.CachedString2475() + _ackCmd.ToString() + StringTable.GetString353());
        }

        public override List<byte> CopyPayload()
        {
            return null;
        }

        public override void AppendPayload(List<byte> buffer)
        {
        }

        public override CommandArguments.Address GetId()
        {
            return null;
        }
    }
}
