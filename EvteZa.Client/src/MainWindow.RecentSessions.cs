/*
 * Records a history entry for each session and shows the saved list on demand. BeginRecentSession
 * starts an entry when media starts, FinishRecentSession closes it with an outcome during
 * ClearSessionAsync, and SaveRecentSessionAsync appends it off the UI thread. A failed write is
 * remembered and reported the next time the list is opened.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace EvteZa.Client;

public partial class MainWindow
{
  private void OnOpenRecentSessions(object sender, RoutedEventArgs args)
  {
    IReadOnlyList<RecentSession> sessions = Array.Empty<RecentSession>();
    // A past write failure is shown even when the read succeeds; a read failure replaces it.
    var issue = recentHistorySaveFailed ? "HistoryWriteError" : null;
    try
    {
      sessions = recentSessions.Read();
    }
    catch (Exception error) when (IsHistoryStorageError(error))
    {
      issue = "HistoryReadError";
      Trace.TraceWarning("Recent session history read failed ({0}).", error.GetType().Name);
    }
    var window = new RecentSessionsWindow(sessions, strings, issue) { Owner = this };
    window.ShowDialog();
  }

  private void BeginRecentSession(bool isPeer, bool viewingPeer, string? participant)
  {
    // Technician sessions are incoming; peer sessions are outgoing when this device views the
    // other, incoming otherwise.
    var direction = !isPeer
      ? RecentSessionDirection.TechnicianIncoming
      : viewingPeer ? RecentSessionDirection.DeviceOutgoing : RecentSessionDirection.DeviceIncoming;
    activeHistory = new(DateTimeOffset.UtcNow, direction, RecentSessionStore.CleanParticipant(participant));
  }

  private RecentSession? FinishRecentSession(RecentSessionOutcome outcome)
  {
    // The active entry is taken and cleared at once, so a second teardown returns null and no
    // duplicate is saved.
    var active = activeHistory;
    activeHistory = null;
    if (active is null)
    {
      return null;
    }
    var completed = DateTimeOffset.UtcNow;
    // If the clock moved back during the session, the end time is set to the start time, so the
    // duration is never negative.
    return new(active.StartedAt, completed < active.StartedAt ? active.StartedAt : completed,
      active.Direction, active.Participant, outcome);
  }

  private async Task SaveRecentSessionAsync(RecentSession completed)
  {
    try
    {
      // The store append runs on a thread pool thread to keep file I/O off the UI thread.
      await Task.Run(() => recentSessions.Append(completed));
    }
    catch (Exception error) when (IsHistoryStorageError(error))
    {
      recentHistorySaveFailed = true;
      Trace.TraceWarning("Recent session history write failed ({0}).", error.GetType().Name);
    }
  }

  /// <summary>
  /// Storage failures that are logged and reported; any other exception propagates.
  /// </summary>
  private static bool IsHistoryStorageError(Exception error) =>
    error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or
      ArgumentException or WaitHandleCannotBeOpenedException or InvalidDataException;

  private sealed record ActiveHistory(
    DateTimeOffset StartedAt,
    RecentSessionDirection Direction,
    string? Participant);
}
