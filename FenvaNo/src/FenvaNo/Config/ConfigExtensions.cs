/*
 * Builds configuration entries for the ThisService section from command-line switches,
 * env_-prefixed environment variables and an --orchport argument. Each helper only returns
 * mappings or key/value pairs; none writes configuration itself.
 */
using Serilog;

namespace FenvaNo.Config;


public static class ConfigExtensions
{
    public static readonly string[] DefaultSwitchMappingKeys =
    [
        // Orchestrator settings that touch the woker
        "BaseImageDir",
        "SqliteDbRelPath",

        // Networking
        "ASPNETCORE_URLS",
        "NETCO_TRACE",
        "ASPNETCORE_HTTPS_PORTS",
        "ASPNETCORE_HTTP_PORTS",
        "ASPNECORE_Kestrel__Endpoints__Http__Url",
        "ASPNECORE_Kestrel__Endpoints__Https__Url"
    ];


    /// <summary>
    /// Maps each key to a switch, e.g. BaseImageDir gives "--BaseImageDir" to
    /// "ThisService:BaseImageDir"; a repeated key makes ToDictionary throw.
    /// </summary>
    public static Dictionary<string, string> GetSwitchMappings(IEnumerable<string>? keys = null, string section = "ThisService")
        => (keys ?? DefaultSwitchMappingKeys).ToDictionary(
                c => "--" + c,
                c => section + ":" + c);


    /// <summary>
    /// An environment variable env_TraceFilter=D, with the prefix matched in any case, becomes
    /// ThisService:TraceFilter = D.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> GetEnvPrefixOverrides(string prefix = "env_")
        => Environment.GetEnvironmentVariables()
                      .Cast<System.Collections.DictionaryEntry>()
                      .Where(c => c.Key.ToString()!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                      .Select(c =>
                      {
                          var key = c.Key.ToString()!;
                          return new KeyValuePair<string, string>("ThisService:" + key[prefix.Length..], c.Value?.ToString());
                      });

    /// <summary>
    /// Iterator, so nothing runs until enumerated. It looks for --orchport followed by a positive
    /// integer; a trailing --orchport with no value is ignored.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> GetPortOverride(string[] args, IConfiguration config)
    {
        int? port = null;
        for (int i = 0; i < args.Length-1; i++) {
            if (args[i].Equals("--orchport", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(args[i + 1], out var p) && p > 0)
            {
                port = p;
                break;
            }
        }
        if (port is null) {
            yield break;
        }

        var section = config.GetSection("ThisService");
        var children = section.GetChildren().ToList();
        // The override applies only when ThisService has exactly one child with an absolute Uri;
        // otherwise nothing is yielded.
        if (children.Count != 1) {
            yield break;
        }

        var child = children[0];
        var currentUrl = child["Uri"];
        if (string.IsNullOrEmpty(currentUrl)) {
            yield break;
        }
        if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out var uri)) {
            yield break;
        }

        var updated = new UriBuilder(uri)
        {
            Port = port.Value
        }.Uri.ToString();

        yield return new KeyValuePair<string, string>(
            $"{section.Key}:{child.Key}:" + "Uri",
            updated
        );
    }
}
