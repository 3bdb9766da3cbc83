/*
 * Requests the value at one address with a three-byte GETVAL (0x3A) message: the type byte
 * followed by the address as two bytes from ByteConverter. The buffer constructor reads the
 * address from offsets 1 and 2, and GetId exposes it, while the payload methods report none.
 */
using CommandArguments;
using App.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace App.Messages
{
    public class GetValueMessage : Messaging.Message
    {
        private Address _id;
        public Address Command()
        {
            return _id;
        }

        public GetValueMessage(Address id) : base(CommandType.GETVAL)
        {
            _id = id;
        }

        public GetValueMessage(List<byte> buffer) : base(CommandType.GETVAL)
        {
            // Needs at least three bytes. Offset 0 is the type byte and is skipped.
            _id = (Address)ByteConverter.Convert(buffer.GetRange(1, 2).ToArray());
        }

        public override void Serialize(List<byte> buffer)
        {
            buffer.Add((byte)_dType);
            buffer.AddRange((ByteConverter.Convert((ushort)_id)));
        }

        public override string ToString()
        {
            return (this.CommandName() + StringTable.GetString35() + _id.ToDisplayString());
        }

        public override List<byte> CopyPayload()
        {
            return null;
        }

        public override void AppendPayload(List<byte> buffer)
        {
        }

        public override Address GetId()
        {
            return _id;
        }
    }
}
