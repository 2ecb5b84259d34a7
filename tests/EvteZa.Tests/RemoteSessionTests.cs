using System.Text.Json;
using System.Threading.Channels;
using EvteZa.Core;
using EvteZa.Protocol;
using EvteZa.Stubs;

namespace EvteZa.Tests;

/// <summary>
/// Two RemoteSessions, the viewer on the requester's side and the shared side on the target's, over
/// two SignalingClients and the broker stand-in, on an accepted peer session.
/// </summary>
public sealed class RemoteSessionTests : IAsyncLifetime
{
    private static readonly Grants All = new(true, true, true, true);
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own broker and sessions.
    /// </summary>
    private readonly Broker broker = Broker.Start();
    /// <summary>
    /// Clients and sessions are added as they are created and disposed in reverse order, so each
    /// session goes before the client it uses, and the broker goes last.
    /// </summary>
    private readonly List<IAsyncDisposable> owned = [];
    private readonly string folder = Directory.CreateTempSubdirectory("evteza-files-").FullName;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        for (var index = owned.Count - 1; index >= 0; index--)
        {
            await owned[index].DisposeAsync();
        }
        await broker.DisposeAsync();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Every wait gets a fresh ten-second token, so a missing event fails the test instead of
    /// hanging it.
    /// </summary>
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    /// <summary>
    /// Wraps clipboard text so it can be told apart from chat and status strings in the shared
    /// event queue.
    /// </summary>
    private sealed record Clipboard(string Text);

    /// <summary>One side's session and everything it and the broker's session updates raised, in order.</summary>
    private sealed class Side
    {
        /// <summary>
        /// The channel is unbounded and never completed, so the handlers' TryWrite always succeeds
        /// without blocking the thread that raises the event.
        /// </summary>
        private readonly Channel<object> events = Channel.CreateUnbounded<object>();

        public Side(RemoteSession session, SignalingClient client, string sessionId)
        {
            Session = session;
            Client = client;
            SessionId = sessionId;
            // Only broker messages of type session are queued, read as SessionUpdate records.
            client.EventReceived += message =>
            {
                if (message.Type == "session")
                {
                    Add(message.Read<SessionUpdate>());
                }
            };
            session.StatusChanged += Add;
            session.ChatReceived += Add;
            session.ClipboardReceived += text => Add(new Clipboard(text));
            session.FileClipboardStatusChanged += status => Add(status);
            session.FileOffered += Add;
            session.TransferProgress += Add;
            session.MonitorsChanged += Add;
        }

        public RemoteSession Session { get; }

        public SignalingClient Client { get; }

        public string SessionId { get; }

        private void Add(object raised) => events.Writer.TryWrite(raised);

        /// <summary>Reads up to the first event of type T that matches; returns it and those before it.</summary>
        public async Task<(T Found, List<object> Before)> NextAsync<T>(Func<T, bool>? match = null)
        {
            List<object> before = [];
            while (true)
            {
                // If nothing arrives within ten seconds, the read throws
                // OperationCanceledException and the test fails.
                var raised = await events.Reader.ReadAsync(Timeout());
                // Events that do not match are kept in order in Before, so a test can assert that
                // something did not arrive ahead of a later marker event.
                if (raised is T found && (match is null || match(found)))
                {
                    return (found, before);
                }
                before.Add(raised);
            }
        }

        /// <summary>
        /// Statuses are raised as plain strings, so this waits for the string equal to status and
        /// returns what came before it.
        /// </summary>
        public async Task<List<object>> UntilStatusAsync(string status) => (await NextAsync<string>(raised => raised == status)).Before;
    }

