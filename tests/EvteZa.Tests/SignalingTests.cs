/*
 * Runs real SignalingClient instances against a Broker on loopback. Each test connects and
 * registers devices, drives broker commands, and reads back the events each client raises.
 * ConnectAsync routes a client's EventReceived into a per-device unbounded channel before
 * connecting. RegisterAsync adds a registration on top of that, and AcceptAsync runs a full peer
 * request to acceptance on top of both. NextAsync asserts the type of each event it reads, so a
 * test must consume one client's events in the exact order the broker sends them. xUnit builds a
 * new instance per test, so each test gets its own broker, and every client made here is disposed
 * before that broker.
 */
using System.Text.Json;
using System.Threading.Channels;
using EvteZa.Client;
using EvteZa.Core;
using EvteZa.Protocol;
using EvteZa.Stubs;

namespace EvteZa.Tests;

/// <summary>
/// SignalingClient against the broker stand-in on a free loopback port, read as MainWindow and
/// OutgoingPeerRequest read it.
/// </summary>
public sealed class SignalingTests : IAsyncLifetime
{
    /// <summary>
    /// Approved differs from Requested only in its second flag. This lets the tests check that both
    /// sides see the target's narrower grant, not the one asked for.
    /// </summary>
    private static readonly Grants Requested = new(true, true, true, false);
    private static readonly Grants Approved = new(true, false, true, false);
    /// <summary>
    /// Started in the field initializer, so the broker is listening before InitializeAsync runs.
    /// </summary>
    private readonly Broker broker = Broker.Start();
    /// <summary>
    /// Every client a test creates is added here so DisposeAsync can close it, even when the test
    /// fails partway.
    /// </summary>
    private readonly List<SignalingClient> clients = [];

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Clients are disposed before the broker, so each client closes its own socket rather than
    /// seeing the server drop first.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var client in clients)
        {
            await client.DisposeAsync();
        }
        await broker.DisposeAsync();
    }

    /// <summary>
    /// Each call starts its own ten-second clock, so every single await is bounded, not the test as
    /// a whole.
    /// </summary>
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    /// <summary>A connected SignalingClient, the events it raised, and its registration.</summary>
    private sealed record Device(SignalingClient Client, string Name, Channel<WireMessage> Events)
    {
        /// <summary>
        /// Set only by RegisterAsync, or reassigned after rotatePin. Devices made by ConnectAsync
        /// alone leave it null.
        /// </summary>
        public Registration Registration { get; set; } = null!;

        public Task<T> InvokeAsync<T>(string command, object? body = null) =>
            Client.InvokeAsync<T>(command, body, Timeout());

        /// <summary>
        /// If the next event has a different type, the assertion fails instead of skipping it.
        /// Events a test does not inspect must therefore still be read.
        /// </summary>
        public async Task<T> NextAsync<T>(string type)
        {
            var message = await Events.Reader.ReadAsync(Timeout());
            Assert.Equal(type, message.Type);
            return message.Read<T>();
        }
    }

    private async Task<Device> ConnectAsync(string name)
    {
        var client = new SignalingClient(broker.Address, false);
        clients.Add(client);
        var device = new Device(client, name, Channel.CreateUnbounded<WireMessage>());
        // Subscribing before ConnectAsync means events raised right after the connection opens
        // still reach the channel. Because the channel is unbounded, TryWrite never has to wait.
        client.EventReceived += message => device.Events.Writer.TryWrite(message);
        await client.ConnectAsync(Timeout());
        return device;
    }

    /// <summary>
    /// A null token asks for a new identity. Passing a token the broker issued earlier gets the
    /// same connection ID back.
    /// </summary>
    private async Task<Device> RegisterAsync(string name, string? token = null)
    {
        var device = await ConnectAsync(name);
        device.Registration = await device.InvokeAsync<Registration>("register", new Register(name, token, true));
        return device;
    }

    /// <summary>
    /// The requester asks for the target by ID and PIN, the target approves less than asked, and
    /// both accepted updates arrive; returns the requester's request and the target's update.
    /// </summary>
    private static async Task<(OutgoingPeerRequest Request, SessionUpdate Shared)> AcceptAsync(Device requester, Device target)
    {
        // The request object is created before connect, so it can follow the first session update
        // this device receives.
        var request = new OutgoingPeerRequest(target.Registration.ConnectionId, Requested);
        var body = new { connectionId = target.Registration.ConnectionId, pin = target.Registration.Pin, grants = Requested };
        var result = await requester.InvokeAsync<ConnectResult>("connect", body);
        // The pending update arrives and is observed before Confirm supplies the session ID from
        // the connect result. Both calls must return true, and the state is still pending.
        Assert.True(request.Observe(await requester.NextAsync<SessionUpdate>("session")));
        Assert.True(request.Confirm(result.SessionId));
        Assert.Equal("pending", request.Latest!.State);

        var consent = await target.NextAsync<ConsentRequest>("consent");
        Assert.Equal(new ConsentRequest(result.SessionId, requester.Name, Requested, IsPeer: true), consent);
        // The target accepts with Approved, not Requested, so the grants reported afterwards show
        // the target's choice.
        await target.InvokeAsync<JsonElement>("decide", new { consent.SessionId, accepted = true, grants = Approved });
        Assert.True(request.Observe(await requester.NextAsync<SessionUpdate>("session")));
        // The requester's and the target's events sit in separate channels. Reading the
        // requester's accepted update first does not delay the target's.
        return (request, await target.NextAsync<SessionUpdate>("session"));
    }

    /// <summary>
    /// Returns the refusal code. xUnit's ThrowsAsync fails unless the exact type SignalingException
    /// is thrown, so a success or any other exception fails the test.
    /// </summary>
    private static async Task<string> RefusalAsync(Device device, string command, object? body = null) =>
        (await Assert.ThrowsAsync<SignalingException>(() => device.InvokeAsync<JsonElement>(command, body))).Code;

    [Fact]
    public async Task RegisterGivesAnIdAndPinThatRotatesAndTheDeviceKeepsItsId()
    {
        var device = await RegisterAsync("Ada");
        var first = device.Registration;
        // The ID is nine digits with no leading zero. The PIN is six digits and may start with
        // zero.
        Assert.Matches("^[1-9][0-9]{8}$", first.ConnectionId);
        Assert.Matches("^[0-9]{6}$", first.Pin);
        Assert.True(first.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.True(first.UsageAvailable);
        Assert.False(first.FixedAccessAvailable);

        // Rotating changes only the PIN; the connection ID and device token stay the same.
        var rotated = await device.InvokeAsync<Registration>("rotatePin");
        Assert.Equal((first.ConnectionId, first.DeviceToken), (rotated.ConnectionId, rotated.DeviceToken));
        Assert.NotEqual(first.Pin, rotated.Pin);

        // The first client is closed before reconnecting with its token, and the broker still
        // hands back the same ID.
        await device.Client.DisposeAsync();
        var again = await RegisterAsync("Ada", first.DeviceToken);
        Assert.Equal(first.ConnectionId, again.Registration.ConnectionId);
        // An unknown token gives a new ID and a newly issued token, not the one the client
        // offered.
        var stranger = await RegisterAsync("Eve", "not-a-token-it-issued");
        Assert.NotEqual(first.ConnectionId, stranger.Registration.ConnectionId);
        Assert.NotEqual("not-a-token-it-issued", stranger.Registration.DeviceToken);
    }

    [Fact]
    public async Task APeerRequestRunsThroughConsentToMatchingAcceptedUpdatesAndRelaysSignals()
    {
        var target = await RegisterAsync("Ada");
        var requester = await RegisterAsync("Bob");
        var (request, shared) = await AcceptAsync(requester, target);

        // The requester's side, as ApplyOutgoingPeerUpdateAsync and the viewer read it.
        var viewer = request.Latest!;
        // Comparing tuples checks all four fields in one assertion, and the failure message shows
        // every field.
        Assert.Equal(("accepted", Approved, "Ada", true), (viewer.State, viewer.Grants, viewer.TechnicianName, viewer.IsPeer));
        Assert.NotEmpty(viewer.IceServers!);
        Assert.True(viewer.FreeSessionEndsAt > DateTimeOffset.UtcNow);
        // The target's side, as HandleSessionUpdateAsync checks it against its consent.
        Assert.Equal((request.SessionId, "accepted", Approved, "Bob", true),
            (shared.SessionId, shared.State, shared.Grants, shared.TechnicianName, shared.IsPeer));
        // Both sides get the same free-session end time.
        Assert.Equal(viewer.FreeSessionEndsAt, shared.FreeSessionEndsAt);

        // One sender's signals arrive in the order sent.
        for (var index = 0; index < 3; index++)
        {
            // Each signal is awaited before the next is sent, so indexes 0, 1 and 2 leave in
            // order. The loop below expects them back in that order.
            var payload = JsonSerializer.SerializeToElement(new { index });
            await requester.InvokeAsync<JsonElement>("signal", new PeerSignal(request.SessionId!, "offer", payload));
        }
        for (var index = 0; index < 3; index++)
        {
            var signal = await target.NextAsync<PeerSignal>("signal");
            Assert.Equal((request.SessionId, "offer", index), (signal.SessionId, signal.Kind, signal.Payload.GetProperty("index").GetInt32()));
        }
        // A random session ID belongs to no session of the target's, so the broker refuses to
        // relay it.
        var stray = new PeerSignal(Guid.NewGuid().ToString(), "offer", JsonSerializer.SerializeToElement(0));
        Assert.Equal("not_allowed", await RefusalAsync(target, "signal", stray));
    }

    [Fact]
    public async Task ATechniciansRequestTakesTheSupportPath()
    {
        var target = await RegisterAsync("Ada");
        // Created with true where devices use false, and registered directly instead of through
        // RegisterAsync.
        var technician = new SignalingClient(broker.Address, true);
        clients.Add(technician);
        await technician.ConnectAsync(Timeout());
        await technician.InvokeAsync<Registration>("register", new Register("Tess", null, true), Timeout());
        var body = new { target.Registration.ConnectionId, target.Registration.Pin, grants = Requested };
        var sessionId = (await technician.InvokeAsync<ConnectResult>("connect", body, Timeout())).SessionId;

        // This expected consent is built without the IsPeer: true that AcceptAsync passes. The
        // update below also reports IsPeer false and no free-session end time.
        Assert.Equal(new ConsentRequest(sessionId, "Tess", Requested), await target.NextAsync<ConsentRequest>("consent"));
        await target.InvokeAsync<JsonElement>("decide", new { sessionId, accepted = true, grants = Approved });
        var shared = await target.NextAsync<SessionUpdate>("session");
        Assert.Equal(("accepted", Approved, "Tess", false, null), (shared.State, shared.Grants, shared.TechnicianName, shared.IsPeer, shared.FreeSessionEndsAt));
    }

    [Fact]
    public async Task EndingOrDroppingASessionEndsItForBothSides()
    {
        var target = await RegisterAsync("Ada");
        var requester = await RegisterAsync("Bob");
        var (request, _) = await AcceptAsync(requester, target);
        // Either side may end a session. Here the target ends it, and both sides get an ended
        // update.
        await target.InvokeAsync<JsonElement>("end", new { request.SessionId });
        Assert.Equal("ended", (await target.NextAsync<SessionUpdate>("session")).State);
        Assert.True(request.Observe(await requester.NextAsync<SessionUpdate>("session")));
        Assert.Equal("ended", request.Latest!.State);
        // A session that has ended can't be ended again, and the PIN used for it no longer
        // connects.
        Assert.Equal("not_allowed", await RefusalAsync(requester, "end", new { request.SessionId }));
        Assert.Equal("invalid_connection", await RefusalAsync(requester, "connect",
            new { target.Registration.ConnectionId, target.Registration.Pin, grants = Requested }));

        // The used PIN is replaced, and this time the requester's socket goes away.
        target.Registration = await target.InvokeAsync<Registration>("rotatePin");
        // Disposing a client on purpose must not raise its own Disconnected event. The target
        // instead sees the session end with reason disconnected.
        var requesterLost = false;
        requester.Client.Disconnected += () => requesterLost = true;
        await AcceptAsync(requester, target);
        await requester.Client.DisposeAsync();
        Assert.False(requesterLost);
        var ended = await target.NextAsync<SessionUpdate>("session");
        Assert.Equal(("ended", "disconnected"), (ended.State, ended.Reason));

        // The server going away is a drop: Disconnected, and commands fail as disconnected.
        var targetLost = new TaskCompletionSource();
        target.Client.Disconnected += () => targetLost.TrySetResult();
        await broker.DisposeAsync();
        await targetLost.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("disconnected", await RefusalAsync(target, "rotatePin"));
    }

    [Fact]
    public async Task AnUnansweredConsentAndAFreeSessionAtItsEndTimeEndWithTheirReasons()
    {
        // A short consent window lets the unanswered request expire during the test.
        broker.ConsentTimeout = TimeSpan.FromMilliseconds(300);
        var target = await RegisterAsync("Ada");
        var requester = await RegisterAsync("Bob");
        await requester.InvokeAsync<ConnectResult>("connect",
            new { target.Registration.ConnectionId, target.Registration.Pin, grants = Requested });
        await target.NextAsync<ConsentRequest>("consent");
        Assert.Equal("request_expired", (await target.NextAsync<SessionUpdate>("session")).Reason);
        // The requester first gets the pending update from its connect, which is discarded, and
        // then the expired one.
        await requester.NextAsync<SessionUpdate>("session");
        Assert.Equal("request_expired", (await requester.NextAsync<SessionUpdate>("session")).Reason);

        (broker.ConsentTimeout, broker.SessionLength) = (TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(2));
        // A new PIN is needed because the one used by the expired request is spent.
        target.Registration = await target.InvokeAsync<Registration>("rotatePin");
        var (request, _) = await AcceptAsync(requester, target);
        Assert.True(request.Observe(await requester.NextAsync<SessionUpdate>("session")));
        Assert.Equal(("ended", "free_session_time_limit"), (request.Latest!.State, request.Latest.Reason));
        Assert.Equal("free_session_time_limit", (await target.NextAsync<SessionUpdate>("session")).Reason);
    }

    [Fact]
    public async Task ConnectRefusesAWrongPinTheCallersOwnIdAndAnUnregisteredCaller()
    {
        var target = await RegisterAsync("Ada");
        var requester = await RegisterAsync("Bob");
        // The wrong PIN is picked so that it can never equal the real one, whatever the real one
        // is.
        var wrongPin = target.Registration.Pin == "000000" ? "000001" : "000000";
        Assert.Equal("invalid_connection", await RefusalAsync(requester, "connect",
            new { target.Registration.ConnectionId, pin = wrongPin, grants = Requested }));
        Assert.Equal("self_connection", await RefusalAsync(requester, "connect",
            new { requester.Registration.ConnectionId, requester.Registration.Pin, grants = Requested }));
        var unregistered = await ConnectAsync("Eve");
        Assert.Equal("not_registered", await RefusalAsync(unregistered, "connect",
            new { target.Registration.ConnectionId, target.Registration.Pin, grants = Requested }));
    }

    [Fact]
    public async Task UsageCountsTheRequestersOwnSessionsAndItsDailyLimitRefusesTheNext()
    {
        // With a limit of one, a single accepted session uses up the requester's day.
        broker.DailyLimit = 1;
        var target = await RegisterAsync("Ada");
        var requester = await RegisterAsync("Bob");
        var (request, _) = await AcceptAsync(requester, target);

        var usage = await requester.InvokeAsync<PeerUsageStatus>("usage");
        // Only the requester's count falls: its daily remaining is 0 and its 30-day remaining is
        // one below the broker's limit. The target still has 1 left.
        Assert.Equal((1, 0, broker.Rolling30DayLimit - 1, false),
            (usage.DailyLimit, usage.DailyRemaining, usage.Rolling30DayRemaining, usage.Unlimited));
        Assert.True(usage.MaxSessionMinutes > 0 && usage.DailyResetsAt > DateTimeOffset.UtcNow);
        Assert.True(usage.Rolling30DayNextAt > DateTimeOffset.UtcNow.AddDays(29));
        Assert.Equal(1, (await target.InvokeAsync<PeerUsageStatus>("usage")).DailyRemaining);

        await requester.InvokeAsync<JsonElement>("end", new { request.SessionId });
        // A used PIN is refused with invalid_connection, so a fresh PIN is needed for the refusal
        // to come from the daily limit instead.
        target.Registration = await target.InvokeAsync<Registration>("rotatePin");
        Assert.Equal("daily_limit_reached", await RefusalAsync(requester, "connect",
            new { target.Registration.ConnectionId, target.Registration.Pin, grants = Requested }));
    }

    [Fact]
    public async Task TheLicenceSideRefusesEveryKeyAndTheFixedAccessAndSupportCommands()
    {
        var device = await RegisterAsync("Ada");
        // Any licence key is refused. Fixed access and support requests are refused with
        // not_allowed.
        Assert.Equal("license_invalid", await RefusalAsync(device, "activateLicense", new { licenseKey = "ANY-KEY" }));
        Assert.Equal("not_allowed", await RefusalAsync(device, "setFixedAccess", new { enabled = false }));
        Assert.Equal("not_allowed", await RefusalAsync(device, "requestSupport"));
    }

    [Fact]
    public void IsValidServerTakesHttpsAndPlainHttpOnlyToLoopback()
    {
        Assert.True(SignalingClient.IsValidServer(new Uri("https://support.example/")));
        Assert.True(SignalingClient.IsValidServer(new Uri("http://127.0.0.1:5180/")));
        Assert.True(SignalingClient.IsValidServer(new Uri("http://localhost:5180/")));
        Assert.True(SignalingClient.IsValidServer(new Uri("http://[::1]:5180/")));
        Assert.False(SignalingClient.IsValidServer(new Uri("http://support.example/")));
        Assert.False(SignalingClient.IsValidServer(new Uri("ws://127.0.0.1:5180/")));
        Assert.False(SignalingClient.IsValidServer(new Uri("/relative", UriKind.Relative)));
    }
}
