/*
 * Wraps a control message in JSON with short property names and keeps its body as a JsonElement.
 * Create serializes a value into Data with the shared options and the current version, and Read
 * deserializes it back with the same options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Protocol;

public sealed record ControlEnvelope(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("data")] JsonElement Data)
{
    public static ControlEnvelope Create<T>(string type, T value, long id = 0) =>
        new(ProtocolConstants.Version, type, id, JsonSerializer.SerializeToElement(value, ProtocolJson.Options));

    public T? Read<T>() => JsonSerializer.Deserialize<T>(Data, ProtocolJson.Options);
}
