/*
 * Declares the key material struct and the enums that select a protection method and a key kind.
 */
using System.Security.Cryptography;

namespace Norvinia.Cryptography
{
    /// <summary> Vector key to crypt with </summary>
    public struct KeyProtectorData
    {
        public byte[] key;
        public byte[] IV;
        public int length;
    }

    public enum KeyProtectorMethods
    {
        /// <summary>
        /// No member is zero, so default(KeyProtectorMethods) matches neither algorithm.
        /// </summary>
        DESAlgorithm = 1,
        SimpleAlgorithm = 2
    }

    public enum KeyType
    {
        OEM_Firmware_Key,
        Config_File_Key,
        Settings_File_Key,
        Channel_Set_Key,
        /// <summary>
        /// None is last, so default(KeyType) is OEM_Firmware_Key, not None.
        /// </summary>
        None
    }
}
