using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace FenvaNo.Config;

public static class ConfigExtensions
{
    public static readonly string[] DefaultSwitchMappingKeys =
    {
        "-netcoId", "-N", "-p", "-P", "-d", "-e", "-o", "-O",
    };

    public static Dictionary<string, string> GetSwitchMappings(IEnumerable<string>? keys = null, string section = "ThisService")
    {
        return (keys ?? DefaultSwitchMappingKeys)
            .ToDictionary(k => "--" + k.TrimStart('-'), k => section + ":" + k.TrimStart('-'));
    }

    public static IEnumerable<KeyValuePair<string, string>> GetEnvPrefixOverrides(string prefix = "env_")
    {
        return Environment.GetEnvironmentVariables()
            .Cast<DictionaryEntry>()
            .Where(e => e.Key.ToString()!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(e => new KeyValuePair<string, string>("ThisService:" + e.Key.ToString()![prefix.Length..], e.Value?.ToString()));
    }
    
    /// <summary>
    /// Si se pasa --port N desde la CLI, localiza la URL configurada
    /// para el único subservicio y la reconstruye con el nuevo puerto.
    /// </summary>
    public static IEnumerable<KeyValuePair<string,string>> GetPortOverride(
        string[] args, IConfiguration config)
    {
        // 1) ¿Se pasó --port N?
        var port = 0;
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i].Equals("--port", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(args[i + 1], out var p) && p > 0)
            {
                port = p;
                break;
            }
        if (port == 0) yield break;

        // 2) Nos quedamos con el único subservicio de ThisService:Services
        var svcs = config.GetSection("ThisService:Services")
            .GetChildren().ToList();
        if (svcs.Count != 1) yield break;
        var svc = svcs[0];

        // 3) Recuperamos la URL configurada y cambiamos únicamente el puerto
        var currentUrl = svc["url"];
        if (string.IsNullOrEmpty(currentUrl)) yield break;
        if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out var uri)) yield break;

        var newUrl = new UriBuilder(uri) { Port = port }.Uri.ToString();

        // 4) Escribimos la URL reconstruida como si viniera de --ThisService:Services:<nombre>:url
        yield return new KeyValuePair<string,string>(
            $"ThisService:Services:{svc.Key}:url", newUrl);
    }
}