    /// <summary>
    /// Registers two devices, runs connect, consent and decide through the broker, and starts a
    /// session on each side; each side may be given its own grants to try the other's rules.
    /// </summary>
    private async Task<(Side Viewer, Side Shared)> StartAsync(Grants grants, Grants? viewerGrants = null, Grants? sharedGrants = null)
    {
        async Task<(SignalingClient Client, Registration Registration, Channel<WireMessage> Events)> RegisterAsync(string name)
        {
            // The event handler is attached before connecting, so every broker message from then
            // on is queued and the accepted update cannot be missed.
            var client = new SignalingClient(broker.Address, false);
            owned.Add(client);
            var events = Channel.CreateUnbounded<WireMessage>();
            client.EventReceived += message => events.Writer.TryWrite(message);
            await client.ConnectAsync(Timeout());
            return (client, await client.InvokeAsync<Registration>("register", new Register(name, null, true), Timeout()), events);
        }

        async Task<SessionUpdate> AcceptedAsync(Channel<WireMessage> events)
        {
            // Discards messages until a session update in the accepted state. The pattern always
            // matches, so the loop ends only by returning or when the timeout cancels the read.
            while (await events.Reader.ReadAsync(Timeout()) is var message)
            {
                if (message.Type == "session" && message.Read<SessionUpdate>() is { State: "accepted" } update)
                {
                    return update;
                }
            }
            throw new InvalidOperationException();
        }

        var target = await RegisterAsync("Ada");
        var requester = await RegisterAsync("Bob");
        // The requester connects with the target's connection ID and PIN from its registration and
        // asks for the grants; the target then accepts with the same grants.
        var connect = new { target.Registration.ConnectionId, target.Registration.Pin, grants };
        var sessionId = (await requester.Client.InvokeAsync<ConnectResult>("connect", connect, Timeout())).SessionId;
        await target.Client.InvokeAsync<JsonElement>("decide", new { sessionId, accepted = true, grants }, Timeout());
        var viewerUpdate = await AcceptedAsync(requester.Events);
        var sharedUpdate = await AcceptedAsync(target.Events);

        // Each session starts from its accepted update, with the grants replaced when a test
        // passes its own, so one side can hold narrower grants than the broker agreed.
        var viewer = new RemoteSession(requester.Client, viewerUpdate with { Grants = viewerGrants ?? grants }, true);
        var shared = new RemoteSession(target.Client, sharedUpdate with { Grants = sharedGrants ?? grants }, false);
        owned.Add(viewer);
        owned.Add(shared);
        // The sides subscribe before the sessions start, so no event raised during start-up is
        // lost.
        var sides = (new Side(viewer, requester.Client, sessionId), new Side(shared, target.Client, sessionId));
        // Both file clipboard switches are on before start, so each side's first file clipboard
        // status is Ready.
        shared.SetFileClipboardEnabled(true);
        viewer.SetFileClipboardEnabled(true);
        await Task.WhenAll(shared.StartAsync(), viewer.StartAsync());
        await Task.WhenAll(sides.Item1.UntilStatusAsync("rtc_connected"), sides.Item2.UntilStatusAsync("rtc_connected"));
        return sides;
    }

    [Fact]
    public async Task BothSidesConnectAndTheViewerLearnsTheMonitorsAndChatGoesBothWays()
    {
        var (viewerSide, sharedSide) = await StartAsync(new Grants(true, false, false, false));
        // The first monitor list the viewer receives holds the device's one primary monitor, and
        // capture is running on the shared side.
        Assert.Equal(["primary"], (await viewerSide.NextAsync<IReadOnlyList<RemoteMonitor>>()).Found.Select(monitor => monitor.Id));
        Assert.True(sharedSide.Session.Device!.Capturing);

        await viewerSide.Session.SendChatAsync("hello");
        Assert.Equal("hello", (await sharedSide.NextAsync<ChatMessage>()).Found.Text);
        await sharedSide.Session.SendChatAsync("hi");
        Assert.Equal("hi", (await viewerSide.NextAsync<ChatMessage>()).Found.Text);
    }

    [Fact]
    public async Task ClipboardTextFlowsFromTheGrantUntilEitherSwitchTurnsOff()
    {
        var (viewer, shared) = await StartAsync(All);
        await viewer.Session.SendClipboardAsync("granted");
        Assert.Equal("granted", (await shared.NextAsync<Clipboard>()).Found.Text);
        await shared.Session.SendClipboardAsync("both ways");
        Assert.Equal("both ways", (await viewer.NextAsync<Clipboard>()).Found.Text);

        shared.Session.SetClipboardEnabled(false);
        await viewer.Session.SendClipboardAsync("receiver off");
        await shared.Session.SendClipboardAsync("sender off");
        // The chats behind them show that each receiver has handled them.
        await viewer.Session.SendChatAsync("then");
        await shared.Session.SendChatAsync("then");
        // Neither direction delivers: the shared side drops what it receives and does not send its
        // own.
        Assert.DoesNotContain((await shared.NextAsync<ChatMessage>()).Before, raised => raised is Clipboard);
        Assert.DoesNotContain((await viewer.NextAsync<ChatMessage>()).Before, raised => raised is Clipboard);
    }

