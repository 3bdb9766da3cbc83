/*
 * Holds plain data types for key protection and holds no behavior.
 */
namespace Norvinia.Cryptography {

  public struct KeyProtectorData {
    public byte[] key;
    public byte[] IV;
    public int length;
  }

  public enum KeyProtectorMethods {
    /// <summary>
    /// Numbering starts at 1, so SimpleAlgorithm is 2 and the default value 0 names no member.
    /// </summary>
    DESAlgorithm = 1,
    SimpleAlgorithm
  }

  public enum KeyType {
    OEM_Firmware_Key,
    Config_File_Key,
    Settings_File_Key,
    Channel_Set_Key,
    None
  }
}
