using EvteZa.Protocol;

namespace EvteZa.Client;

/// <summary>
/// Binds a client-owned outgoing request draft to the Broker-owned handshake session.
/// </summary>
internal sealed class OutgoingPeerRequest
{
    /// <summary>
    /// Created before the Broker has admitted anything; SessionId stays null until the first valid
    /// Bind.
    /// </summary>
    public OutgoingPeerRequest(string targetId, Grants grants)
    {
        this.TargetId = targetId;
        this.Grants = grants;
    }

    internal string TargetId { get; }
    internal Grants Grants { get; }
    internal string? SessionId { get; private set; }
    internal SessionUpdate? Latest { get; private set; }
    internal bool Confirmed { get; private set; }
    internal bool CancelRequested { get; set; }

    /// <summary>
    /// Applies one Broker-authoritative outgoing-session observation. A terminal
    /// state is kept, and an accepted state is not replaced by a later pending one.
    /// </summary>
    internal bool Observe(SessionUpdate update)
    {
        // Updates for another target, another kind of connection, an unknown state, or a different
        // session are refused and leave Latest untouched.
        if (
            !update.IsPeer
            || update.ConnectionId != TargetId
            || update.State is not ("pending" or "accepted" or "ended" or "rejected")
            || !Bind(update.SessionId)
        )
        {
            return false;
        }

        // Still reports true because the update belongs to this request; it only loses to a state
        // that must not be overwritten.
        if (
            Latest?.State is "ended" or "rejected"
            || (Latest?.State == "accepted" && update.State == "pending")
        )
        {
            return true;
        }

        Latest = update;
        return true;
    }

    /// <summary>
    /// Binds one already admitted Broker operation.
    /// </summary>
    internal bool Confirm(string? sessionId) => Confirmed = Bind(sessionId);

    /// <summary>
    /// Accepts only a parseable GUID and, once bound, only the same id again, so the first session
    /// id wins for the life of this request.
    /// </summary>
    private bool Bind(string? sessionId)
    {
        if (!Guid.TryParse(sessionId, out _) || (this.SessionId is not null && this.SessionId != sessionId))
        {
            return false;
        }

        this.SessionId = sessionId;
        return true;
    }
}