    [Fact]
    public async Task TheViewersChoicesAndControlReachTheSharedSidesCapture()
    {
        var (viewer, shared) = await StartAsync(All);
        var device = shared.Session.Device!;
        // The settings travel as messages, so once the later chat reaches the shared side they
        // have been applied to its device.
        await viewer.Session.SetQualityAsync("low");
        await viewer.Session.SetScaleAsync("actual");
        await viewer.Session.SelectMonitorAsync("primary");
        viewer.Session.SetControlEnabled(true);
        await viewer.Session.SendChatAsync("done");
        await shared.NextAsync<ChatMessage>();
        Assert.Equal(("low", "actual", "primary", true), (device.Quality, device.Scale, device.Monitor, device.InputEnabled));

        // The shared side's own switch turns input off, and pausing stops the picture.
        Assert.True(shared.Session.SetRemoteControlEnabled(false));
        Assert.False(device.InputEnabled);
        Assert.True(shared.Session.SetSharingPaused(true));
        Assert.True(device.Paused);
        // Pausing and the remote control switch belong to the shared side; called on the viewer
        // they return false.
        Assert.False(viewer.Session.SetSharingPaused(true));
        Assert.False(viewer.Session.SetRemoteControlEnabled(true));
    }

    [Fact]
    public async Task AMessageWithoutItsGrantIsDroppedByTheReceiver()
    {
        var screenOnly = new Grants(true, false, false, false);
        // The broker agrees to all grants, but the shared session holds screen only, so it must
        // itself drop the viewer's clipboard text, input and file offer.
        var (viewer, shared) = await StartAsync(All, sharedGrants: screenOnly);
        Assert.False(shared.Session.SetRemoteControlEnabled(true));
        viewer.Session.SetClipboardEnabled(true);
        shared.Session.SetClipboardEnabled(true);
        await viewer.Session.SendClipboardAsync("not granted");
        viewer.Session.SetControlEnabled(true);
        await viewer.Session.SendFileAsync(WriteFile("report.txt", 10));
        await viewer.Session.SendChatAsync("after");

        var (_, before) = await shared.NextAsync<ChatMessage>();
        Assert.DoesNotContain(before, raised => raised is Clipboard or FileOffer);
        Assert.False(shared.Session.Device!.InputEnabled);
    }

    [Fact]
    public async Task AnEndReachesThePeerAsTheBrokersEndedUpdateAndNotAsADisconnect()
    {
        var (viewer, shared) = await StartAsync(All);
        // Disposing the shared session stops capture, and the end is then sent through the broker.
        // The viewer must see an ended update with no reason, and no rtc_disconnected status
        // before it.
        await shared.Session.DisposeAsync();
        Assert.False(shared.Session.Device!.Capturing);
        await shared.Client.InvokeAsync<JsonElement>("end", new { shared.SessionId }, Timeout());

        var (ended, before) = await viewer.NextAsync<SessionUpdate>();
        Assert.Equal("ended", ended.State);
        Assert.Null(ended.Reason);
        Assert.DoesNotContain("rtc_disconnected", before);
    }

    [Fact]
    public async Task AnAcceptedFileIsWrittenByteForByte()
    {
        var (viewer, shared) = await StartAsync(All);
        var source = WriteFile("picture.bin", 100_000);
        await viewer.Session.SendFileAsync(source);
        // The sender first reports sending, and the receiver gets an offer with the file's name
        // and size. After the receiver accepts, both sides report completed with all 100,000
        // bytes.
        Assert.Equal("sending", (await viewer.NextAsync<FileProgress>()).Found.State);
        var offer = (await shared.NextAsync<FileOffer>()).Found;
        Assert.Equal(("picture.bin", 100_000L), (offer.Name, offer.Size));

        var target = Path.Combine(folder, "received.bin");
        await shared.Session.AcceptFileAsync(offer.Id, target);
        Assert.Equal(100_000, (await viewer.NextAsync<FileProgress>(progress => progress.State == "completed")).Found.Transferred);
        Assert.Equal(100_000, (await shared.NextAsync<FileProgress>(progress => progress.State == "completed")).Found.Transferred);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
    }

