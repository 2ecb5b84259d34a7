using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using EvteZa.Protocol;
using EvteZa.Security;

namespace EvteZa.Core;

/// <summary>
/// The running session between the shared device and its viewer. The peer connection is a stand-in
/// for WebRTC: every session message travels as a PeerSignal through the signaling socket's
/// "signal" command and the broker's relay. Each side drops incoming messages whose feature its own
/// SessionAuthorization does not allow. Events may be raised on any thread.
/// </summary>
public sealed class RemoteSession : IAsyncDisposable
{
    private const int ChunkSize = 32 * 1024;
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

    private readonly SignalingClient _socket;
    private readonly string _sessionId;
    private readonly SessionAuthorization _authorization;
    private readonly Channel<PeerSignal> _incoming = Channel.CreateUnbounded<PeerSignal>(new() { SingleReader = true });
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Transfer> _transfers = [];
    private readonly Dictionary<string, ClipboardBatch> _batches = [];
    private readonly FileClipboard? _fileClipboard;
    private readonly Task _processing;
    private volatile bool _started;
    private volatile bool _connected;
    private int _closed;
    private volatile bool _clipboardEnabled;
    private volatile bool _fileClipboardEnabled;
    private bool? _peerFileClipboard;
    private FileClipboardStatus? _fileClipboardStatus;
    private volatile bool _remoteControlEnabled;
    private volatile bool _viewerInputActive;

    public RemoteSession(SignalingClient socket, SessionUpdate session, bool viewer)
    {
        _socket = socket;
        _sessionId = session.SessionId;
        _authorization = new(session.Grants);
        _clipboardEnabled = session.Grants.Clipboard;
        _remoteControlEnabled = session.Grants.Control;
        Device = viewer ? null : new ScreenDevice();
        // The clipboard is WPF's and lives on this (the UI) thread.
        _fileClipboard = OperatingSystem.IsWindows() ? new FileClipboard(files => _ = SendClipboardFilesAsync(files)) : null;
        socket.EventReceived += OnEvent;
        socket.Disconnected += OnDisconnected;
        _processing = Task.Run(ProcessAsync);
    }

    public event Action<string>? StatusChanged;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<FileClipboardStatus>? FileClipboardStatusChanged;
    public event Action<FileOffer>? FileOffered;
    public event Action<FileProgress>? TransferProgress;
    public event Action<IReadOnlyList<RemoteMonitor>>? MonitorsChanged;

    /// <summary>The shared side's screen device; null on the viewer.</summary>
    internal ScreenDevice? Device { get; }

    private bool FileClipboardReady =>
        _fileClipboardEnabled && _peerFileClipboard == true && _authorization.Allows("clipboard-files");

    [DllImport("user32.dll")]
    private static extern nint GetMessageExtraInfo();

    /// <summary>
    /// True when the Windows message being handled was injected as forwarded remote input.
    /// </summary>
    public static bool IsForwardedDesktopInputMessage() =>
        GetMessageExtraInfo() == ScreenDevice.ForwardedInputMarker;

    /// <summary>
    /// Starts capture on the shared side, then greets the peer. Both sides greet, and each answers a
    /// greeting, so the handshake completes whichever side starts first.
    /// </summary>
    public async Task StartAsync()
    {
        if (Device is not null)
        {
            try
            {
                Device.Start();
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("Screen capture failed ({0}).", exception.GetType().Name);
                StatusChanged?.Invoke("capture_failed");
                return;
            }
            StatusChanged?.Invoke("capture_started");
        }
        _started = true;
        StatusChanged?.Invoke("rtc_connecting");
        _ = FailUnansweredAsync();
        try
        {
            await SendAsync("hello", null);
        }
        catch (Exception exception) when (IsSendFailure(exception))
        {
            StatusChanged?.Invoke("rtc_failed");
        }
    }

    public Task SendChatAsync(string text) => SendAsync("chat", new Body(Text: text));

    public void SetClipboardEnabled(bool enabled) => _clipboardEnabled = enabled;

    /// <summary>Sends only while this side's clipboard switch is on.</summary>
    public Task SendClipboardAsync(string text) =>
        _clipboardEnabled ? SendAsync("clipboard", new Body(Text: text)) : Task.CompletedTask;

    /// <summary>This side's switch for files through the clipboard; the peer learns it once connected.</summary>
    public void SetFileClipboardEnabled(bool enabled)
    {
        _fileClipboardEnabled = enabled;
        if (_connected)
        {
            SendQuietly("file-clipboard", new Body(Enabled: enabled));
        }
        RefreshFileClipboard();
    }

