// Stand-in for the signaling server: the commands of the broker stand-in (registration, PINs, peer
// requests, consent, sessions, usage quotas, the signal relay, and a licence side that refuses).
using System.Security.Cryptography;
using System.Text.Json;
using EvteZa.Protocol;
using EvteZa.Security;

namespace EvteZa.Stubs;

public sealed partial class Broker
{
    private static readonly Grants NoGrants = new(false, false, false, false);
    private readonly IceServer[] iceServers;
    /// <summary>Device token to its ID, so a device that comes back keeps its ID.</summary>
    private readonly Dictionary<string, string> devices = [];
    /// <summary>Registered connections by ID; the newest connection of a device holds its ID.</summary>
    private readonly Dictionary<string, Connection> online = [];
    /// <summary>Device token to the start times of the peer sessions it requested that were accepted.</summary>
    private readonly Dictionary<string, List<DateTimeOffset>> started = [];

    /// <summary>How long a PIN stays usable.</summary>
    public TimeSpan PinLifetime { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>How long a consent request waits for its decision before it ends as request_expired.</summary>
    public TimeSpan ConsentTimeout { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>The usage plan's session length; a free session ends as free_session_time_limit.</summary>
    public TimeSpan SessionLength { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>Accepted peer sessions a device may request per UTC day.</summary>
    public int DailyLimit { get; set; } = 5;

    /// <summary>Accepted peer sessions a device may request in any 30 days.</summary>
    public int Rolling30DayLimit { get; set; } = 40;

    private sealed record ConnectBody(string ConnectionId, string Pin, Grants Grants);

    private sealed record DecideBody(string SessionId, bool Accepted, Grants? Grants);

    private sealed record EndBody(string SessionId);

    /// <summary>A refused command's error code.</summary>
    private sealed class Refused(string code) : Exception(code)
    {
        public string Code { get; } = code;
    }

    /// <summary>A peer (or technician) request from Requester to Target, then its session.</summary>
    private sealed class Session(Connection requester, Connection target, Grants requested)
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public Connection Requester { get; } = requester;
        public Connection Target { get; } = target;
        public Grants Requested { get; } = requested;
        public bool IsPeer { get; } = !requester.Technician;
        public Grants? Granted { get; set; }
        public DateTimeOffset? EndsAt { get; set; }
        public bool Ended { get; set; }

        public Connection Other(Connection party) => party == Requester ? Target : Requester;
    }

    /// <summary>Runs one command under the lock; returns the frames to send, its reply last.</summary>
    private List<(Connection, WireMessage)> Execute(Connection caller, WireMessage command)
    {
        List<(Connection, WireMessage)> outbox = [];
        object? result = null;
        string? error = null;
        try
        {
            lock (gate)
            {
                result = Run(caller, command, outbox);
            }
        }
        catch (Refused refused)
        {
            error = refused.Code;
        }
        catch (Exception failure) when (failure is JsonException or InvalidOperationException or ArgumentException)
        {
            // A body that is missing or of the wrong shape.
            error = "invalid_request";
        }
        outbox.Add((caller, error is null
            ? new("result", command.Id, JsonSerializer.SerializeToElement(result, WireJson.Options))
            : new("error", command.Id, JsonSerializer.SerializeToElement(error))));
        return outbox;
    }

    private object? Run(Connection caller, WireMessage command, List<(Connection, WireMessage)> outbox)
    {
        switch (command.Type)
        {
            case "register":
                return Register(caller, command.Read<Register>());
            // The licence server never grants a licence here: no key, setting or date passes.
            case "activateLicense":
                throw new Refused("license_invalid");
        }
        if (caller.Id is null)
        {
            throw new Refused("not_registered");
        }
        switch (command.Type)
        {
            case "rotatePin":
                return Issue(caller);
            case "connect":
                return Connect(caller, command.Read<ConnectBody>(), outbox);
            case "decide":
                Decide(caller, command.Read<DecideBody>(), outbox);
                return null;
            case "end":
                if (caller.Session is not { } current || current.Id != command.Read<EndBody>().SessionId)
                {
                    throw new Refused("not_allowed");
                }
                Finish(current, "ended", null, outbox);
                return null;
            case "signal":
                var signal = command.Read<PeerSignal>();
                // Only within an accepted session, to its other party.
                if (caller.Session is not { Granted: not null } session || session.Id != signal.SessionId || signal.Kind is null)
                {
                    throw new Refused("not_allowed");
                }
                outbox.Add((session.Other(caller), Event("signal", signal)));
                return null;
            case "usage":
                return caller.UsageAvailable ? Usage(caller.Token!) : throw new Refused("usage_unavailable");
            // Without a licence there is no fixed access and no support request.
            case "setFixedAccess" or "connectFixedAccess" or "requestSupport":
                throw new Refused("not_allowed");
            default:
                throw new Refused("invalid_request");
        }
    }

    /// <summary>A known device token keeps its ID; anything else gets a new token and ID.</summary>
    private Registration Register(Connection caller, Register body)
    {
        ArgumentNullException.ThrowIfNull(body.MachineName);
        if (body.DeviceToken is not { } token || !devices.TryGetValue(token, out var id))
        {
            token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            do
            {
                id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            }
            while (devices.ContainsValue(id));
            devices[token] = id;
        }
        Unlist(caller);
        (caller.Id, caller.Token, caller.Name, caller.UsageAvailable) = (id, token, body.MachineName, body.SupportsUsage);
        online[id] = caller;
        return Issue(caller);
    }

    /// <summary>A new 6-digit PIN, never the one it replaces.</summary>
    private Registration Issue(Connection caller)
    {
        string pin;
        do
        {
            pin = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        }
        while (pin == caller.Pin);
        caller.Pin = pin;
        caller.PinExpiresAt = DateTimeOffset.UtcNow + PinLifetime;
        return new(caller.Id!, pin, caller.PinExpiresAt, caller.Token, caller.UsageAvailable);
    }

    /// <summary>
    /// Checks the target, its PIN and the caller's quota, uses the PIN up, and sends the target its
    /// consent request and the caller a pending update.
    /// </summary>
    private ConnectResult Connect(Connection caller, ConnectBody body, List<(Connection, WireMessage)> outbox)
    {
        ArgumentNullException.ThrowIfNull(body.Grants);
        if (body.ConnectionId == caller.Id)
        {
            throw new Refused("self_connection");
        }
        if (!online.TryGetValue(body.ConnectionId ?? "", out var target) || target.Technician)
        {
            throw new Refused("invalid_connection");
        }
        if (caller.Session is not null || target.Session is { Granted: null })
        {
            throw new Refused("busy");
        }
        if (target.Session is not null)
        {
            throw new Refused("device_in_use");
        }
        if (target.Pin is null || target.Pin != body.Pin || target.PinExpiresAt <= DateTimeOffset.UtcNow)
        {
            throw new Refused("invalid_connection");
        }
        // The free quota applies to peer requests; a technician's requests are not counted.
        var usage = caller.Technician ? null : Usage(caller.Token!);
        if (usage?.DailyRemaining == 0)
        {
            throw new Refused("daily_limit_reached");
        }
        if (usage?.Rolling30DayRemaining == 0)
        {
            throw new Refused("rolling_limit_reached");
        }
        var session = new Session(caller, target, body.Grants);
        caller.Session = target.Session = session;
        target.Pin = null;
        outbox.Add((target, Event("consent", new ConsentRequest(session.Id, caller.Name!, body.Grants, session.IsPeer))));
        outbox.Add((caller, Event("session", Update(session, caller, "pending"))));
        _ = EndLaterAsync(session, ConsentTimeout, accepted: false, "request_expired");
        return new(session.Id);
    }

    /// <summary>
    /// Only the target decides, once. The session runs with the requested grants narrowed to the
    /// approved ones, and needs screen to run at all.
    /// </summary>
    private void Decide(Connection caller, DecideBody body, List<(Connection, WireMessage)> outbox)
    {
        if (caller.Session is not { Granted: null } session || session.Id != body.SessionId || session.Target != caller)
        {
            throw new Refused("not_allowed");
        }
        var granted = SessionAuthorization.Effective(session.Requested, body.Grants ?? NoGrants);
        if (!body.Accepted || !granted.Screen)
        {
            Finish(session, "rejected", "rejected_by_customer", outbox);
            return;
        }
        session.Granted = granted;
        if (session.IsPeer)
        {
            var now = DateTimeOffset.UtcNow;
            var token = session.Requester.Token!;
            if (!started.TryGetValue(token, out var times))
            {
                started[token] = times = [];
            }
            times.Add(now);
            session.EndsAt = now + SessionLength;
            _ = EndLaterAsync(session, SessionLength, accepted: true, "free_session_time_limit");
        }
        outbox.Add((session.Requester, Event("session", Update(session, session.Requester, "accepted"))));
        outbox.Add((session.Target, Event("session", Update(session, session.Target, "accepted"))));
    }

    /// <summary>
    /// Ends the session after the delay if it is still in the same stage: an unanswered consent, or
    /// a free session at its end time.
    /// </summary>
    private async Task EndLaterAsync(Session session, TimeSpan delay, bool accepted, string reason)
    {
        try
        {
            await Task.Delay(delay, stopping.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        List<(Connection, WireMessage)> outbox = [];
        lock (gate)
        {
            if (!session.Ended && session.Granted is not null == accepted)
            {
                Finish(session, "ended", reason, outbox);
            }
        }
        await SendAsync(outbox);
    }

    /// <summary>Tells both parties the request or session is over and frees them.</summary>
    private void Finish(Session session, string state, string? reason, List<(Connection, WireMessage)> outbox)
    {
        session.Ended = true;
        foreach (var party in new[] { session.Requester, session.Target })
        {
            party.Session = null;
            outbox.Add((party, Event("session", Update(session, party, state, reason))));
        }
    }

    /// <summary>A closed socket gives up its ID and ends its session for the other party.</summary>
    private void Drop(Connection connection, List<(Connection, WireMessage)> outbox)
    {
        Unlist(connection);
        if (connection.Session is { } session)
        {
            Finish(session, "ended", "disconnected", outbox);
        }
    }

    private void Unlist(Connection connection)
    {
        if (connection.Id is { } id && online.GetValueOrDefault(id) == connection)
        {
            online.Remove(id);
        }
    }

    /// <summary>
    /// The update for one party: the other party's name and ID, and on acceptance the ICE servers
    /// and the free session's end time.
    /// </summary>
    private SessionUpdate Update(Session session, Connection to, string state, string? reason = null)
    {
        var other = session.Other(to);
        var accepted = state == "accepted";
        return new(session.Id, state, session.Granted ?? session.Requested, other.Name, other.Id, reason,
            accepted ? iceServers : null, session.IsPeer)
        {
            FreeSessionEndsAt = accepted ? session.EndsAt : null,
        };
    }

    /// <summary>The device's quota from its own accepted requests today (UTC) and in the last 30 days.</summary>
    private PeerUsageStatus Usage(string token)
    {
        var now = DateTimeOffset.UtcNow;
        var midnight = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        var recent = (started.GetValueOrDefault(token) ?? []).Where(at => at > now.AddDays(-30)).ToList();
        var today = recent.Count(at => at >= midnight);
        return new(
            (int)Math.Ceiling(SessionLength.TotalMinutes),
            DailyLimit,
            Math.Max(0, DailyLimit - today),
            Rolling30DayLimit,
            Math.Max(0, Rolling30DayLimit - recent.Count),
            midnight.AddDays(1),
            recent.Count > 0 ? recent.Min().AddDays(30) : null,
            false);
    }
}
