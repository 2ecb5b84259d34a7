namespace EvteZa.Core;

/// <summary>
/// An error code from the signaling server, or "disconnected" when the socket is gone. Callers
/// map known codes to texts and fall back to their own key for the rest.
/// </summary>
public sealed class SignalingException(string code) : Exception($"Signaling failed: {code}.")
{
    public string Code { get; } = code;
}
