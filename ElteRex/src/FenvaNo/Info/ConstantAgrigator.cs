namespace FenvaNo.Info;

/// <summary>
/// Configuration keys read at start.
/// </summary>
public static class ConstantAgrigator
{
    // optional text printed at start (same key as PelviLio's)
    public const string STANDARD_COMMON_APPLICATION_DATA = "ThisService:hellomsg";
}
