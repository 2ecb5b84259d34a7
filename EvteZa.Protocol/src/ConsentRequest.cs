/*
 * Payload naming a session, a technician and the granted permissions; both flags are omitted from
 * JSON when false.
 */
using System.Text.Json.Serialization;

namespace EvteZa.Protocol;

public sealed record ConsentRequest(
    string SessionId,
    string TechnicianName,
    Grants Grants,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsPeer = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsFixedAccess = false);
