using System;

namespace FenvaNo.Config;

/// <summary>
/// Representa la URL de salida de un subservicio.
/// </summary>
public sealed class BackendEndpoint
{
    public string Scheme { get; set; } = Uri.UriSchemeHttp;
    public string Host   { get; set; } = "localhost";
    /// <summary>
    /// Port has no default and stays 0 unless configured.
    /// </summary>
    public int    Port   { get; set; }
}
