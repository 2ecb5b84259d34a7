/*
 * Turns fixed access on or off on the signaling server and keeps it in step in three places: the
 * server, the saved settings (keyed by server and license key), and the in-memory code and grants
 * that AskConsentAsync reads. ChangeFixedAccessAsync is the settings-window path. It clears local
 * state, sends setFixedAccess through SetFixedAccessAsync, then saves the preference or rolls the
 * server back, and returns a localization key describing the outcome. RestoreFixedAccessAsync
 * replays a saved preference after the license is restored on connect. While a saved preference
 * exists but there is no registration, ReconnectFixedAccessAsync keeps calling ConnectAsync with
 * growing delays.
 */
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using EvteZa.Core;
using EvteZa.Protocol;

namespace EvteZa.Client;

public partial class MainWindow
{
  /// <summary>
  /// Fixed access exists only while the window is open, premium is active and the current
  /// registration offers it; losing any of these hides the feature.
  /// </summary>
  private bool FixedAccessAvailable =>
    !closing && premiumActive && registration?.FixedAccessAvailable == true;

  /// <summary>
  /// Changing the setting also needs no server call in flight, no session ending and no session at
  /// all, so the server state cannot change under a running session.
  /// </summary>
  private bool CanChangeFixedAccess =>
    FixedAccessAvailable && !serverAction && !endingSession && !HasSession;

  private void RefreshFixedAccessSettings()
  {
    // Pushes availability, editability and the current code and approval to the open settings
    // window; it does nothing when that window is closed.
    settingsWindow?.RefreshFixedAccess(
      FixedAccessAvailable,
      CanChangeFixedAccess,
      fixedAccessCode,
      fixedAccessApproval);
  }

  /// <summary>
  /// A null approval is what makes AskConsentAsync refuse fixed-access requests, so clearing both
  /// fields turns automatic approval off locally.
  /// </summary>
  private void ClearFixedAccessState()
  {
    fixedAccessCode = null;
    fixedAccessApproval = null;
  }

  private void ApplyFixedAccess(FixedAccessState state, FixedAccessPreference preference)
  {
    // Only called after the server returned a validated code, so a non-null fixedAccessCode always
    // pairs with a non-null approval here.
    fixedAccessCode = state.Code;
    fixedAccessApproval = (preference.Grants, preference.FileClipboard);
    RefreshFixedAccessSettings();
  }

  /// <summary>
  /// Returns a localization key, not a message; a null preference means turn off, a non-null one
  /// means turn on with that password and grants.
  /// </summary>
  private async Task<string> ChangeFixedAccessAsync(FixedAccessPreference? preference)
  {
    if (!CanChangeFixedAccess || signaling is not { } socket)
    {
      return "FixedAccessUnavailable";
    }
    var savedLicense = settings.GetLicenseKey(server);
    // Enabling needs both a valid preference and a saved license key, because the preference is
    // stored under that key.
    if (preference is not null && (!preference.IsValid || savedLicense is null))
    {
      return "FixedAccessLicenseRequired";
    }
    serverAction = true;
    var disabling = preference is null;
    // Local state is cleared before the server call, so no stale code is shown or used for
    // approval while the request is pending.
    ClearFixedAccessState();
    UpdateControls();
    // When disabling, the local record is removed before contacting the server, so the device
    // stays off locally even if the server call fails; when enabling, savedOff is just true.
    var savedOff = !disabling || SaveFixedAccessPreference(null, null);
    try
    {
      using var timeout = CreateCommandTimeout();
      var state = await SetFixedAccessAsync(socket, preference, timeout.Token);
      // The connection may have been replaced or the window closed while awaiting; the server
      // answer then belongs to a dead socket and is not applied.
      if (closing || socket != signaling)
      {
        return disabling && !savedOff ? "FixedAccessOffSaveFailed" : "FixedAccessUnavailable";
      }
      if (preference is null)
      {
        return savedOff ? "FixedAccessDisabled" : "FixedAccessOffSaveFailed";
      }
      // Premium or registration may have changed during the await; the code is not shown in that
      // case.
      if (!FixedAccessAvailable)
      {
        return "FixedAccessUnavailable";
      }
      if (!SaveFixedAccessPreference(preference, savedLicense))
      {
        // Keep the server and the remembered record consistent.
        await SetFixedAccessAsync(socket, null, timeout.Token);
        return "FixedAccessSaveFailed";
      }
      ApplyFixedAccess(state, preference);
      return "FixedAccessEnabled";
    }
    catch (Exception error) when (IsFixedAccessError(error))
    {
      // Only the exception type is logged; the exception message and the password never reach the
      // trace.
      Trace.TraceWarning("Privedor Desk fixed access setting failed ({0}).", error.GetType().Name);
      // For a failed disable, the key tells whether the local record was removed (off locally
      // only) or not even that.
      return disabling
        ? savedOff ? "FixedAccessDisabledLocally" : "FixedAccessOffSaveFailed"
        : "FixedAccessSettingError";
    }
    finally
    {
      // Runs on every path, including early returns, so the settings window is unlocked again.
      serverAction = false;
      UpdateControls();
    }
  }

