/*
 * Runs one remote session at a time from the main window: server events, consent, session start
 * and end, and the chat, clipboard and file tools inside a session. A session passes through
 * pendingSessionId (consent asked), approvedSessionId with approvedGrants (accepted locally), and
 * session (server confirmed, media running). HandleSessionUpdateAsync starts media only when the
 * server's accepted update matches what was approved locally. RemoteSession events reach the UI
 * thread through PostMedia and are dropped once that media object is replaced. ClearSessionAsync
 * is the single teardown path; it resets every session field, closes the session windows, disposes
 * media and records history.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EvteZa.Core;
using EvteZa.Localization;
using EvteZa.Protocol;
using Microsoft.Win32;

namespace EvteZa.Client;

public partial class MainWindow
{
  /// <summary>
  /// Any of these four fields marks the device as busy, from the first consent request or outgoing
  /// request until ClearSessionAsync.
  /// </summary>
  private bool HasSession => pendingSessionId is not null || approvedSessionId is not null ||
    session is not null || outgoingPeer is not null;

  private async Task HandleEventAsync(SignalingClient socket, WireMessage message)
  {
    // Events from a socket that has already been replaced are ignored, so a late message cannot
    // affect the new connection.
    if (closing || socket != signaling)
    {
      return;
    }
    try
    {
      // Other event types are ignored.
      switch (message.Type)
      {
        case "consent":
          await AskConsentAsync(socket, message.Read<ConsentRequest>());
          break;
        case "session":
          await HandleSessionUpdateAsync(socket, message.Read<SessionUpdate>());
          break;
      }
    }
    catch (Exception exception)
    {
      if (!closing)
      {
        ShowOperationError(exception, "OperationError");
      }
    }
  }

  private async Task AskConsentAsync(SignalingClient socket, ConsentRequest request)
  {
    // True when a fixed-access request cannot be approved automatically: no stored approval or
    // grants, screen not allowed, not from a peer, feature unavailable, a server call running, or
    // no code. Such a request is refused outright instead of falling back to the consent dialog.
    var freeFixedAccess = request.IsFixedAccess &&
      (fixedAccessApproval is not var (fixedAccessGrants, _) ||
      fixedAccessGrants is null || !fixedAccessGrants.Screen ||
      !request.IsPeer || !FixedAccessAvailable || serverAction || fixedAccessCode is null);
    // Requests without screen access, or arriving while busy or unregistered, are refused at once
    // with no grants.
    if (HasSession || endingSession ||
      registration is null || !request.Grants.Screen || freeFixedAccess)
    {
      await DecideAsync(socket, request.SessionId, false, NoGrants);
      return;
    }
    pendingSessionId = request.SessionId;
    participantName = request.TechnicianName;
    participantIsPeer = request.IsPeer;
    // An open outgoing-connect form is closed because this device is now taken by the incoming
    // request.
    var pendingPeerForm = peerConnectForm;
    peerConnectForm = null;
    pendingPeerForm?.Close();
    pinUsable = false;
    pinVisible = false;
    SetStatus("StatusConsentRequested");
    RefreshSessionText();
    ShowFeedback(null);
    if (WindowState == WindowState.Minimized)
    {
      WindowState = WindowState.Normal;
    }

    bool accepted;
    Grants approval;
    // Fixed access grants the intersection of the request and the stored grants. Example: a
    // request for screen, control and files with stored screen and files yields screen and files
    // only, and the session is accepted because screen is included.
    if (request.IsFixedAccess && fixedAccessApproval is var (fixedGrants, approvedFileClipboard))
    {
      approval = new(
        request.Grants.Screen && fixedGrants.Screen,
        request.Grants.Control && fixedGrants.Control,
        request.Grants.Files && fixedGrants.Files,
        request.Grants.Clipboard && fixedGrants.Clipboard);
      accepted = approval.Screen;
      // Copying files through the clipboard also needs both the files and clipboard grants in the
      // final approval.
      approvedSessionFileClipboard = accepted && approvedFileClipboard &&
        approval.Files && approval.Clipboard;
      // The settings window is closed so fixed access cannot be changed during the session it just
      // approved.
      settingsWindow?.Close();
    }
    else
    {
      var window = new ConsentWindow(request, strings) { Owner = this };
      consentWindow = window;
      SetStatus("StatusConsentPending");
      // The dialog is modal; the session may be ended, or the connection replaced, while it is
      // open, so the state is checked again after it closes.
      accepted = window.ShowDialog() == true;
      if (consentWindow == window)
      {
        consentWindow = null;
      }
      if (closing || pendingSessionId != request.SessionId || socket != signaling)
      {
        return;
      }
      approval = accepted ? window.Approved : NoGrants;
      approvedSessionFileClipboard = accepted && window.ApprovedFileClipboard;
    }
    if (accepted)
    {
      // The local choice is kept so the server's accepted update can be checked against it before
      // media starts.
      approvedSessionId = request.SessionId;
      approvedGrants = approval;
    }

    try
    {
      await DecideAsync(socket, request.SessionId, accepted, approval);
    }
    catch (Exception exception)
    {
      // If the decision cannot be sent, local state is cleared first, and then the server is asked
      // to end the session.
      await ClearSessionAsync(RecentSessionOutcome.Failed);
      await TryEndAsync(socket, request.SessionId);
      SetStatus("StatusError");
      ShowOperationError(exception, "MediaError");
    }
  }

  private async Task DecideAsync(
    SignalingClient socket,
    string sessionId,
    bool accepted,
    Grants grants)
  {
    // Uses the shared 10-second command timeout; the reply body is not used.
    using var timeout = CreateCommandTimeout();
    await socket.InvokeAsync<JsonElement>("decide", new { sessionId, accepted, grants }, timeout.Token);
  }

  private async Task HandleSessionUpdateAsync(SignalingClient socket, SessionUpdate update)
  {
    // An outgoing request consumes updates that Observe accepts as belonging to it; other updates
    // fall through to the incoming-session handling.
    if (outgoingPeer is { } pending && pending.Observe(update))
    {
      await ApplyOutgoingPeerUpdateAsync(socket, pending);
      return;
    }

    if (update.State == "accepted")
    {
      // A repeated accepted update for the session already running is ignored, so media is not
      // started twice.
      if (session?.SessionId == update.SessionId)
      {
        return;
      }
      // Do not trust the server copy of the grants. The exact set chosen by the
      // local person is bound to the approved session identifier.
      if (update.SessionId != approvedSessionId || update.Grants != approvedGrants ||
        !update.Grants.Screen || update.IsPeer != participantIsPeer ||
        (update.TechnicianName is not null && update.TechnicianName != participantName))
      {
        await TryEndAsync(socket, update.SessionId);
        return;
      }
      await StartSessionAsync(socket, update);
      return;
    }

    // End and reject updates act only for a session this device is running, waiting on, or
    // approved.
    if ((update.State == "ended" || update.State == "rejected") &&
      (update.SessionId == session?.SessionId || update.SessionId == pendingSessionId || update.SessionId == approvedSessionId))
    {
      var message = SessionEndMessage(update, viewingPeer);
      // The server reason picks the history outcome; unlisted reasons count as an ordinary end.
      var outcome = update.Reason switch
      {
        "disconnected" => RecentSessionOutcome.Interrupted,
        "session_expired" => RecentSessionOutcome.Expired,
        "free_session_time_limit" => RecentSessionOutcome.Expired,
        "access_revoked" => RecentSessionOutcome.AccessRevoked,
        _ => RecentSessionOutcome.Ended
      };
      await ClearSessionAsync(outcome);
      // ClearSessionAsync awaits media disposal, during which the window may close or the socket
      // change.
      if (closing || socket != signaling)
      {
        return;
      }
      SetStatus("StatusEnded");
      ShowFeedback(message);
      RefreshLicenseWindow();
    }
  }

  private static string? SessionEndMessage(SessionUpdate update, bool viewingPeer)
  {
    // Maps a server end reason to a feedback key; unknown reasons return null, which hides the
    // feedback text.
    return update.Reason switch
    {
      "rejected_by_customer" => viewingPeer ? "PeerRequestRejected" : "SessionRejected",
      "disconnected" => update.IsPeer ? "PeerDeviceDisconnected" : "PeerDisconnected",
      "request_expired" => "RequestExpired",
      "session_expired" => "SessionExpired",
      "free_session_time_limit" => "LicenseSessionTimeLimitReached",
      "daily_limit_reached" => "LicenseDailyLimitReached",
      "rolling_limit_reached" => "LicenseRollingLimitReached",
      "license_inactive" => "LicenseNoLongerActive",
      "usage_unavailable" => "LicenseReadError",
      _ => null
    };
  }

  private async Task StartSessionAsync(
    SignalingClient socket,
    SessionUpdate update,
    bool viewingPeer = false)
  {
    // Read before approvedSessionId is cleared below; outgoing sessions never set it, so for them
    // only viewingPeer turns file clipboard on.
    var fileClipboardApproved =
      approvedSessionId == update.SessionId && approvedSessionFileClipboard;
    pendingSessionId = null;
    approvedSessionId = null;
    approvedGrants = NoGrants;
    session = update;
    // sessionGrants starts as the server grants and may later change when sharing control is
    // switched.
    sessionGrants = update.Grants;
    clipboardEnabled = update.Grants.Clipboard;
    ClipboardToggle.IsChecked = clipboardEnabled;
    // The name from the update wins over the name from the consent request; the connection ID is
    // the last fallback for display.
    var participant = update.TechnicianName ?? participantName;
    BeginRecentSession(update.IsPeer, viewingPeer, participant);
    participantName = participant ?? update.ConnectionId;
    participantIsPeer = update.IsPeer;
    this.viewingPeer = viewingPeer;
    SetStatus(viewingPeer ? "PeerViewerConnecting" : "StatusSessionStarting");
    SessionPanel.Visibility = Visibility.Visible;
    if (viewingPeer)
    {
      RefreshLicenseWindow();
    }
    try
    {
      var media = new RemoteSession(socket, update, viewingPeer);
      this.media = media;
      // Every media callback is marshaled to the UI thread and carries this media instance, so
      // events from disposed media are dropped.
      media.StatusChanged += status => PostMedia(media, () => UpdateMediaStatusAsync(socket, update.SessionId, status));
      media.ChatReceived += chat => PostMedia(media, () => AddChat(chat.Text, false));
      media.ClipboardReceived += content => PostMedia(media, () => ReceiveClipboard(content));
      media.FileClipboardStatusChanged += status => PostMedia(media, () =>
      {
        var key = status switch
        {
          FileClipboardStatus.Ready => "FileClipboardReady",
          FileClipboardStatus.Transferring => "FileClipboardTransferring",
          FileClipboardStatus.Applied => "FileClipboardApplied",
          FileClipboardStatus.Unsupported => "FileClipboardUnsupported",
          FileClipboardStatus.Failed => "FileClipboardFailed",
          _ => null
        };
        // Statuses with no key, such as unrecognized values, show nothing.
        if (key is null) return;
        // A viewer never shows its command bar, so its own clipboard status is
        // the only visible transfer state on that peer side.
        if (viewingPeer)
        {
          peerViewer?.SetClipboardStatus(key);
        }
        else
        {
          ShowFeedback(key);
        }
      });
      media.FileOffered += offer => PostMedia(media, () => ReceiveFileOffer(offer));
      media.TransferProgress += progress => PostMedia(media, () => UpdateTransfer(progress));
      if (viewingPeer)
      {
        var viewer = new PeerViewerWindow(media, update.Grants.Control) { Owner = this };
        peerViewer = viewer;
        viewer.DisconnectRequested += () => DisconnectAsync();
        media.MonitorsChanged += monitors => PostMedia(media, () => viewer.SetMonitors(monitors));
        viewer.Show();
      }
      else
      {
        var sharingWindow = new SharingWindow(
          update.Grants.Screen,
          update.Grants.Control,
          update.FreeSessionEndsAt);
        sharingWindow.DisconnectRequested += () =>
        {
          // Only the current sharing window may disconnect; one being dismissed from an earlier
          // session is ignored.
          if (ReferenceEquals(sharingWindow, this.sharingWindow)) DisconnectAsync();
        };
        sharingWindow.PauseRequested +=
          paused => IsCurrentSharingWindow(sharingWindow, media) && media.SetSharingPaused(paused);
        sharingWindow.ControlRequested += enabled =>
        {
          if (!IsCurrentSharingWindow(sharingWindow, media) ||
            !media.SetRemoteControlEnabled(enabled))
          {
            return false;
          }
          // The local grant is updated only after media accepted the change, so the grant summary
          // matches what the peer can really do.
          sessionGrants = sessionGrants with { Control = enabled };
          RefreshSessionText();
          return true;
        };
        this.sharingWindow = sharingWindow;
        sharingWindow.Show();
        // The local sharing view is shown in the main window, while a viewer gets its own
        // PeerViewerWindow instead.
        MediaHost.Content = media;
      }
      RefreshSessionText();
      UpdateSessionControls();
      media.SetFileClipboardEnabled(viewingPeer || fileClipboardApproved);
      // Starting media is the last step, so every handler and window is attached before the first
      // status event can arrive.
      await media.StartAsync();
    }
    catch (Exception exception)
    {
      // Cleanup runs only if this session is still current; an end during startup has already
      // cleared it.
      if (session?.SessionId == update.SessionId)
      {
        await ClearSessionAsync(RecentSessionOutcome.Failed);
        await TryEndAsync(socket, update.SessionId);
        SetStatus("StatusError");
        ShowOperationError(exception, "MediaError");
      }
    }
  }

  private void PostMedia(RemoteSession media, Func<Task> action)
  {
    // The async overload awaits the action inside the dispatcher callback; the returned operation
    // is discarded.
    _ = Dispatcher.BeginInvoke(async () =>
    {
      if (!closing && ReferenceEquals(this.media, media))
      {
        await action();
      }
    });
  }

  private void PostMedia(RemoteSession media, Action action)
  {
    // Synchronous overload for handlers that return nothing.
    _ = Dispatcher.BeginInvoke(() =>
    {
      if (!closing && ReferenceEquals(this.media, media))
      {
        action();
      }
    });
  }

  /// <summary>
  /// True only while this exact sharing window and media are current and media is connected.
  /// </summary>
  private bool IsCurrentSharingWindow(SharingWindow sharing, RemoteSession media) =>
    !closing && mediaConnected && ReferenceEquals(this.media, media) &&
    ReferenceEquals(sharingWindow, sharing);

  private async Task UpdateMediaStatusAsync(SignalingClient socket, string sessionId, string status)
  {
    // Either connected state enables the session tools; any other status disables them before it
    // is handled below.
    mediaConnected = status is "rtc_connected" or "capture_started";
    peerViewer?.SetConnected(mediaConnected);
    UpdateSessionControls();
    if (mediaConnected)
    {
      SetStatus("StatusConnected");
      ShowFeedback(null);
      return;
    }
    if (status == "rtc_connecting")
    {
      SetStatus(viewingPeer ? "PeerViewerConnecting" : "StatusSessionStarting");
      ShowFeedback("MediaConnecting");
      return;
    }
    // Statuses not listed here change only the connected flag.
    if (status is not ("rtc_failed" or "capture_failed" or "rtc_unavailable" or "rtc_disconnected"))
    {
      return;
    }

    // A dropped connection is recorded as interrupted; capture or connection failures are recorded
    // as failed.
    await ClearSessionAsync(
      status == "rtc_disconnected" ? RecentSessionOutcome.Interrupted : RecentSessionOutcome.Failed);
    // The server is told the session ended only after the local cleanup.
    await TryEndAsync(socket, sessionId);
    if (closing)
    {
      return;
    }
    SetStatus("StatusError");
    var key = status switch
    {
      "capture_failed" => "CaptureError",
      "rtc_unavailable" => "MediaUnavailable",
      "rtc_disconnected" => "MediaDisconnected",
      _ => "MediaError"
    };
    ShowFeedback(key);
    RefreshLicenseWindow();
  }

  private async void OnDisconnect(object sender, RoutedEventArgs args)
  {
    await DisconnectAsync();
  }

  private async Task DisconnectAsync()
  {
    if (closing || endingSession)
    {
      return;
    }
    // An outgoing request with no session ID yet cannot be ended on the server; it is only marked,
    // and OnConnectToPeer or ApplyOutgoingPeerUpdateAsync ends it when the reply arrives.
    if (outgoingPeer is { Confirmed: false } pending)
    {
      pending.CancelRequested = true;
      SetStatus("StatusCancelingPeerRequest");
      return;
    }

    // The ID and socket are read before ClearSessionAsync nulls the session fields.
    var sessionId = session?.SessionId ?? pendingSessionId ??
      approvedSessionId ?? outgoingPeer?.SessionId;
    var socket = signaling;
    // Blocks another disconnect, and several controls, until the end call finishes.
    endingSession = true;
    try
    {
      await ClearSessionAsync(RecentSessionOutcome.Ended);
      if (closing)
      {
        return;
      }
      SetStatus("StatusEnded");
      ShowFeedback(null);
      if (sessionId is not null && socket is not null)
      {
        await TryEndAsync(socket, sessionId);
      }
    }
    finally
    {
      endingSession = false;
      UpdateControls();
      RefreshLicenseWindow();
    }
  }

  /// <summary>
  /// Best-effort end notice to the server; not_allowed is ignored, and any other failure on the
  /// current socket is treated as a lost connection.
  /// </summary>
  private async Task TryEndAsync(SignalingClient socket, string sessionId)
  {
    try
    {
      using var timeout = CreateCommandTimeout();
      await socket.InvokeAsync<JsonElement>("end", new { sessionId }, timeout.Token);
    }
    catch (SignalingException failure) when (failure.Code == "not_allowed")
    {
      // The session already ended or the other peer deliberately ended it first.
    }
    catch (Exception failure)
    {
      Trace.TraceWarning("Remote session unload acknowledgement failed ({0}).", failure.GetType().Name);
      if (signaling == socket)
      {
        await OnConnectionLostAsync(socket);
      }
    }
  }

  private async Task ClearSessionAsync(RecentSessionOutcome? outcome = null)
  {
    // Without an explicit outcome, a close counts as ended and any other teardown counts as
    // interrupted; nothing is recorded when no history entry is active.
    var finished = FinishRecentSession(
      outcome ?? (closing ? RecentSessionOutcome.Ended : RecentSessionOutcome.Interrupted));
    // All fields are reset before any await, so code that runs during media disposal sees no
    // session.
    pendingSessionId = null;
    approvedSessionId = null;
    outgoingPeer = null;
    approvedGrants = NoGrants;
    approvedSessionFileClipboard = false;
    session = null;
    sessionGrants = NoGrants;
    mediaConnected = false;
    participantName = null;
    participantIsPeer = false;
    viewingPeer = false;
    clipboardEnabled = false;
    receivedClipboard = null;
    _chat.Clear();
    ChatLog.Items.Clear();
    ChatInput.Clear();
    transfers.Clear();
    SessionPanel.Visibility = Visibility.Collapsed;
    // Each window is taken into a local and its field nulled before closing, so handlers fired by
    // the close see the window as already gone.
    var pendingConsent = consentWindow;
    consentWindow = null;
    pendingConsent?.Close();
    var pendingPeerForm = peerConnectForm;
    peerConnectForm = null;
    pendingPeerForm?.Close();
    sharingWindow?.Dismiss();
    sharingWindow = null;
    var currentPeerViewer = peerViewer;
    peerViewer = null;
    var currentMedia = media;
    media = null;
    // The controls are refreshed before media disposal so the UI shows the idle state at once.
    UpdateControls();
    UpdateSessionControls();
    RefreshSessionText();
    if (currentMedia is not null)
    {
      try
      {
        await currentMedia.DisposeAsync();
      }
      catch (Exception error)
      {
        Trace.TraceWarning("Media shutdown failed ({0}).", error.GetType().Name);
      }
      finally
      {
        // Clears the host only if it still shows this media, so a newer session's view is kept.
        if (MediaHost.Content == currentMedia)
        {
          MediaHost.Content = null;
        }
      }
    }
    currentPeerViewer?.Dismiss();
    if (finished is not null)
    {
      // History is written last, after the session is fully torn down.
      await SaveRecentSessionAsync(finished);
    }
  }

  private void RefreshSessionText()
  {
    PeerText.Visibility = participantName is null ? Visibility.Collapsed : Visibility.Visible;
    if (participantName is not null)
    {
      // Peer devices, pending requesters and connected technicians use different templates for the
      // same name.
      var participantKey = participantIsPeer ? "PeerDevice"
        : session is null ? "Requester" : "ConnectedTechnician";
      PeerText.Text = string.Format(strings[participantKey], participantName);
      peerViewer?.SetPeer(PeerText.Text);
    }
    sharingWindow?.SetPeer(participantName ?? strings[participantIsPeer
      ? "PeerDeviceShort" : "Technician"]);
    // Builds the grant summary from the current grants, for example screen and files join to
    // "Screen · Files" in the active language.
    List<string> active = [];
    if (sessionGrants.Screen)
    {
      active.Add(strings[viewingPeer ? "PeerViewingGrant" : "ScreenGrant"]);
    }
    if (sessionGrants.Control)
    {
      active.Add(strings[viewingPeer ? "PeerControlGranted" : "ControlGrant"]);
    }
    if (sessionGrants.Files)
    {
      active.Add(strings["FilesGrant"]);
    }
    if (sessionGrants.Clipboard)
    {
      active.Add(strings["ClipboardGrant"]);
    }
    GrantSummary.Text = string.Join(" · ", active);

    // The chat log is rebuilt from _chat so that lines follow the current language and participant
    // name.
    ChatLog.Items.Clear();
    foreach (var entry in _chat)
    {
      ChatLog.Items.Add(DisplayChat(entry));
    }
    // Transfer labels are rebuilt for the same reason.
    foreach (var item in transfers)
    {
      SetTransferLabel(item);
    }
  }

  private void UpdateSessionControls()
  {
    // Tools that send data need live media; the clipboard toggle needs only a media object.
    var connected = media is not null && mediaConnected && !closing;
    sharingWindow?.SetConnected(connected);
    SendChatButton.IsEnabled = connected && !sendingChat;
    ChatInput.IsEnabled = connected;
    SendFileButton.Visibility = sessionGrants.Files ? Visibility.Visible : Visibility.Collapsed;
    SendFileButton.IsEnabled = connected;
    ClipboardToggle.Visibility = sessionGrants.Clipboard ? Visibility.Visible : Visibility.Collapsed;
    ClipboardToggle.IsEnabled = media is not null && !closing;
    SendClipboardButton.Visibility = sessionGrants.Clipboard ? Visibility.Visible : Visibility.Collapsed;
    ApplyClipboardButton.Visibility = sessionGrants.Clipboard ? Visibility.Visible : Visibility.Collapsed;
    SendClipboardButton.IsEnabled = connected && clipboardEnabled;
    ApplyClipboardButton.IsEnabled = connected && clipboardEnabled && receivedClipboard is not null;
    TransferPanel.Visibility = sessionGrants.Files && transfers.Count > 0
      ? Visibility.Visible : Visibility.Collapsed;
    // Reuses the selection handler to refresh the file-action buttons; that handler ignores both
    // arguments.
    OnTransferSelection(this, null!);
  }

  private void AddChat(string text, bool isSelf)
  {
    // Keeps at most 150 lines; removing the first item from both lists keeps the log indexes
    // aligned with _chat.
    if (_chat.Count == 150)
    {
      _chat.RemoveAt(0);
      ChatLog.Items.RemoveAt(0);
    }
    var entry = new ChatEntry(text, isSelf);
    _chat.Add(entry);
    var display = DisplayChat(entry);
    ChatLog.Items.Add(display);
    ChatLog.ScrollIntoView(display);
  }

  /// <summary>
  /// Peer messages use the participant name when known, otherwise a generic label.
  /// </summary>
  private string DisplayChat(ChatEntry entry)
  {
    var name = entry.IsSelf
      ? strings["You"]
      : participantName ?? strings[participantIsPeer ? "PeerDeviceShort" : "Technician"];
    return string.Format(strings["ChatLine"], name, entry.Text);
  }

  private async void OnSendChat(object sender, RoutedEventArgs args)
  {
    await SendChatAsync();
  }

  private async void OnChatKeyDown(object sender, KeyEventArgs args)
  {
    // Only Enter sends; it is marked handled so the text box does not process it.
    if (args.Key != Key.Enter)
    {
      return;
    }
    args.Handled = true;
    await SendChatAsync();
  }

  private async Task SendChatAsync()
  {
    // Surrounding whitespace is removed; an all-space message sends nothing.
    var text = ChatInput.Text.Trim();
    if (text.Length == 0 || sendingChat || !mediaConnected || media is not { } current)
    {
      return;
    }
    sendingChat = true;
    UpdateSessionControls();
    try
    {
      await current.SendChatAsync(text);
      // The line is added only if the session did not change while sending.
      if (media == current)
      {
        AddChat(text, true);
        // The input is cleared only if the user has not typed something else meanwhile.
        if (ChatInput.Text.Trim() == text)
        {
          ChatInput.Clear();
        }
      }
    }
    catch (Exception exception)
    {
      ShowOperationError(exception, "ChatError");
    }
    finally
    {
      sendingChat = false;
      UpdateSessionControls();
    }
  }

  private void OnClipboardToggle(object sender, RoutedEventArgs args)
  {
    if (!sessionGrants.Clipboard ||
      media is not { } current)
    {
      return;
    }
    clipboardEnabled = ClipboardToggle.IsChecked == true;
    // Turning the clipboard off also drops any received text not yet applied.
    if (!clipboardEnabled)
    {
      receivedClipboard = null;
    }
    current.SetClipboardEnabled(clipboardEnabled);
    UpdateSessionControls();
    ShowFeedback(clipboardEnabled ? "ClipboardOn" : "ClipboardOff");
  }

  private async void OnSendClipboard(object sender, RoutedEventArgs args)
  {
    if (!clipboardEnabled || !mediaConnected ||
      media is not { } current)
    {
      return;
    }
    try
    {
      // Only Unicode text is sent; an empty clipboard or one with no text just shows feedback.
      var text = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText);
      if (string.IsNullOrEmpty(text))
      {
        ShowFeedback("ClipboardEmpty");
        return;
      }
      await current.SendClipboardAsync(text);
    }
    catch (Exception exception)
    {
      ShowOperationError(exception, "ClipboardError");
    }
  }

  private void ReceiveClipboard(string text)
  {
    // Text that arrives while the clipboard is off is discarded.
    if (!clipboardEnabled)
    {
      return;
    }
    receivedClipboard = text;
    UpdateSessionControls();
    ShowFeedback("ClipboardReceived");
  }

  private void OnApplyClipboard(object sender, RoutedEventArgs args)
  {
    // Nothing happens unless received text is waiting and the session is live.
    if (!clipboardEnabled || !mediaConnected || receivedClipboard is not { Length: > 0 } text)
    {
      return;
    }
    try
    {
      System.Windows.Clipboard.SetText(text, System.Windows.TextDataFormat.UnicodeText);
      receivedClipboard = null;
      UpdateSessionControls();
      ShowFeedback("ClipboardApplied");
    }
    catch (Exception exception)
    {
      ShowOperationError(exception, "ClipboardError");
    }
  }

  private async void OnSendFile(object sender, RoutedEventArgs args)
  {
    if (!sessionGrants.Files ||
      !mediaConnected || media is not { } current)
    {
      return;
    }
    var dialog = new OpenFileDialog
    {
      Title = strings["SendFile"],
      CheckFileExists = true,
      Multiselect = false
    };
    // The file dialog is modal, so the session is checked again after it closes.
    if (dialog.ShowDialog(this) == true && media == current)
    {
      await RunFileActionAsync(() => current.SendFileAsync(dialog.FileName));
    }
  }

  private async void OnAcceptFile(object sender, RoutedEventArgs args)
  {
    if (!sessionGrants.Files ||
      !mediaConnected ||
      media is not { } current || TransferList.SelectedItem is not TransferEntry item ||
      item.State != "offered")
    {
      return;
    }
    // Overwrite and create prompts are off, and only the file name part of the offered name is
    // suggested.
    var dialog = new SaveFileDialog
    {
      Title = strings["SaveFile"],
      FileName = Path.GetFileName(item.Name),
      CreatePrompt = false,
      OverwritePrompt = false,
      AddExtension = false
    };
    // The offer may have been canceled, or the session replaced, while the save dialog was open.
    if (dialog.ShowDialog(this) == true && media == current && item.State == "offered")
    {
      await RunFileActionAsync(() => current.AcceptFileAsync(item.Id, dialog.FileName));
    }
  }

  private async void OnRejectFile(object sender, RoutedEventArgs args)
  {
    if (!sessionGrants.Files ||
      !mediaConnected ||
      media is not { } current || TransferList.SelectedItem is not TransferEntry item ||
      item.State != "offered")
    {
      return;
    }
    // A null path is how a rejection is sent to media.
    await RunFileActionAsync(() => current.AcceptFileAsync(item.Id, null));
  }

  private async void OnCancelFile(object sender, RoutedEventArgs args)
  {
    if (!sessionGrants.Files ||
      !mediaConnected ||
      media is not { } current || TransferList.SelectedItem is not TransferEntry item ||
      item.State is not ("sending" or "receiving"))
    {
      return;
    }
    await RunFileActionAsync(() => current.CancelFileAsync(item.Id));
  }

  /// <summary>
  /// Shows any failure from a file action as a transfer error.
  /// </summary>
  private async Task RunFileActionAsync(Func<Task> action)
  {
    try
    {
      await action();
    }
    catch (Exception exception)
    {
      ShowOperationError(exception, "TransferError");
    }
  }

  private void OnTransferSelection(object sender, SelectionChangedEventArgs args)
  {
    var state = (TransferList.SelectedItem as TransferEntry)?.State;
    AcceptFileButton.IsEnabled = RejectFileButton.IsEnabled = mediaConnected && state == "offered";
    // Pattern precedence makes this true only when connected and the state is either sending or
    // receiving.
    CancelFileButton.IsEnabled = mediaConnected && state is "sending" or "receiving";
  }

  private void ReceiveFileOffer(FileOffer offer)
  {
    if (!sessionGrants.Files)
    {
      return;
    }
    // A new offer starts with zero bytes transferred and the offered state.
    SetTransfer(new FileProgress(offer.Id, offer.Name, 0, offer.Size, "offered"));
    ShowFeedback("FileOffered");
  }

  private void UpdateTransfer(FileProgress progress)
  {
    if (sessionGrants.Files)
    {
      SetTransfer(progress);
    }
  }

  /// <summary>
  /// Updates the entry with the same ID or adds a new one; every field comes from the latest
  /// progress.
  /// </summary>
  private void SetTransfer(FileProgress progress)
  {
    var item = transfers.FirstOrDefault(item => item.Id == progress.Id);
    if (item is null)
    {
      // At 30 entries the first finished entry is removed before adding; if none is finished, the
      // new entry is still added and the list grows.
      if (transfers.Count >= 30)
      {
        var oldest = transfers.FirstOrDefault(item => item.State is "completed" or "canceled" or "failed");
        if (oldest is not null)
        {
          transfers.Remove(oldest);
        }
      }
      item = new(progress.Id);
      transfers.Add(item);
    }
    item.Name = progress.Name;
    item.Size = progress.Size;
    item.Transferred = progress.Transferred;
    item.State = progress.State;
    SetTransferLabel(item);
    UpdateSessionControls();
  }

  private void SetTransferLabel(TransferEntry item)
  {
    var state = item.State switch
    {
      "offered" => "TransferOffered",
      "sending" => "TransferSending",
      "receiving" => "TransferReceiving",
      "completed" => "TransferCompleted",
      "canceled" => "TransferCanceled",
      _ => "TransferFailed"
    };
    // Formats with the UI culture, so the byte counts follow the selected language's number
    // format.
    item.SetLabel(string.Format(
      CultureInfo.GetCultureInfo(strings.Culture),
      strings["TransferEntry"],
      item.Name,
      strings[state],
      item.Transferred,
      item.Size));
  }
}
