namespace EvteZa.Core;

/// <summary>A chat line from the peer.</summary>
public sealed record ChatMessage(string Text);

/// <summary>A file the peer offers; Id names it in AcceptFileAsync and CancelFileAsync.</summary>
public sealed record FileOffer(string Id, string Name, long Size);

/// <summary>
/// One step of a transfer on either side. State is "sending", "receiving", "completed",
/// "canceled" or "failed".
/// </summary>
public sealed record FileProgress(string Id, string Name, long Transferred, long Size, string State);

/// <summary>A monitor of the shared device; the viewer's picker shows its Name.</summary>
public sealed record RemoteMonitor(string Id, string Name)
{
    public override string ToString() => Name;
}

public enum FileClipboardStatus
{
    Ready,
    Transferring,
    Applied,
    Unsupported,
    Failed
}
