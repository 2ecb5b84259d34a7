/*
 * Holds a connection id, a PIN and an expiry; DeviceToken defaults to null, and both flags are
 * omitted from JSON when false.
 */
using System.Text.Json.Serialization;

namespace EvteZa.Protocol;

public sealed record Registration(
    string ConnectionId,
    string Pin,
    DateTimeOffset ExpiresAt,
    string? DeviceToken = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool UsageAvailable = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool FixedAccessAvailable = false);
