/*
 * Immutable payload record holding one text value, compared by value.
 */
namespace EvteZa.Protocol;

public sealed record AddSupportTicketNote(string Text);
