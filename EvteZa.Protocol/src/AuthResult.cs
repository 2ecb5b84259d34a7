/*
 * Immutable record holding a token, display name and role, compared by value.
 */
namespace EvteZa.Protocol;

public sealed record AuthResult(string Token, string DisplayName, string Role);
