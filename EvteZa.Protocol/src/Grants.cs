/*
 * Four independent permission flags, each a required boolean with no default.
 */
namespace EvteZa.Protocol;

public sealed record Grants(bool Screen, bool Control, bool Files, bool Clipboard);
