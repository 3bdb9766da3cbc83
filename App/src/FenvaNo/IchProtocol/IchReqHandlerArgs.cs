using FenvaNo.BodyHandler;

namespace FenvaNo.IchProtocol;

/// Estructura que agrupa los 6 parámetros que siempre recibe el handler.
public struct IchReqHandlerArgs
{
    /// <summary>
    /// Every field is nullable, so a default instance has all six null.
    /// </summary>
    public IchRequest?         ichReq;          // Request ya construido
    public VariantBody?        body;            // Body derivado del padre
    public string?             pageName;        // Servicio concreto ya resuelto
    public string?             optUrlParams;    // Query-string opcional
    public string?             responseString;  // Respuesta devuelta por handler anterior
    public string?             sfunc;           // Operación (Add, Find, FindOptions…)
}
