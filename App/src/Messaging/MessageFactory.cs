/*
 * Turns a received byte list into a message object by switching on its first byte, the
 * CommandType. The whole list, type byte included, goes to the matching constructor.
 */
using CommandArguments;
using App.Messages.Requests;
using App.Resources;
using System;
using System.Collections.Generic;

namespace Messaging
{
    internal static class MessageFactory
    {
        public static Message Create(List<byte> data)
        {
            switch ((Message.CommandType)(data[0]))
            {
                case Message.CommandType.VALUE:
                    return new App.Messages.ValueMessage(data);

                case Message.CommandType.Ack:
                    return new App.Messages.AckMessage(data);

                case Message.CommandType.ERROR:
                    return new App.Messages.ErrorMessage(data);

                case Message.CommandType.GETVAL:
                    return new App.Messages.GetValueMessage(data);

                case Message.CommandType.SETVAL:
                    return new App.Messages.SetValueMessage(data);

                // Any other type byte, including MULTI, GetValueLive and SETVLD, throws an
                // exception with the byte's numeric value appended to the message. An empty list
                // throws earlier, on data[0].
                default:
                    throw new System.Exception(StringTable.StringAt593() + data[0].ToString());
            }
        }
    }
}
