/*
 * Represents a VALUE (0x4D) message that reports the bytes held at one address. It uses the same
 * layout as the set-value message: type byte, a length byte equal to the data count plus 2, two
 * address bytes from ByteConverter, then the data. The buffer constructor checks the declared
 * length against the buffer before copying, and Serialize writes the layout back out.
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
    public class ValueMessage : Messaging.Message
    {
        private Address _id;
        public Address Command()
        {
            return _id;
        }

        private List<byte> _data = new List<byte>();
        /// <summary>
        /// Read-only wrapper created on the first CommandName call and reused after that. It wraps
        /// _data, so later changes to the list show through it.
        /// </summary>
        private ReadOnlyCollection<byte> _roData;

        public ReadOnlyCollection<byte> CommandName()
        {
            if (_roData == null)
            {
                _roData = new ReadOnlyCollection<byte>(_data);
            }

            return _roData;
        }

        public ValueMessage(Address id, byte[] data) : base(CommandType.VALUE)
        {
            _id = id;
            _data.AddRange(data);
        }

        public ValueMessage(List<byte> buffer) : base(CommandType.VALUE)
        {
            int length;
            if (buffer == null || buffer.Count < 4)
                throw new ArgumentException("Packet too short", "buffer");
            length = buffer[1];
            if (length < 2 || length - 2 > buffer.Count - 4)
                throw new ArgumentException("Invalid payload length", "buffer");
            _id = (Address)ByteConverter.Convert(buffer.GetRange(2, 2).ToArray());
            // Example: bytes 4D 04 xx yy 0A 0B give length 4, an address from xx yy, and data {0A,
            // 0B}. A length of 1, or one larger than the bytes present, throws ArgumentException.
            _data.AddRange(buffer.GetRange(4, length - 2));
        }

        public override string ToString()
        {
            return (base.CommandName() + StringTable.GetString192() + _id.ToDisplayString() + StringTable.CachedString2473() + StringTable.GetString35() + BinaryCodec.ToHexString(_data.ToArray()));
        }

        public override void Serialize(List<byte> buffer)
        {
            buffer.Add((byte)_dType);
            buffer.Add((byte)(_data.Count + 2));
            buffer.AddRange((ByteConverter.Convert((ushort)(_id))));
            buffer.AddRange(_data);
        }

        /// <summary>
        /// Returns a fresh list, so SerializeWithLength can strip its first two bytes without
        /// touching _data.
        /// </summary>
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
