/*
 * Defines one enumeration of data encoding kinds and holds no logic.
 */
namespace Norvinia.Conversions {

  public enum DataEncoding {
    BinASCHEX,
    Raw,
    TextASC,
    TextUTF8,
    HybridTextSingleQuote,
    HybridTextDoubleQuote
  }
}
