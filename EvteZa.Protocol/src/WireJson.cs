/*
 * One shared options instance with web defaults: camelCase names, case-insensitive property
 * matching.
 */
using System.Text.Json;

namespace EvteZa.Protocol;

public static class WireJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}
