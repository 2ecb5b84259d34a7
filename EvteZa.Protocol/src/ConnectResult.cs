/*
 * Immutable record holding only a session id, compared by value.
 */
namespace EvteZa.Protocol;

public sealed record ConnectResult(string SessionId);
