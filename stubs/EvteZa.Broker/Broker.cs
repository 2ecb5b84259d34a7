// Stand-in for the signaling server (the broker) that EvteZa.Core.SignalingClient talks to. It keeps
// everything in memory, listens on loopback only and its licence side always refuses.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using EvteZa.Protocol;

namespace EvteZa.Stubs;

/// <summary>
/// Stand-in for the signaling server: one WebSocket per client on an HttpListener. Each frame is a
/// WireMessage; a command's reply is ("result", same Id, result) or ("error", same Id, "code"), and
/// events are ("consent" | "session" | "signal", fresh Id, record). All state sits under one lock;
/// the frames a command produces are sent after the lock is released, in the order queued.
/// </summary>
public sealed partial class Broker : IAsyncDisposable
{
    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stopping = new();
    private readonly object gate = new();
    private readonly List<Connection> connections = [];
    private Task accepting = Task.CompletedTask;

    private Broker(Uri address)
    {
        // A stand-in serves this machine only.
        if (!address.IsLoopback)
        {
            throw new ArgumentException("The broker stand-in listens on a loopback address only.", nameof(address));
        }
        Address = address;
        iceServers = [new([$"stun:{address.Host}:3478"])];
    }

    /// <summary>The http address to give SignalingClient (and EVTEZA_SERVER).</summary>
    public Uri Address { get; }

    /// <summary>Starts listening on a loopback prefix such as http://127.0.0.1:5180/.</summary>
    public static Broker Start(string prefix)
    {
        var broker = new Broker(new Uri(prefix));
        broker.listener.Prefixes.Add(prefix);
        broker.listener.Start();
        broker.accepting = broker.AcceptAsync();
        return broker;
    }

    /// <summary>Starts on a free port of 127.0.0.1, for tests.</summary>
    public static Broker Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return Start($"http://127.0.0.1:{port}/");
    }

    /// <summary>Stops listening and drops every connection, as a server that goes away would.</summary>
    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        listener.Close();
        await accepting;
        lock (gate)
        {
            connections.ForEach(connection => connection.Socket.Abort());
        }
    }

    private async Task AcceptAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                _ = ServeAsync(await listener.GetContextAsync());
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Runs one connection's commands one after another, so one sender's signals keep their order;
    /// when its socket goes, its session ends for the other party.
    /// </summary>
    private async Task ServeAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var connection = new Connection(socket, context.Request.QueryString["role"] == "technician");
        lock (gate)
        {
            connections.Add(connection);
        }
        try
        {
            while (await ReceiveAsync(socket) is { } command)
            {
                await SendAsync(Execute(connection, command));
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or JsonException)
        {
        }
        finally
        {
            List<(Connection, WireMessage)> outbox = [];
            lock (gate)
            {
                connections.Remove(connection);
                Drop(connection, outbox);
            }
            await SendAsync(outbox);
            await UseSocketAsync(connection, () => socket.State == WebSocketState.CloseReceived
                ? socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                : Task.CompletedTask);
            socket.Dispose();
        }
    }

    /// <summary>Reads one whole frame, which may span several buffers; null once the peer closes.</summary>
    private async Task<WireMessage?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, stopping.Token);
            if (part.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            frame.Write(buffer, 0, part.Count);
            if (part.EndOfMessage)
            {
                return JsonSerializer.Deserialize<WireMessage>(frame.ToArray(), WireJson.Options);
            }
        }
    }

    private static async Task SendAsync(List<(Connection To, WireMessage Message)> outbox)
    {
        foreach (var (to, message) in outbox)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message, WireJson.Options);
            await UseSocketAsync(to, () => to.Socket.State == WebSocketState.Open
                ? to.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None)
                : Task.CompletedTask);
        }
    }

    /// <summary>
    /// One send at a time per socket. A failed send is left to that socket's own receive loop,
    /// which ends the connection.
    /// </summary>
    private static async Task UseSocketAsync(Connection connection, Func<Task> send)
    {
        await connection.Sending.WaitAsync();
        try
        {
            await send();
        }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException)
        {
        }
        finally
        {
            connection.Sending.Release();
        }
    }

    private static WireMessage Event(string type, object record) =>
        new(type, Guid.NewGuid().ToString("N"), JsonSerializer.SerializeToElement(record, WireJson.Options));

    /// <summary>One client socket and what it registered. Guarded by the broker's lock.</summary>
    private sealed class Connection(WebSocket socket, bool technician)
    {
        public WebSocket Socket { get; } = socket;
        public bool Technician { get; } = technician;
        public SemaphoreSlim Sending { get; } = new(1, 1);
        public string? Id { get; set; }
        public string? Token { get; set; }
        public string? Name { get; set; }
        public bool UsageAvailable { get; set; }
        /// <summary>Null once a request has used it up.</summary>
        public string? Pin { get; set; }
        public DateTimeOffset PinExpiresAt { get; set; }
        /// <summary>The request or session this connection is in, as either party.</summary>
        public Session? Session { get; set; }
    }
}
