/*
 * Usage limits with remaining counts; only the rolling 30-day next time may be null.
 */
namespace EvteZa.Protocol;

public sealed record PeerUsageStatus(
    int MaxSessionMinutes,
    int DailyLimit,
    int DailyRemaining,
    int Rolling30DayLimit,
    int Rolling30DayRemaining,
    DateTimeOffset DailyResetsAt,
    DateTimeOffset? Rolling30DayNextAt,
    bool Unlimited);