  private async Task RestoreFixedAccessAsync(
    SignalingClient socket,
    string licenseKey,
    CancellationToken token)
  {
    // Nothing is replayed unless a preference is saved for this exact server and license key.
    if (!FixedAccessAvailable || settings.GetFixedAccessPreference(server, licenseKey) is not { } preference)
    {
      return;
    }
    try
    {
      var state = await SetFixedAccessAsync(socket, preference, token);
      // Connect may have timed out, the socket may have been replaced, or a session may have
      // started while waiting; the state is then left cleared rather than applied.
      if (token.IsCancellationRequested || socket != signaling || !FixedAccessAvailable || HasSession)
      {
        return;
      }
      ApplyFixedAccess(state, preference);
    }
    catch (Exception error) when (IsFixedAccessError(error))
    {
      Trace.TraceWarning("Privedor Desk fixed access restoration failed ({0}).", error.GetType().Name);
    }
  }

  /// <summary>
  /// Sends only enabled=false when disabling, so no password travels with an off request.
  /// </summary>
  private static async Task<FixedAccessState> SetFixedAccessAsync(
    SignalingClient socket,
    FixedAccessPreference? preference,
    CancellationToken token)
  {
    object request = preference is null
      ? new { enabled = false }
      : new { enabled = true, password = preference.Password, grants = preference.Grants };
    var state = await socket.InvokeAsync<FixedAccessState>("setFixedAccess", request, token);
    // A disable must come back with no code, and an enable with a code that
    // FixedAccess.IsValidCode accepts; anything else is treated as a protocol error by the
    // callers.
    if (preference is null ? state.Code is not null : !FixedAccess.IsValidCode(state.Code))
    {
      throw new InvalidDataException("Invalid fixed access state.");
    }
    return state;
  }

  private bool SaveFixedAccessPreference(FixedAccessPreference? preference, string? licenseKey)
  {
    try
    {
      // Builds a new settings value; the old one stays in place until the write succeeds, except
      // when disabling.
      var updated = settings.WithFixedAccessPreference(server, preference, licenseKey);
      // A removal is adopted in memory even if the write then fails, so the reconnect loop and
      // restore no longer act on a preference the user turned off.
      if (preference is null)
      {
        settings = updated;
      }
      updated.Save();
      settings = updated;
      return true;
    }
    catch (Exception error) when (error is
      System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
    {
      Trace.TraceWarning("Privedor Desk fixed access preferences could not be saved ({0}).", error.GetType().Name);
      return false;
    }
  }

  /// <summary>
  /// The transport, timeout, shutdown and bad-data failures that fixed-access calls treat as
  /// recoverable; any other exception propagates.
  /// </summary>
  private static bool IsFixedAccessError(Exception exception) =>
    exception is SignalingException or OperationCanceledException or WebSocketException or
      ObjectDisposedException or InvalidDataException or JsonException;

  /// <summary>
  /// Reconnecting is worthwhile only when not registered and a preference is saved under the saved
  /// license key for this server.
  /// </summary>
  private bool ShouldReconnectForFixedAccess() =>
    !closing && registration is null &&
      settings.GetLicenseKey(server) is { } savedLicense &&
      settings.GetFixedAccessPreference(server, savedLicense) is not null;

  private void ScheduleFixedAccessReconnect()
  {
    // The flag keeps a single reconnect loop running even when several disconnects or failed
    // connects call this.
    if (!fixedReconnectScheduled && ShouldReconnectForFixedAccess())
    {
      // Fire-and-forget; the loop catches its own cancellation, and ConnectAsync reports its own
      // errors.
      _ = ReconnectFixedAccessAsync();
    }
  }

  private async Task ReconnectFixedAccessAsync()
  {
    fixedReconnectScheduled = true;
    var delaySeconds = 3;
    try
    {
      while (ShouldReconnectForFixedAccess())
      {
        // Delays run 3, 6, 12, 24, 48, then 60 seconds each round, and end early when lifetime is
        // canceled on close.
        await Task.Delay(TimeSpan.FromSeconds(delaySeconds), lifetime.Token);
        // The condition is checked again after the wait because a manual connect may have
        // succeeded meanwhile, and a connect already in progress is not duplicated.
        if (ShouldReconnectForFixedAccess() && !serverAction)
        {
          await ConnectAsync();
        }
        delaySeconds = Math.Min(delaySeconds * 2, 60);
      }
    }
    catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
    {
    }
    finally
    {
      fixedReconnectScheduled = false;
    }
  }
}
