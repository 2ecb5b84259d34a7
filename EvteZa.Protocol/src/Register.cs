namespace EvteZa.Protocol;

/// <summary>
/// Body of the register command. DeviceToken is null on a first start, so the server issues a new
/// identity; SupportsUsage asks the server to report usage quotas in the Registration.
/// </summary>
public sealed record Register(string MachineName, string? DeviceToken, bool SupportsUsage);
