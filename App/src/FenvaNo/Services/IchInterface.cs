namespace FenvaNo.Services;

public class IchInterface
{
    /// <summary>
    /// Explicit values keep the numbering fixed if members are reordered or new ones are added.
    /// </summary>
    public enum RespStatus
    {
        OK = 0,
        BadRequest = 1,
        InternalError = 2,
    }

    /// <summary>
    /// Send response back from a Listener to a non-procedural type caller (eg, multi-hop event message delivery or procedural exception handling).
    /// Responses back to procedural type callers are unnecessary and NA in the ICH framework.
    /// </summary>
    public void SendBinResponse(ref FenvaNo.IchProtocol.IchRequest ichReq, byte[] bodyBytes,
        int bodyLength, RespStatus status, string contentType, string extraHeaders)
    {        
    }    
}
