/*
 * Settings model holding named backend endpoints and this service's string settings, with
 * case-insensitive keys.
 */
namespace FenvaNo.Config;


public sealed class BackendConfig
{
    // Your appsettings sections
    public Dictionary<string, BackendEndpoint> Backends { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ThisService { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
