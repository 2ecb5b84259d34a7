using System.Text.Json;

namespace EvteZa.Protocol;

/// <summary>
/// Signaling of the WebRTC stream between the two parties of a session. Payload is opaque JSON
/// (ICE/SDP).
/// </summary>
public sealed record PeerSignal(string SessionId, string Kind, JsonElement Payload);
