using System.Text.Json.Serialization;

namespace EvteZa.Protocol;

/// <summary>
/// IceServers: the ICE servers for WebRTC (STUN/TURN), pushed to the client.
/// TechnicianName: the name of the technician who joined the session; null while none has.
/// IsPeer: pushed to a peer, not to a support session's client; left out of the JSON while false.
/// </summary>
public sealed record SessionUpdate(
    string SessionId,
    string State,
    Grants Grants,
    string? TechnicianName = null,
    string? ConnectionId = null,
    string? Reason = null,
    IceServer[]? IceServers = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsPeer = false)
{
    /// <summary>
    /// When a free session ends on its own; null while no slot is bound. Left out of the JSON while
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? FreeSessionEndsAt { get; init; }
}
