/*
 * Builds a fixed SETVAL request. The address comes from the string table and the data is the
 * single byte 1, so Serialize emits the type byte, a length of 3, the two address bytes and then
 * 1.
 */
using System.Reflection.Emit;
using CommandArguments;
using App.Messages;
using App.Resources;

namespace App.Messages.Requests
{
    /// <summary>
    /// Shortcut request that queries all values
    /// </summary>
    public sealed class GetAllValuesMessage : SetValueMessage
    {
        public const string GetAllValueId = "1.3091";
        public GetAllValuesMessage(): base((Address) StringTable.StringAt471(), new byte[] {1})
        {
        }

        public override string ToString()
        {
            return StringTable.CachedString2858();
        }
    }
}
