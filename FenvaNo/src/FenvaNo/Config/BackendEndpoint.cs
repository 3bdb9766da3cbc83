namespace FenvaNo.Config;


/// <summary>
/// Port stays 0 when the section leaves it out.
/// </summary>
public sealed class BackendEndpoint
{
    public string Scheme { get; set; } = "http";
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; }
}
