/*
 * Data shapes for support work: a customer's access policy, a fixed access code with its
 * validation rules, and support tickets and notes with their create and update requests.
 */
using System.Text.Json.Serialization;

namespace EvteZa.Protocol;

/// <summary>
/// JsonRequired makes deserialization throw when a flag or Revision is missing, instead of
/// defaulting it to false or zero.
/// </summary>
public sealed record CustomerAccessPolicy(
    [property: JsonRequired] bool AllowControl,
    [property: JsonRequired] bool AllowClipboard,
    [property: JsonRequired] bool AllowFiles,
    [property: JsonRequired] int Revision);

public sealed record FixedAccessState(string Code);

public static class FixedAccess
{
    public const int CodeLength = 16;
    public const int MinimumPasswordLength = 12;
    public const int MaximumPasswordLength = 128;

    /// <summary>
    /// A code must be exactly 16 ASCII hex digits, in either case; null returns false rather than
    /// throwing.
    /// </summary>
    public static bool IsValidCode(string? value) =>
        value is not null && value.Length == CodeLength && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// A string of 12 spaces passes the length range but fails the whitespace test.
    /// </summary>
    public static bool IsValidPassword(string? value) =>
        value is not null && value.Length is >= MinimumPasswordLength and <= MaximumPasswordLength &&
        !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl);
}

public sealed record SupportTicket(
    long Id,
    Guid CustomerId,
    string CustomerName,
    string Subject,
    string Priority,
    string State,
    string Assignee,
    DateTimeOffset CreatedAt,
    DateTimeOffset DueAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? ResolvedAt,
    int Revision);

public sealed record SupportTicketNote(long Id, long TicketId, string Author, string Text, DateTimeOffset At);

public sealed record CreateSupportTicket(Guid CustomerId, string Subject, string Priority);

public sealed record UpdateSupportTicket(int Revision, string State, string Assignee);
