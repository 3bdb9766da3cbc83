using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;

namespace Messaging
{
    /// <summary>
    /// Base of all frames. Serialize writes the whole frame starting with the type byte.
    /// CopyPayload returns only the data bytes, or null when the frame has none.
    /// </summary>
    public abstract class Message
    {
        protected CommandType _dType;

        /// <summary>
        /// Each value is the first byte of a frame, and MessageFactory uses it to pick the class.
        /// MULTI, GetValueLive and SETVLD have no case there, so parsing them throws.
        /// </summary>
        public enum CommandType
        {
            Ack     = 0x22,
            ERROR   = 0x2B,
            GETVAL  = 0x3A,
            SETVAL  = 0x45,
            VALUE   = 0x4D,
            MULTI   = 0x35,
            GetValueLive  = 0x12,
            SETVLD  = 0x0D
        }

        public enum AckType
        {
            AckOk              = 1,
            ACK_SENT            = 2,
        }

        /// <summary>
        /// All errors may be returned from a packet being sent from an external system to the gateway
        /// </summary>
        public enum ProtocolErrorCode
        {    
            ERROR_UNKNOWN                           = 0x0000,  ///< Unknown or unhandled error
            ERROR_CMD_DELETED                       = 0x0001,  ///< Requested command no longer exists
            ERROR_NO_ACCESS                         = 0x0002,  ///< No access, check username and password
            ERROR_NO_ROUTE                          = 0x0003,  ///< No Route to node available
            ERROR_UNSUPPORTED_ID                    = 0x0004,  ///< Command ID parameter in Value command was not form RCM 3110 Class ID list
            ERROR_PROTOCOL_ERR                      = 0x0005,  ///< Packet Payload length invalid
            ERROR_INVALID_VALUE                     = 0x0006,  ///< Device does not support this value for type or out of range
            ERROR_UNSUPPORTED_OPERATION             = 0x0007,  ///< Operation not supported on this device
            ERROR_ARRAY_ERR_FULL                    = 0x000A,   ///< Array is full
            ERROR_ARRAY_ERR_INVALID_INDEX           = 0x000B,   ///< Array index is invalid
            ERROR_ARRAY_ERR_EMPTY                   = 0x000C,   ///< Array is empty
            ERROR_ARRAY_ERR_TOO_LONG                = 0x000D,   ///< Size of data being set is greater than array data type size
            
            ERROR_NO_ERROR                          = 0xFFFF,  ///< No error (used for user post-process function)
            ERROR_TIMEOUT                           = 0xFFFE,  ///< Device did not respond within timeout (30 seconds)
        };

        public abstract override string ToString();
        public abstract void Serialize(List<byte> buffer);
        public abstract List<byte> CopyPayload();
        public abstract void AppendPayload(List<byte> buffer);

        /// <summary>
        /// Subclasses declare their own Command() and CommandName() that hide these, so the result
        /// depends on the static type of the reference.
        /// </summary>
        public CommandType Command()
        {
            return _dType;
        }

        /// <summary>
        /// Writes the payload without its first two bytes and returns those two bytes, high byte
        /// first, in header. Example: payload 01 02 03 gives header 0x0102 and writes 03.
        /// </summary>
        public void SerializeWithLength(List<byte> buffer, out int header)
        {
            List<byte> tmp = this.CopyPayload();
            header = -1;

            // header stays -1 for a null payload. A one-byte payload is written as is, also with
            // header -1.
            if (tmp == null)
                return;

            if (tmp.Count >= 2)
            {
                header = (tmp[0] << 8) + tmp[1];
                tmp.RemoveAt(0);
                tmp.RemoveAt(0);
            }

            buffer.AddRange(tmp);
        }

        public string CommandName()
        {
            return _dType.ToString(StringTable.StringAt594());
        }
        public Message(CommandType type)
        {
            _dType = type;
        }

        /// <summary>
        /// Frames without an address return null; Ack and Error override this to return null as
        /// well.
        /// </summary>
        public virtual CommandArguments.Address GetId()
        {
            return null;
        }
    }
}
