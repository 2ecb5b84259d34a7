/*
 * Starts an outgoing connection from this device to another peer, by PIN or by fixed access, and
 * follows it until a session starts or ends. OnConnectToPeer shows the form, sends connect or
 * connectFixedAccess, and confirms the session ID in the reply. ApplyOutgoingPeerUpdateAsync, also
 * reached from HandleSessionUpdateAsync, acts on the latest server update and starts media in
 * viewer mode. A user cancel made before confirmation is handled once the session ID is known.
 */
using System.IO;
using System.Windows;
using EvteZa.Core;
using EvteZa.Protocol;
using EvteZa.Localization;
using Microsoft.Win32;

namespace EvteZa.Client;

public partial class MainWindow
{
  private async void OnConnectToPeer(object sender, RoutedEventArgs args)
  {
    if (serverAction || HasSession || closing || endingSession ||
      signaling is not { } socket ||
      registration is not { } ownRegistration)
    {
      return;
    }

    // The own connection ID is passed to the form, along with whether fixed access can be offered.
    var form = new PeerConnectWindow(ownRegistration.ConnectionId, FixedAccessAvailable) { Owner = this };
    peerConnectForm = form;
    var accepted = form.ShowDialog() == true;
    if (peerConnectForm == form)
    {
      peerConnectForm = null;
    }
    // The form is modal, so the connection and busy state are checked again once it closes.
    if (!accepted || form.Request is not var (requestTarget, requestPassword, requestGrants, requestFixed) ||
      closing || HasSession || signaling != socket)
    {
      return;
    }
    if (requestFixed && !FixedAccessAvailable)
    {
      ShowFeedback("FixedAccessUnavailable");
      return;
    }

    // Setting outgoingPeer makes HasSession true, so other actions are blocked while the request
    // is pending.
    var pending = new OutgoingPeerRequest(requestTarget, requestGrants);
    outgoingPeer = pending;
    SetStatus(requestFixed ? "FixedAccessConnecting" : "StatusWaitingForPeer");
    ShowFeedback(null);
    try
    {
      using var timeout = CreateCommandTimeout();
      // The same secret is sent as a password for fixed access and as a PIN for a normal connect.
      object request = requestFixed
        ? new { connectionId = requestTarget, password = requestPassword, grants = requestGrants }
        : new { connectionId = requestTarget, pin = requestPassword, grants = requestGrants };
      string command = requestFixed ? "connectFixedAccess" : "connect";
      var result = await socket.InvokeAsync<ConnectResult>(command, request, timeout.Token);
      if (closing || outgoingPeer != pending || signaling != socket)
      {
        return;
      }
      // A reply naming a different session than the one being tracked is raised as bad data, which
      // drops the whole connection below.
      if (!pending.Confirm(result.SessionId))
      {
        throw new InvalidDataException("The peer request and response identified different sessions.");
      }
      // An update may have arrived before this reply; it is applied now that the session is
      // confirmed.
      await ApplyOutgoingPeerUpdateAsync(socket, pending);
    }
    catch (Exception exception)
    {
      // Errors from a request that was replaced, or from a socket that was dropped, are ignored.
      if (closing || outgoingPeer != pending || signaling != socket)
      {
        return;
      }
      outgoingPeer = null;
      endingSession = true;
      try
      {
        // Bad data drops the connection; a known session is ended on the server; a transport or
        // timeout failure drops the connection; a server refusal with no session needs no cleanup.
        if (exception is InvalidDataException)
        {
          await DropConnectionAsync();
        }
        else if (pending.SessionId is { } rejectedSessionId)
        {
          await TryEndAsync(socket, rejectedSessionId);
        }
        else if (exception is not SignalingException)
        {
          await DropConnectionAsync();
        }
      }
      finally
      {
        endingSession = false;
      }
      // A request the user canceled ends quietly, without an error message.
      SetStatus(pending.CancelRequested ? "StatusEnded" : "StatusError");

      if (!pending.CancelRequested)
      {
        if (requestFixed && exception is SignalingException { Code: "invalid_connection" })
        {
          ShowFeedback("FixedAccessInvalidConnection");
        }
        else
        {
          ShowOperationError(exception, requestFixed ? "FixedAccessRequestFailed" : "PeerRequestFailed");
        }
      }
      RefreshLicenseWindow();
    }
  }

  private async Task ApplyOutgoingPeerUpdateAsync(
    SignalingClient socket,
    OutgoingPeerRequest pending)
  {
    // Updates are handled only after the reply confirmed the session, and only for the request
    // still pending.
    if (!pending.Confirmed || pending.SessionId is null || outgoingPeer != pending)
    {
      return;
    }
    // A cancel requested while waiting is carried out as soon as a session ID exists.
    if (pending.CancelRequested)
    {
      await DisconnectAsync();
      return;
    }

    var update = pending.Latest;
    if (update is null)
    {
      return;
    }
    switch (update.State)
    {
      case "accepted":
        // The peer must grant screen and may not grant more than requested. Example: request
        // screen and files, answer screen and control, and the session is dropped.
        var grantsWithinRequest =
          update.Grants.Screen &&
          (!update.Grants.Control || pending.Grants.Control) &&
          (!update.Grants.Files || pending.Grants.Files) &&
          (!update.Grants.Clipboard || pending.Grants.Clipboard);
        if (!grantsWithinRequest)
        {
          await DisconnectAsync();
          SetStatus("StatusError");
          ShowFeedback("PeerRequestFailed");
          return;
        }
        // Cleared before the session starts so the session fields, not the request, mark the
        // device busy from now on.
        outgoingPeer = null;
        await StartSessionAsync(socket, update, viewingPeer: true);
        break;
      case "rejected":
      case "ended":
        outgoingPeer = null;
        SetStatus("StatusEnded");
        ShowFeedback(SessionEndMessage(update, viewingPeer: true));
        RefreshLicenseWindow();
        break;
    }
  }
}
