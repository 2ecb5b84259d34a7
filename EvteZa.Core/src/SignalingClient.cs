using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using EvteZa.Protocol;

namespace EvteZa.Core;

/// <summary>
/// One WebSocket to the signaling server: commands with replies matched by Id, and events.
/// A command is (Type = command, fresh Id, Data = body); its reply is ("result", same Id, result)
/// or ("error", same Id, "the_code"). Every other frame is raised as EventReceived.
/// </summary>
public sealed class SignalingClient(Uri server, bool technician) : IAsyncDisposable
{
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sending = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<WireMessage>> pending = new();
    private readonly CancellationTokenSource closing = new();
    private Task? receiving;
    private volatile bool gone;
    private int disposed;

    public event Action<WireMessage>? EventReceived;

    /// <summary>
    /// Raised once when the socket drops or the server closes it; not when DisposeAsync closes it.
    /// </summary>
    public event Action? Disconnected;

    /// <summary>
    /// Plain http only to a loopback host, so a local stand-in needs no certificate while every
    /// other server must use TLS.
    /// </summary>
    public static bool IsValidServer(Uri server) =>
        server.IsAbsoluteUri &&
        (server.Scheme == Uri.UriSchemeHttps || server.Scheme == Uri.UriSchemeHttp && server.IsLoopback);

    public async Task ConnectAsync(CancellationToken token)
    {
        var address = new UriBuilder(server)
        {
            Scheme = server.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            // The server gives a technician connection the support path instead of the peer one.
            Query = technician ? "role=technician" : "",
        };
        await socket.ConnectAsync(address.Uri, token);
        receiving = ReceiveAsync();
    }

    /// <summary>
    /// Sends the command and waits for its reply. An error reply throws SignalingException with
    /// its code; a dropped socket throws it with "disconnected".
    /// </summary>
    public async Task<T> InvokeAsync<T>(string command, object? body, CancellationToken token)
    {
        var id = Guid.NewGuid().ToString("N");
        var reply = new TaskCompletionSource<WireMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        try
        {
            // Checked after the command is pending, so a receive loop that ends meanwhile fails it.
            if (gone)
            {
                throw new SignalingException("disconnected");
            }
            var data = JsonSerializer.SerializeToElement(body, WireJson.Options);
            await SendAsync(new WireMessage(command, id, data), token);
            var message = await reply.Task.WaitAsync(token);
            return message.Type == "error"
                ? throw new SignalingException(message.Data.GetString() ?? "invalid_request")
                : message.Read<T>();
        }
        finally
        {
            pending.TryRemove(id, out _);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        try
        {
            if (socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException)
        {
            // The socket is dropped below either way.
        }
        closing.Cancel();
        socket.Dispose();
        if (receiving is not null)
        {
            await receiving;
        }
    }

    private async Task SendAsync(WireMessage message, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, WireJson.Options);
        await sending.WaitAsync(token);
        try
        {
            // The caller's token only bounds the wait: cancelling a send part-way would abort the
            // whole socket, so only DisposeAsync may do that.
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, closing.Token);
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>
    /// Reads frames that may span several buffers until the socket closes, drops or carries a
    /// frame that is no WireMessage; then fails every pending command.
    /// </summary>
    private async Task ReceiveAsync()
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await socket.ReceiveAsync(buffer, closing.Token);
                if (part.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                frame.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage)
                {
                    continue;
                }
                var message = JsonSerializer.Deserialize<WireMessage>(frame.GetBuffer().AsSpan(0, (int)frame.Length), WireJson.Options)
                    ?? throw new JsonException("Empty frame.");
                frame.SetLength(0);
                if (message.Type is "result" or "error" && pending.TryRemove(message.Id, out var reply))
                {
                    reply.TrySetResult(message);
                }
                else
                {
                    EventReceived?.Invoke(message);
                }
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or
            ObjectDisposedException or JsonException)
        {
        }
        gone = true;
        foreach (var id in pending.Keys)
        {
            if (pending.TryRemove(id, out var reply))
            {
                reply.TrySetException(new SignalingException("disconnected"));
            }
        }
        if (Volatile.Read(ref disposed) == 0)
        {
            Disconnected?.Invoke();
        }
    }
}
