using System.Text.Json.Serialization;

namespace EvteZa.Protocol;

/// SessionUpdate IceServers: ICE-сервера для WebRTC (stun/turn), пуш клиенту.
/// TechnicianName: имя специалиста, подключившегося к сессии. null — к сессии
/// не присоединён.
/// IsPeer: пуш пир-собеседнику, не клиенту сессии; в JSON не пишется,
/// пока равен false.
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
    /// Время автоматического завершения Free-сессии. null — слот не связан;
    /// в JSON не пишется, пока равен null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? FreeSessionEndsAt { get; init; }
}
