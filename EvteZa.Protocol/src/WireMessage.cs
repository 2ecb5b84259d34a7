/*
 * Envelope with raw JSON data; Read deserializes it using the shared options and throws on JSON
 * null.
 */
using System.Text.Json;

namespace EvteZa.Protocol;

public sealed record WireMessage(string Type, string Id, JsonElement Data)
{
    public T Read<T>() => JsonSerializer.Deserialize<T>(Data, WireJson.Options)
        ?? throw new JsonException("Missing message data.");
}