    /// <summary>Pauses or resumes capture; false on the viewer or while nothing is captured.</summary>
    public bool SetSharingPaused(bool paused)
    {
        if (Device is not { Capturing: true } device)
        {
            return false;
        }
        device.Paused = paused;
        return true;
    }

    /// <summary>The shared side's switch for the viewer's input; it never goes beyond the control grant.</summary>
    public bool SetRemoteControlEnabled(bool enabled)
    {
        if (Device is null || (enabled && !_authorization.Allows("input")))
        {
            return false;
        }
        _remoteControlEnabled = enabled;
        ApplyInput();
        return true;
    }

    /// <summary>Tells the shared side whether the viewer's input is active.</summary>
    public void SetControlEnabled(bool active)
    {
        if (Device is null && _connected)
        {
            SendQuietly("control", new Body(Enabled: active));
        }
    }

    public Task SetQualityAsync(string quality) => SendChoiceAsync("quality", quality);

    public Task SetScaleAsync(string scale) => SendChoiceAsync("scale", scale);

    public Task SelectMonitorAsync(string monitorId) => SendChoiceAsync("monitor", monitorId);

    /// <summary>Offers a file to the peer; it is sent once the peer accepts it.</summary>
    public Task SendFileAsync(string path) => OfferAsync(path, null, 0);

    /// <summary>Accepts an offered file into path, or rejects it when path is null.</summary>
    public async Task AcceptFileAsync(string id, string? path)
    {
        var transfer = Find(id) is { Outgoing: false, Stream: null } offered
            ? offered : throw new InvalidOperationException("The file is no longer offered.");
        if (path is null)
        {
            Finish(transfer, "canceled");
            await SendAsync("file-reject", new Body(Id: id));
            return;
        }
        transfer.Path = path;
        // A file already at the chosen path is never overwritten.
        transfer.Stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        Progress(transfer, "receiving");
        await SendAsync("file-accept", new Body(Id: id));
    }

    /// <summary>Cancels a running transfer from either side.</summary>
    public async Task CancelFileAsync(string id)
    {
        if (Find(id) is { } transfer && Finish(transfer, "canceled"))
        {
            await SendAsync("file-cancel", new Body(Id: id));
        }
    }

