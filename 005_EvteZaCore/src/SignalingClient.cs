using EvteZa.Protocol;

namespace EvteZa.Core;

/// <summary>
/// One WebSocket to the signaling server: commands with replies matched by Id, and events.
/// </summary>
public sealed class SignalingClient(Uri server, bool technician) : IAsyncDisposable
{
    public event Action<WireMessage>? EventReceived;
    public event Action? Disconnected;

    public static bool IsValidServer(Uri server) => throw new NotImplementedException();

    public Task ConnectAsync(CancellationToken token) => throw new NotImplementedException();

    public Task<T> InvokeAsync<T>(string command, object? body, CancellationToken token) =>
        throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
