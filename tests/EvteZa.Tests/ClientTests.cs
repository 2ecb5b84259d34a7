/*
 * Tests three parts of the client. The recent-session store keeps a newest-first history of at
 * most fifty entries, fails on corrupt or oversize content and cleans participant names. An
 * outgoing peer request filters and orders the session updates it observes and confirms only its
 * own session. Client settings persist between loads, and a fixed access preference follows its
 * validity rules.
 */
using EvteZa.Client;
using EvteZa.Protocol;

namespace EvteZa.Tests;

public sealed class RecentSessionStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("evteza-history-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static RecentSession Entry(int minute, RecentSessionOutcome outcome = RecentSessionOutcome.Ended)
    {
        // Entries differ only by start minute and outcome, so record equality lets the tests
        // compare whole entries.
        var start = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero).AddMinutes(minute);
        return new(start, start.AddSeconds(30), RecentSessionDirection.DeviceOutgoing, "peer", outcome);
    }

    [Fact]
    public void AppendedEntriesReadBackNewestFirstAndOnlyTheNewestFiftyStay()
    {
        var store = new RecentSessionStore(_folder);
        Assert.Empty(store.Read());
        store.Append(Entry(0, RecentSessionOutcome.AccessRevoked));
        Assert.Equal([Entry(0, RecentSessionOutcome.AccessRevoked)], store.Read());

        // These sixty appends follow the first entry, giving 61 in total. Keeping the newest 50
        // leaves minutes 60 down to 11, so minute 0 and minutes 1 to 10 are dropped.
        for (var minute = 1; minute <= 60; minute++)
        {
            store.Append(Entry(minute));
        }
        var read = store.Read();
        Assert.Equal(50, read.Count);
        Assert.Equal(Entry(60), read[0]);
        Assert.Equal(Entry(11), read[^1]);
        // No temp file may be left behind by the writes.
        Assert.Empty(Directory.GetFiles(_folder, "*.tmp"));
    }

    [Fact]
    public void AnOversizeOrCorruptFileFailsTheRead()
    {
        var store = new RecentSessionStore(_folder);
        var path = Path.Combine(_folder, "recent-sessions.json");
        File.WriteAllText(path, "[{");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => store.Read());
        // A file one byte over 256 KiB fails with InvalidDataException rather than a JSON error,
        // even though it holds only spaces.
        File.WriteAllText(path, new string(' ', 256 * 1024 + 1));
        Assert.Throws<InvalidDataException>(() => store.Read());
    }

    [Fact]
    public void CleanParticipantDropsControlCharactersAndBlankNames()
    {
        Assert.Null(RecentSessionStore.CleanParticipant(" \u0007 "));
        Assert.Equal("Ada", RecentSessionStore.CleanParticipant(" A\nda "));
        // Control characters are removed, not replaced; input that is blank after trimming gives
        // null, and a long name is cut to 96 characters.
        Assert.Equal(96, RecentSessionStore.CleanParticipant(new string('x', 200))!.Length);
    }
}

public class OutgoingPeerRequestTests
{
    private static readonly Grants Requested = new(true, true, false, false);
    private static readonly string SessionId = Guid.NewGuid().ToString();

    /// <summary>
    /// An empty sessionId stands for the shared random GUID, so a test can pass another ID or a
    /// non-GUID string to check the filtering.
    /// </summary>
    private static SessionUpdate Update(string state, string sessionId = "", string target = "123456789", bool isPeer = true) =>
        new(sessionId == "" ? SessionId : sessionId, state, Requested, ConnectionId: target, IsPeer: isPeer);

    [Fact]
    public void ObserveTakesOnlyThisRequestsPeerUpdates()
    {
        var request = new OutgoingPeerRequest("123456789", Requested);
        // Each rejected update differs in one way: it is not a peer update, it names another
        // target, its state is unrecognized, or its session ID is not a GUID. None of them sets
        // Latest.
        Assert.False(request.Observe(Update("pending", isPeer: false)));
        Assert.False(request.Observe(Update("pending", target: "987654321")));
        Assert.False(request.Observe(Update("unknown")));
        Assert.False(request.Observe(Update("pending", sessionId: "not-a-guid")));
        Assert.Null(request.Latest);

        Assert.True(request.Observe(Update("pending")));
        // Once a session ID is taken, updates for any other session are ignored.
        Assert.False(request.Observe(Update("pending", sessionId: Guid.NewGuid().ToString())));
        Assert.Equal(SessionId, request.SessionId);
    }

    [Fact]
    public void AcceptedIsNotReplacedByPendingAndAnEndIsKept()
    {
        var request = new OutgoingPeerRequest("123456789", Requested);
        Assert.True(request.Observe(Update("accepted")));
        // Observe still returns true for a pending update after accepted, yet Latest stays
        // accepted; in the same way, an ended state is kept once seen.
        Assert.True(request.Observe(Update("pending")));
        Assert.Equal("accepted", request.Latest!.State);
        Assert.True(request.Observe(Update("ended")));
        Assert.True(request.Observe(Update("accepted")));
        Assert.Equal("ended", request.Latest!.State);
    }

    [Fact]
    public void ConfirmBindsOnlyTheSameSession()
    {
        var request = new OutgoingPeerRequest("123456789", Requested);
        // Confirm needs the session ID taken through Observe; null or a different GUID leaves the
        // request unconfirmed.
        Assert.False(request.Confirm(null));
        Assert.False(request.Confirmed);
        Assert.True(request.Observe(Update("pending")));
        Assert.False(request.Confirm(Guid.NewGuid().ToString()));
        Assert.True(request.Confirm(SessionId));
        Assert.True(request.Confirmed);
    }
}

public class ClientSettingsTests
{
    [Fact]
    public void TheLanguageIsSavedAndRestoredAtTheNextStartAndABrokenFileGivesDefaults()
    {
        var folder = Directory.CreateTempSubdirectory("evteza-settings-").FullName;
        // The settings folder is resolved once per process, on first use; no other test uses it.
        Environment.SetEnvironmentVariable("EVTEZA_SETTINGS_DIR", folder);
        try
        {
            // With an empty folder Load gives no language. After Save exactly one settings file
            // exists, and the next Load reads the language back.
            Assert.Null(ClientSettings.Load().Language);
            (ClientSettings.Load() with { Language = "de-DE" }).Save();
            Assert.Equal("de-DE", ClientSettings.Load().Language);
            Assert.Equal(["client-settings.json"], Directory.GetFiles(folder).Select(Path.GetFileName));

            // A truncated JSON file makes Load fall back to defaults instead of throwing.
            File.WriteAllText(Path.Combine(folder, "client-settings.json"), "{");
            Assert.Null(ClientSettings.Load().Language);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void AFixedAccessPreferenceNeedsScreenAValidPasswordAndBothGrantsForTheFileClipboard()
    {
        const string password = "correct horse battery";
        // The second case lacks the screen grant and the third has a short password. The last asks
        // for the file clipboard without the fourth grant, which the file clipboard needs along
        // with the third.
        Assert.True(new FixedAccessPreference(password, new Grants(true, false, true, true), true).IsValid);
        Assert.False(new FixedAccessPreference(password, new Grants(false, false, true, true), false).IsValid);
        Assert.False(new FixedAccessPreference("short", new Grants(true, false, false, false), false).IsValid);
        Assert.False(new FixedAccessPreference(password, new Grants(true, false, true, false), true).IsValid);
    }
}
