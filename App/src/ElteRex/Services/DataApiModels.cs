using System.Collections.Generic;
using System.Text.Json.Serialization;
using ya;
namespace ElteRex.Services;

public class DataApiRequest
{
    [JsonPropertyName("verb")] public string Verb { get; set; } = yy.B();

    [JsonPropertyName("media")] public string Media { get; set; } = yy.B();
    [JsonPropertyName("prot")] public string Prot { get; set; } = yy.B();
    /// <summary>
    /// Stays 0 when absent from incoming JSON, as does TimeoutMs.
    /// </summary>
    [JsonPropertyName("errorBudget")] public int ErrorBudget { get; set; }
    [JsonPropertyName("timeoutMs")] public int TimeoutMs { get; set; }

    /// <summary>
    /// Starts empty so items can be added without a null check.
    /// </summary>
    [JsonPropertyName("data")] public List<DataApiItem> Data { get; set; } = new();
}

public class DataApiItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = yy.B();
    [JsonPropertyName("v")] public string V { get; set; } = yy.B();
    /// <summary>
    /// Left out of the JSON when null rather than written as null; IOpt and F behave the same.
    /// </summary>
    [JsonPropertyName("idx")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Idx { get; set; }

    [JsonPropertyName("iopt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IOpt { get; set; }

    [JsonPropertyName("f")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? F { get; set; }
}

public class DataApiResponse
{
    /// <summary>
    /// Unlike the request's Verb, this one is omitted from output when null.
    /// </summary>
    [JsonPropertyName("verb")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Verb { get; set; }

    [JsonPropertyName("status")] public string Status { get; set; } = yy.B();
    [JsonPropertyName("error")] public string Error { get; set; } = yy.B();

    [JsonPropertyName("media")] public string Media { get; set; } = yy.B();
    [JsonPropertyName("prot")] public string Prot { get; set; } = yy.B();
    [JsonPropertyName("api")] public string API { get; set; } = yy.B();

    [JsonPropertyName("data")] public List<DataApiItem> Data { get; set; } = new();
}
