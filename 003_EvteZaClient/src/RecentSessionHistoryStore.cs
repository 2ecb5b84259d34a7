using System.Text.Json;

namespace EvteZa.Client;

/// <summary>
/// Which side of a support session this record was on.
/// </summary>
internal enum RecentSessionDirection
{
    DeviceIncoming,
    DeviceOutgoing,
    TechnicianIncoming
}

internal enum RecentSessionOutcome
{
    Ended,
    Interrupted,
    Failed,
    Expired,
    AccessRevoked
}
