/*
 * Carries a SETVAL (0x45) write of raw bytes to one address. On the wire it is the type byte, then
 * a length byte that counts the two address bytes plus the data, then the address as two bytes
 * from ByteConverter, then the data. Serialize writes this layout and the buffer constructor
 * validates it and reads it back. CopyPayload and AppendPayload expose only the data bytes, and
 * SerializeWithLength in Message uses CopyPayload.
 */
using CommandArguments;
using App.Resources;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace App.Messages
{
    public class SetValueMessage : Messaging.Message
    {
        private Address _id;
        public Address Command()
        {
            return _id;
        }

        private List<byte> _data = new List<byte>();
        /// <summary>
        /// Returns a new read-only wrapper on each call. The wrapper is a live view of _data, not a
        /// copy.
        /// </summary>
        public ReadOnlyCollection<byte> CommandName()
        {
            return new ReadOnlyCollection<byte>(_data);
        }

        public SetValueMessage(Address id, byte[] data) : base(CommandType.SETVAL)
        {
            _id = id;
            _data.AddRange(data);
        }

        public SetValueMessage(List<byte> buffer) : base(CommandType.SETVAL)
        {
            int length;
            if (buffer == null || buffer.Count < 4)
                throw new ArgumentException("Packet too short", "buffer");
            length = buffer[1];
            // The length byte must cover at least the address and must not claim more data than
            // follows offset 4. Example: a 7-byte buffer with length 5 passes (3 <= 3) and yields
            // 3 data bytes from offsets 4 to 6.
            if (length < 2 || length - 2 > buffer.Count - 4)
                throw new ArgumentException("Invalid payload length", "buffer");
            _id = (Address)ByteConverter.Convert(buffer.GetRange(2, 2).ToArray());
            _data.AddRange(buffer.GetRange(4, length - 2));
        }

        public SetValueMessage(Address id, Messaging.Codes.SetKind set, byte[] data) : base(CommandType.SETVAL)
        {
            _id = id;
            _data.AddRange(data);
        }

        public override string ToString()
        {
            return (base.CommandName() + StringTable.GetString35() + _id.ToDisplayString() + StringTable.CachedString2473() + StringTable.GetString35() + BinaryCodec.ToHexString(_data.ToArray()));
        }

        public override void Serialize(List<byte> buffer)
        {
            buffer.Add((byte)_dType);
            // The length is cast to byte, so it only round-trips while the data holds at most 253
            // bytes.
            buffer.Add((byte)(_data.Count + 2));
            buffer.AddRange((ByteConverter.Convert((ushort)(_id))));
            buffer.AddRange(_data);
        }

        public override List<byte> CopyPayload()
        {
            List<byte> payload = new List<byte>();

            foreach (byte dataByte in _data)
            {
                payload.Add(dataByte);
            }
            return payload;
        }

        public override void AppendPayload(List<byte> buffer)
        {
            foreach (byte dataByte in _data)
            {
                buffer.Add(dataByte);
            }
        }

        public override Address GetId()
        {
            return _id;
        }
    }
}