    /// <summary>
    /// Revokes the grants, stops capture and removes partly received files. The peer learns of the
    /// end from the broker's session update once this side sends "end".
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _closed, 2) == 2)
        {
            return;
        }
        _socket.EventReceived -= OnEvent;
        _socket.Disconnected -= OnDisconnected;
        _authorization.Revoke();
        Device?.Stop();
        _fileClipboard?.Dispose();
        _incoming.Writer.TryComplete();
        await _lifetime.CancelAsync();
        await _processing;
        Transfer[] open;
        lock (_gate)
        {
            open = [.. _transfers.Values];
        }
        foreach (var transfer in open)
        {
            Finish(transfer, "canceled");
        }
    }

    private Task SendChoiceAsync(string kind, string value) => _connected
        ? SendAsync(kind, new Body(Value: value))
        : throw new InvalidOperationException("The session is not connected.");

    private async Task SendAsync(string kind, Body? body, CancellationToken token = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        timeout.CancelAfter(SendTimeout);
        var payload = JsonSerializer.SerializeToElement(body, WireJson.Options);
        await _socket.InvokeAsync<JsonElement>("signal", new PeerSignal(_sessionId, kind, payload), timeout.Token);
    }

    /// <summary>
    /// For messages that void methods send. A failure is only traced: a lost socket ends the
    /// session through rtc_disconnected, a lost peer through the broker's session update.
    /// </summary>
    private void SendQuietly(string kind, Body body) => _ = SendAsync(kind, body).ContinueWith(
        task => Trace.TraceWarning("Session message {0} failed ({1}).", kind, task.Exception?.InnerException?.GetType().Name),
        TaskContinuationOptions.OnlyOnFaulted);

    private static bool IsSendFailure(Exception exception) =>
        exception is SignalingException or OperationCanceledException or ObjectDisposedException or
            System.Net.WebSockets.WebSocketException;

    private async Task FailUnansweredAsync()
    {
        try
        {
            await Task.Delay(HandshakeTimeout, _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (!_connected && Volatile.Read(ref _closed) == 0)
        {
            StatusChanged?.Invoke("rtc_failed");
        }
    }

    private void OnEvent(WireMessage message)
    {
        if (message.Type != "signal")
        {
            return;
        }
        try
        {
            var signal = message.Read<PeerSignal>();
            if (signal.SessionId == _sessionId)
            {
                _incoming.Writer.TryWrite(signal);
            }
        }
        catch (JsonException)
        {
            Trace.TraceWarning("A malformed session message was dropped.");
        }
    }

    /// <summary>This side's signaling socket dropped: reported once, and never after DisposeAsync.</summary>
    private void OnDisconnected()
    {
        if (Interlocked.CompareExchange(ref _closed, 1, 0) == 0)
        {
            _connected = false;
            StatusChanged?.Invoke("rtc_disconnected");
        }
    }

    /// <summary>
    /// Handles the peer's messages one at a time, in order, away from the socket's receive loop, so
    /// that a handler may send and wait for the broker's reply.
    /// </summary>
    private async Task ProcessAsync()
    {
        await foreach (var signal in _incoming.Reader.ReadAllAsync())
        {
            try
            {
                if (_started && Volatile.Read(ref _closed) == 0)
                {
                    await HandleAsync(signal.Kind, signal.Payload.Deserialize<Body>(WireJson.Options) ?? new());
                }
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("Session message {0} failed ({1}).", signal.Kind, exception.GetType().Name);
            }
        }
    }

    private static string? FeatureOf(string kind) => kind switch
    {
        "chat" => "chat",
        "clipboard" => "clipboard",
        "control" => "input",
        "quality" or "scale" or "monitor" or "monitors" => "screen",
        "file-clipboard" => "clipboard-files",
        _ when kind.StartsWith("file-", StringComparison.Ordinal) => "files",
        _ => null,
    };

    private async Task HandleAsync(string kind, Body body)
    {
        switch (kind)
        {
            case "hello":
                await SendAsync("ready", null);
                await ConnectedAsync();
                return;
            case "ready":
                await ConnectedAsync();
                return;
        }
        // Everything else needs the handshake done and the feature's grant on this side.
        if (!_connected || FeatureOf(kind) is not { } feature || !_authorization.Allows(feature))
        {
            return;
        }
        switch (kind)
        {
            case "chat":
                ChatReceived?.Invoke(new(body.Text ?? ""));
                break;
            case "clipboard":
                // The receiver's own switch decides too.
                if (_clipboardEnabled)
                {
                    ClipboardReceived?.Invoke(body.Text ?? "");
                }
                break;
            case "monitors":
                MonitorsChanged?.Invoke(body.Monitors ?? []);
                break;
            case "control" or "quality" or "scale" or "monitor":
                ApplyChoice(kind, body);
                break;
            case "file-clipboard":
                lock (_gate)
                {
                    _peerFileClipboard = body.Enabled;
                }
                RefreshFileClipboard();
                break;
            default:
                await HandleFileAsync(kind, body);
                break;
        }
    }

    /// <summary>The viewer's choices, applied to the shared side's capture and input.</summary>
    private void ApplyChoice(string kind, Body body)
    {
        if (Device is null)
        {
            return;
        }
        switch (kind)
        {
            case "control":
                _viewerInputActive = body.Enabled;
                ApplyInput();
                break;
            case "quality":
                Device.Quality = body.Value ?? Device.Quality;
                break;
            case "scale":
                Device.Scale = body.Value ?? Device.Scale;
                break;
            case "monitor" when Device.Monitors.Any(monitor => monitor.Id == body.Value):
                Device.Monitor = body.Value!;
                break;
        }
    }

    /// <summary>Once per session: the shared side sends its monitors, and each side its file clipboard switch.</summary>
    private async Task ConnectedAsync()
    {
        if (_connected)
        {
            return;
        }
        _connected = true;
        StatusChanged?.Invoke("rtc_connected");
        if (Device is not null)
        {
            await SendAsync("monitors", new Body(Monitors: [.. Device.Monitors]));
        }
        await SendAsync("file-clipboard", new Body(Enabled: _fileClipboardEnabled));
    }

    /// <summary>Input reaches the device only while granted, enabled here and active on the viewer.</summary>
    private void ApplyInput() => Device!.InputEnabled =
        _remoteControlEnabled && _viewerInputActive && _authorization.Allows("input");

    private void RefreshFileClipboard()
    {
        lock (_gate)
        {
            if (_fileClipboardEnabled && _peerFileClipboard is not null)
            {
                SetFileClipboardStatus(FileClipboardReady ? FileClipboardStatus.Ready : FileClipboardStatus.Unsupported);
            }
        }
    }

    private void SetFileClipboardStatus(FileClipboardStatus status)
    {
        lock (_gate)
        {
            if (_fileClipboardStatus == status)
            {
                return;
            }
            _fileClipboardStatus = status;
        }
        FileClipboardStatusChanged?.Invoke(status);
    }

    private async Task OfferAsync(string path, string? batch, int count)
    {
        if (!_connected || !_authorization.Allows("files"))
        {
            throw new InvalidOperationException("Files are not allowed in this session.");
        }
        var file = new FileInfo(path);
        var transfer = new Transfer(Guid.NewGuid().ToString("N"), file.Name, file.Length, true, batch) { Path = file.FullName };
        lock (_gate)
        {
            _transfers[transfer.Id] = transfer;
        }
        // Sending from the start, so the sender may withdraw an offer the peer hasn't answered.
        Progress(transfer, "sending");
        await SendAsync("file-offer", new Body(Id: transfer.Id, Name: transfer.Name, Size: transfer.Size, Batch: batch, Count: count));
    }

    private async Task HandleFileAsync(string kind, Body body)
    {
        var transfer = body.Id is null ? null : Find(body.Id);
        switch (kind)
        {
            case "file-offer" when transfer is null && body.Id is not null && body.Size >= 0:
                // Only the name is taken from the peer, so a path in it can't lead elsewhere.
                var offered = new Transfer(body.Id, Path.GetFileName(body.Name ?? ""), body.Size, false, body.Batch);
                if (offered.Name.Length == 0 || (offered.Batch is not null && !FileClipboardReady))
                {
                    return;
                }
                lock (_gate)
                {
                    _transfers[offered.Id] = offered;
                }
                if (offered.Batch is null)
                {
                    FileOffered?.Invoke(new(offered.Id, offered.Name, offered.Size));
                    return;
                }
                // Files through the clipboard are taken without asking, into a folder of their own.
                var folder = Batch(offered.Batch, body.Count).Folder;
                Directory.CreateDirectory(folder);
                SetFileClipboardStatus(FileClipboardStatus.Transferring);
                try
                {
                    await AcceptFileAsync(offered.Id, Path.Combine(folder, offered.Name));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Two copied files of the same name, or a temporary folder that can't be written.
                    await FailAsync(offered);
                }
                break;
            case "file-accept" when transfer is { Outgoing: true, Sending: null }:
                transfer.Sending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                _ = StreamAsync(transfer, transfer.Sending.Token);
                break;
            case "file-chunk" when transfer is { Outgoing: false, Stream: { } stream }:
                var data = body.Data ?? [];
                if (transfer.Transferred + data.Length > transfer.Size)
                {
                    await FailAsync(transfer);
                    return;
                }
                // Under the transfer's lock, so a cancel from this side never closes the file mid-write.
                lock (transfer)
                {
                    stream.Write(data);
                }
                transfer.Transferred += data.Length;
                Progress(transfer, "receiving");
                break;
            case "file-end" when transfer is { Outgoing: false, Stream: { } stream }:
                await stream.DisposeAsync();
                if (transfer.Transferred != transfer.Size)
                {
                    await FailAsync(transfer);
                    return;
                }
                await CompleteAsync(transfer);
                break;
            case "file-reject" or "file-cancel" when transfer is not null:
                Finish(transfer, body.Failed ? "failed" : "canceled");
                break;
        }
    }

    private async Task StreamAsync(Transfer transfer, CancellationToken token)
    {
        try
        {
            await using (var source = new FileStream(transfer.Path!, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var buffer = new byte[ChunkSize];
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await SendAsync("file-chunk", new Body(Id: transfer.Id, Data: buffer[..read]), token);
                    transfer.Transferred += read;
                    Progress(transfer, "sending");
                }
            }
            await SendAsync("file-end", new Body(Id: transfer.Id), token);
            await CompleteAsync(transfer);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Canceled by either side or by DisposeAsync, which reported it.
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException || IsSendFailure(exception))
        {
            await FailAsync(transfer);
        }
    }

    /// <summary>
    /// A finished file; the last file of a clipboard batch puts the batch on the receiver's clipboard,
    /// and on the sender's side makes files through the clipboard ready again.
    /// </summary>
    private async Task CompleteAsync(Transfer transfer)
    {
        if (!Finish(transfer, "completed") || transfer.Batch is null)
        {
            return;
        }
        string[] files;
        lock (_gate)
        {
            // A batch that lost a file has failed already.
            if (!_batches.TryGetValue(transfer.Batch, out var batch))
            {
                return;
            }
            batch.Files.Add(transfer.Path!);
            if (batch.Files.Count < batch.Count)
            {
                return;
            }
            _batches.Remove(transfer.Batch);
            files = [.. batch.Files];
        }
        if (transfer.Outgoing)
        {
            SetFileClipboardStatus(FileClipboardStatus.Ready);
            return;
        }
        try
        {
            await (_fileClipboard ?? throw new PlatformNotSupportedException()).PutAsync(files);
            SetFileClipboardStatus(FileClipboardStatus.Applied);
        }
        catch (Exception exception) when (exception is ExternalException or PlatformNotSupportedException)
        {
            SetFileClipboardStatus(FileClipboardStatus.Failed);
        }
    }

    private async Task FailAsync(Transfer transfer)
    {
        if (Finish(transfer, "failed"))
        {
            try
            {
                await SendAsync("file-cancel", new Body(Id: transfer.Id, Failed: true));
            }
            catch (Exception exception) when (IsSendFailure(exception))
            {
                // The session is ending; the peer drops the transfer with it.
            }
        }
    }

    /// <summary>
    /// Ends a transfer once: stops its sending, removes a partly received file, and reports the
    /// state. False when it had already ended.
    /// </summary>
    private bool Finish(Transfer transfer, string state)
    {
        var failed = state != "completed";
        lock (_gate)
        {
            if (!_transfers.Remove(transfer.Id))
            {
                return false;
            }
            if (failed && transfer.Batch is not null)
            {
                _batches.Remove(transfer.Batch);
            }
        }
        transfer.Sending?.Cancel();
        lock (transfer)
        {
            transfer.Stream?.Dispose();
            // Only a received file has a stream; a completed one stays where it was saved.
            if (failed && transfer.Stream is not null)
            {
                File.Delete(transfer.Path!);
            }
        }
        Progress(transfer, state);
        if (failed && transfer.Batch is not null)
        {
            SetFileClipboardStatus(FileClipboardStatus.Failed);
        }
        return true;
    }

    private Transfer? Find(string id)
    {
        lock (_gate)
        {
            return _transfers.GetValueOrDefault(id);
        }
    }

    private ClipboardBatch Batch(string id, int count)
    {
        lock (_gate)
        {
            if (!_batches.TryGetValue(id, out var batch))
            {
                batch = new(Path.Combine(Path.GetTempPath(), "EvteZa", Guid.NewGuid().ToString("N")), count);
                _batches[id] = batch;
            }
            return batch;
        }
    }

    private void Progress(Transfer transfer, string state) =>
        TransferProgress?.Invoke(new(transfer.Id, transfer.Name, transfer.Transferred, transfer.Size, state));

    /// <summary>Sends files copied to this side's clipboard while files through the clipboard are ready.</summary>
    private async Task SendClipboardFilesAsync(string[] files)
    {
        if (!FileClipboardReady)
        {
            return;
        }
        var batch = Guid.NewGuid().ToString("N");
        Batch(batch, files.Length);
        SetFileClipboardStatus(FileClipboardStatus.Transferring);
        try
        {
            foreach (var file in files)
            {
                await OfferAsync(file, batch, files.Length);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidOperationException || IsSendFailure(exception))
        {
            lock (_gate)
            {
                _batches.Remove(batch);
            }
            SetFileClipboardStatus(FileClipboardStatus.Failed);
        }
    }

    private sealed class Transfer(string id, string name, long size, bool outgoing, string? batch)
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public long Size { get; } = size;
        public bool Outgoing { get; } = outgoing;
        public string? Batch { get; } = batch;
        public string? Path { get; set; }
        public long Transferred { get; set; }
        public FileStream? Stream { get; set; }
        public CancellationTokenSource? Sending { get; set; }
    }

    /// <summary>The files of one clipboard copy: Count of them, gathered in Folder on the receiver.</summary>
    private sealed record ClipboardBatch(string Folder, int Count)
    {
        public List<string> Files { get; } = [];
    }

    /// <summary>Payload of every session message; each kind fills the fields it needs.</summary>
    private sealed record Body(
        string? Text = null,
        bool Enabled = false,
        string? Value = null,
        string? Id = null,
        string? Name = null,
        long Size = 0,
        string? Batch = null,
        int Count = 0,
        byte[]? Data = null,
        bool Failed = false,
        RemoteMonitor[]? Monitors = null);
}
