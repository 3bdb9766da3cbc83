/*
 * Defines the type/topic/payload JSON envelope for WebSocket messages and converts it to and from
 * text with one shared set of serializer options. Decoding rejects a null result, and encoding
 * writes a JSON null when the payload was never set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElteRex.Services;

/// <summary>Client → server and server → client WebSocket JSON shape.</summary>
public sealed class WsEnvelope
{
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("topic")] public string Topic { get; init; } = "";
    /// <summary>
    /// When left unset, this stays a default element of kind Undefined, which Encode replaces with
    /// null.
    /// </summary>
    [JsonPropertyName("payload")] public JsonElement Payload { get; init; }
}

public static class WsJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    public static WsEnvelope Decode(string json)
        => JsonSerializer.Deserialize<WsEnvelope>(json, Options) ?? throw new JsonException("empty json");

    /// <summary>
    /// Clone gives an element that does not depend on the parsed document staying alive.
    /// </summary>
    private static readonly JsonElement NullPayload = JsonDocument.Parse("null").RootElement.Clone();

    public static string Encode(WsEnvelope msg)
        => JsonSerializer.Serialize(msg.Payload.ValueKind == JsonValueKind.Undefined
            ? new WsEnvelope { Type = msg.Type, Topic = msg.Topic, Payload = NullPayload }
            : msg, Options);
}
