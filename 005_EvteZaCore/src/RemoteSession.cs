using EvteZa.Protocol;

namespace EvteZa.Core;

/// <summary>
/// The running session between the shared device and its viewer, over the signaling socket.
/// Events may be raised on any thread.
/// </summary>
public sealed class RemoteSession(SignalingClient socket, SessionUpdate session, bool viewer) : IAsyncDisposable
{
    public event Action<string>? StatusChanged;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<FileClipboardStatus>? FileClipboardStatusChanged;
    public event Action<FileOffer>? FileOffered;
    public event Action<FileProgress>? TransferProgress;
    public event Action<IReadOnlyList<RemoteMonitor>>? MonitorsChanged;

    public static bool IsForwardedDesktopInputMessage() => throw new NotImplementedException();

    public Task StartAsync() => throw new NotImplementedException();

    public Task SendChatAsync(string text) => throw new NotImplementedException();

    public void SetClipboardEnabled(bool enabled) => throw new NotImplementedException();

    public Task SendClipboardAsync(string text) => throw new NotImplementedException();

    public void SetFileClipboardEnabled(bool enabled) => throw new NotImplementedException();

    public Task SendFileAsync(string path) => throw new NotImplementedException();

    public Task AcceptFileAsync(string id, string? path) => throw new NotImplementedException();

    public Task CancelFileAsync(string id) => throw new NotImplementedException();

    public bool SetSharingPaused(bool paused) => throw new NotImplementedException();

    public bool SetRemoteControlEnabled(bool enabled) => throw new NotImplementedException();

    public void SetControlEnabled(bool active) => throw new NotImplementedException();

    public Task SetQualityAsync(string quality) => throw new NotImplementedException();

    public Task SetScaleAsync(string scale) => throw new NotImplementedException();

    public Task SelectMonitorAsync(string monitorId) => throw new NotImplementedException();

    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
