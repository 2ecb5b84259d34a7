/*
 * Keeps a capped local history of finished sessions as one JSON array file in a given folder. Read
 * returns an empty list when the file or folder is missing, and otherwise filters and orders the
 * entries through Newest. Append holds a mutex named from the folder path, rereads the file, adds
 * the entry and keeps the newest 50. It then replaces the file through a temporary copy, so two
 * writers in the same login session do not lose each other's entries.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvteZa.Client;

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
    Hangup,
    Kicked,
    Rejected,
    Expired,
    RequestCancelled,
    Failed,
    OwnerShutdown,
    FixedAccessRevoked,
    AccessRevoked,
}

/// <summary>
/// A non-secret local history entry. Enum values are stored as camelCase member
/// names in JSON.
/// </summary>
internal sealed record RecentSession(
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    RecentSessionDirection Direction,
    string? Participant,
    RecentSessionOutcome Outcome);

internal sealed class RecentSessionStore
{
    private const int MaxRecords = 50;
    private const int MaxFileBytes = 256 * 1024;
    /// <summary>
    /// With integer values disallowed, a numeric enum value in the file fails to deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) },
    };

    private readonly string _path;
    private readonly string _folder;

    public RecentSessionStore(string folder)
    {
        this._folder = folder;
        this._path = Path.Combine(_folder, "recent-sessions.json");
    }

    internal IReadOnlyList<RecentSession> Read()
    {
        try
        {
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // The 256 KiB cap is checked before parsing. This exception and any JSON error are not
            // caught, so Append also throws and leaves the file as it was.
            if (stream.Length > MaxFileBytes)
            {
                throw new InvalidDataException("The recent session file exceeds its supported size.");
            }

            var records = JsonSerializer.Deserialize<RecentSession[]>(stream, JsonOptions) ?? [];
            return Newest(records);
        }
        catch (FileNotFoundException)
        {
            return [];
        }
        catch (DirectoryNotFoundException)
        {
            return [];
        }
    }

    internal void Append(RecentSession entry)
    {
        // The path is made full, its trailing separator is dropped and it is upper-cased, so
        // "C:\Data\" and "c:\data" hash to the same mutex name.
        string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_folder)).ToUpperInvariant();
        byte[] identity = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized));
        string suffix = Convert.ToHexString(identity);
        using var mutex = new System.Threading.Mutex(false, "Local\\FenroRix.RecentSessions." + suffix);
        bool locked = false;
        try
        {
            try
            {
                locked = mutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (System.Threading.AbandonedMutexException)
            {
                // An abandoned mutex still gives ownership to this thread, so the write goes on.
                locked = true;
            }
            if (!locked)
            {
                throw new IOException("Another FenroRix instance is writing to recent session history.");
            }

            RecentSession[] records = Newest(Read().Append(entry));
            Directory.CreateDirectory(_folder);
            // A per-operation temporary file is written first and then moved over
            // the history file.
            string temporaryPath = Path.Combine(_folder, $"recent-sessions-{Guid.NewGuid():N}.tmp");
            try
            {
                using (var stream = File.Create(temporaryPath))
                {
                    JsonSerializer.Serialize(stream, records, JsonOptions);
                }
                File.Move(temporaryPath, _path, true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, and File.Delete
                // does nothing for a missing file, so this removes only what a failed write leaves
                // behind.
                File.Delete(temporaryPath);
            }
        }
        finally
        {
            if (locked)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// OfType drops null array elements. An entry with no start time, or one that ends before it
    /// starts, is discarded. On equal EndedAt values, the later start comes first.
    /// </summary>
    private static RecentSession[] Newest(IEnumerable<RecentSession> records) =>
        records.OfType<RecentSession>()
            .Where(entry => entry.StartedAt != default && entry.EndedAt >= entry.StartedAt)
            .OrderByDescending(entry => entry.EndedAt)
            .ThenByDescending(entry => entry.StartedAt)
            .Take(MaxRecords)
            .ToArray();

    internal static string? CleanParticipant(string? participant)
    {
        if (participant is null)
        {
            return null;
        }

        string cleaned = new(participant.Where(character => !char.IsControl(character)).ToArray());
        cleaned = cleaned.Trim();
        // Control characters are removed before trimming, so "\tdesk-7\r\n" becomes "desk-7". An
        // all-blank value becomes null, and a longer value keeps its first 96 characters.
        return cleaned.Length == 0 ? null : cleaned.Length > 96 ? cleaned[..96] : cleaned;
    }
}
