using Norvinia.Conversions;

namespace Norvinia.Protocol.Transaction
{
  /// <summary>
  /// A tentative auxiliary data structure carrying data in a format that may get
  /// serialized something like that; 
  /// {"data":[{"id":1,"value":"8081","encoding":"DECIMAL","commop":"NOP - no operation","from":"NmsNorviniaService"}]}
  /// Most of the data fields in this class were copied from BDA.
  /// </summary>
  public class TextDataAtom
  {
    public string ID;
    public string Value;
    public int ArrIdx;
    public DataEncoding Encoding;
    public string CommonOp;
    public string ItemOp;
    public string OvrdFrom;
    public string OvrdTo;
    public string OvrdAddr;
    public string Opt1;
    public int TrnTimeoutMs;
    public int TranspFrameEndTmoMs;
    public int OptDelayMs;
    public int TrnDurationMs;
    public int AckDurationMs;
    public string OptErrorMsg;
    public int Retries;
    public int Repeats;

    /// <summary>
    /// A workaround to provide a shared initialization routine...
    /// </summary>
    protected void _Init()
    {
      // Only ID and Value start as empty strings. CommonOp, ItemOp, the override fields, Opt1 and
      // OptErrorMsg stay null until assigned.
      ID = "";
      Encoding = DataEncoding.BinASCHEX;
      Value = "";
      OptDelayMs = 0;
      TrnDurationMs = 0;
      AckDurationMs = 0;
      TrnTimeoutMs = 0;
      TranspFrameEndTmoMs = 0;
      ArrIdx = -1;
      Retries = Repeats = 0;
    }

    /// <summary>
    /// The constructors are repeated in 3 instances due to the necessity of 
    /// copy-constructor: As a class variable can not be used at least before a instance has been invoked
    /// </summary>
    public TextDataAtom()
    {
      _Init();
    }

    /// <summary>
    /// Copies every field of prevTextDataAtom, which must not be null.
    /// </summary>
    public TextDataAtom(TextDataAtom prevTextDataAtom)
    {
      _Init();
      ID = prevTextDataAtom.ID;
      Value = prevTextDataAtom.Value;
      Encoding = prevTextDataAtom.Encoding;
      CommonOp = prevTextDataAtom.CommonOp;
      OvrdFrom = prevTextDataAtom.OvrdFrom;
      OvrdTo = prevTextDataAtom.OvrdTo;
      OvrdAddr = prevTextDataAtom.OvrdAddr;
      Opt1 = prevTextDataAtom.Opt1;
      OptDelayMs = prevTextDataAtom.OptDelayMs;
      TrnDurationMs = prevTextDataAtom.TrnDurationMs;
      AckDurationMs = prevTextDataAtom.AckDurationMs;
      TrnTimeoutMs = prevTextDataAtom.TrnTimeoutMs;
      TranspFrameEndTmoMs = prevTextDataAtom.TranspFrameEndTmoMs;
      OptErrorMsg = prevTextDataAtom.OptErrorMsg;
      ArrIdx = prevTextDataAtom.ArrIdx;
      ItemOp = prevTextDataAtom.ItemOp;
      Retries = prevTextDataAtom.Retries;
      Repeats = prevTextDataAtom.Repeats;
    }


    public TextDataAtom(string id)
    {
      _Init();
      ID = id;
    }

    public TextDataAtom(string id, string val)
    {
      _Init();
      ID = id;
      Value = val;
    }


    /// <summary>
    /// A wrapper for faster coding
    /// </summary>
    /// <param name="bda"></param>
    public void CopyFromBda(BinaryDataAtom bda)
    {
      // The data id becomes ID, and the other fields are copied one to one except the encoding,
      // which this atom keeps.
      this.ID = bda.DataId;
      // Value is rendered with this atom's current Encoding, not the atom's own encoding, so
      // Encoding has to be set before this call.
      this.Value = bda.GetDataString(Encoding);
      this.CommonOp = bda.CommonOp;
      this.OvrdFrom = bda.OvrdFrom;
      this.OvrdTo = bda.OvrdTo;
      this.OvrdAddr = bda.OvrdAddr;
      this.Opt1 = bda.Opt1;
      this.OptDelayMs = bda.OptDelayMs;
      this.TrnDurationMs = bda.TrnDurationMs;
      this.AckDurationMs = bda.AckDurationMs;
      this.TrnTimeoutMs = bda.TrnTimeoutMs;
      this.TranspFrameEndTmoMs = bda.TranspFrameEndTmoMs;
      this.OptErrorMsg = bda.OptErrorMsg;
      this.ArrIdx = bda.ArrIdx;
      this.ItemOp = bda.ItemOp;
      this.Retries = bda.Retries;
      this.Repeats = bda.Repeats;
    }

    /// <summary>
    /// Value is not written back, and Encoding goes into DataEncodingInfo.
    /// </summary>
    public void CopyToBda(ref BinaryDataAtom bda)
    {
      bda.DataId = this.ID;
      bda.DataEncodingInfo = this.Encoding;
      bda.CommonOp = this.CommonOp;
      bda.OvrdFrom = this.OvrdFrom;
      bda.OvrdTo = this.OvrdTo;
      bda.OvrdAddr = this.OvrdAddr;
      bda.Opt1 = this.Opt1;
      bda.OptDelayMs = this.OptDelayMs;
      bda.TrnTimeoutMs = this.TrnTimeoutMs;
      bda.TranspFrameEndTmoMs = this.TranspFrameEndTmoMs;
      bda.TrnDurationMs = this.TrnDurationMs;
      bda.AckDurationMs = this.AckDurationMs;
      bda.TrnDurationMs = this.TrnDurationMs;
      bda.OptErrorMsg = this.OptErrorMsg;
      bda.ArrIdx = this.ArrIdx;
      bda.ItemOp = this.ItemOp;
      bda.Retries = this.Retries;
      bda.Repeats = this.Repeats;
    }
  }//End of class
}
