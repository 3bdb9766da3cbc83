/*
 * Defines the response status values and the SendBinResponse signature for answering an IchRequest
 * with body bytes, a length, a status, a content type and extra header text.
 */
using FenvaNo.IchProtocol;
using FenvaNo.BodyHandler;

namespace FenvaNo.Services
{
    public class IchInterface
    {
        public enum RespStatus
        {
            OK = 0,
            BadRequest = 1,
            InternalError = 2,
        }

        public void SendBinResponse(
                  ref IchRequest ichReq,
                  byte[] bodyBytes, int bodyLength,
                  RespStatus status,
                  string contentType,
                  string extraHeaders)
        {
        }
    } // Class
} // Namespace
