using System.Text.Json;

namespace EvteZa.Protocol;

/// Сигналинг WebRTC-стрима между двумя субъектами сессии. Payload —
/// непрозрачный JSON (ICE/SDP).
public sealed record PeerSignal(string SessionId, string Kind, JsonElement Payload);