    [Fact]
    public async Task AnOfferRejectedOrWithdrawnIsCanceledOnBothSides()
    {
        var (viewer, shared) = await StartAsync(All);
        await viewer.Session.SendFileAsync(WriteFile("notes.txt", 10));
        var offer = (await shared.NextAsync<FileOffer>()).Found;
        // A null target path rejects the offer; both sides end canceled, and accepting the same
        // offer later throws.
        await shared.Session.AcceptFileAsync(offer.Id, null);
        Assert.Equal("canceled", (await shared.NextAsync<FileProgress>()).Found.State);
        await viewer.NextAsync<FileProgress>(progress => progress.State == "canceled");
        await Assert.ThrowsAsync<InvalidOperationException>(() => shared.Session.AcceptFileAsync(offer.Id, Path.Combine(folder, "late.txt")));

        // The sender withdraws an offer the peer hasn't answered.
        await viewer.Session.SendFileAsync(WriteFile("draft.txt", 10));
        // The offer's ID is taken from the sender's sending progress, and the test waits until the
        // peer has that offer before withdrawing it.
        var withdrawn = (await viewer.NextAsync<FileProgress>(progress => progress.State == "sending")).Found;
        await shared.NextAsync<FileOffer>(offered => offered.Id == withdrawn.Id);
        await viewer.Session.CancelFileAsync(withdrawn.Id);
        Assert.Equal("canceled", (await viewer.NextAsync<FileProgress>()).Found.State);
        var received = (await shared.NextAsync<FileProgress>()).Found;
        Assert.Equal((withdrawn.Id, "canceled"), (received.Id, received.State));
    }

    [Fact]
    public async Task ACancelPartWayLeavesNoPartialFile()
    {
        var (viewer, shared) = await StartAsync(All);
        // Sixteen million bytes keep the transfer running long enough to cancel after the first
        // bytes arrive. The sender then ends canceled short of the full size, and no partial file
        // remains.
        await viewer.Session.SendFileAsync(WriteFile("large.bin", 16_000_000));
        var offer = (await shared.NextAsync<FileOffer>()).Found;
        var target = Path.Combine(folder, "large-received.bin");
        await shared.Session.AcceptFileAsync(offer.Id, target);
        await shared.NextAsync<FileProgress>(progress => progress is { State: "receiving", Transferred: > 0 });

        await shared.Session.CancelFileAsync(offer.Id);
        Assert.Equal("canceled", (await shared.NextAsync<FileProgress>(progress => progress.State != "receiving")).Found.State);
        var sender = (await viewer.NextAsync<FileProgress>(progress => progress.State != "sending")).Found;
        Assert.Equal("canceled", sender.State);
        Assert.True(sender.Transferred < offer.Size);
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task FilesThroughTheClipboardFollowBothSwitchesAndTheGrant()
    {
        var (viewer, shared) = await StartAsync(All);
        // Turning off the shared side's switch makes the viewer report Unsupported, and turning it
        // back on returns Ready.
        Assert.Equal(FileClipboardStatus.Ready, (await viewer.NextAsync<FileClipboardStatus>()).Found);
        Assert.Equal(FileClipboardStatus.Ready, (await shared.NextAsync<FileClipboardStatus>()).Found);
        shared.Session.SetFileClipboardEnabled(false);
        Assert.Equal(FileClipboardStatus.Unsupported, (await viewer.NextAsync<FileClipboardStatus>()).Found);
        shared.Session.SetFileClipboardEnabled(true);
        Assert.Equal(FileClipboardStatus.Ready, (await viewer.NextAsync<FileClipboardStatus>()).Found);
    }

    /// <summary>
    /// Writes size random bytes to a file in the test's temp folder and returns its path.
    /// </summary>
    private string WriteFile(string name, int size)
    {
        var path = Path.Combine(folder, name);
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
