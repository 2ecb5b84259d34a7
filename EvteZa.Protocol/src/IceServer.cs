/*
 * Record of server URLs; username and credential default to null when omitted.
 */
namespace EvteZa.Protocol;

public sealed record IceServer(string[] Urls, string? Username = null, string? Credential = null);
