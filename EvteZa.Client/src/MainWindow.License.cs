/*
 * Handles the license feature: a single license window, reading usage and activating a key over
 * the signaling connection, and restoring the saved key on each connect. InvokeLicenseCommandAsync
 * is the one path to the server for both commands; it validates the usage record and sets
 * premiumActive from it. RestoreLicenseAsync runs during ConnectAsync and, when the license is
 * still unlimited, chains into RestoreFixedAccessAsync. StoreLicenseKey persists the key and drops
 * any fixed-access preference tied to a different key.
 */
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using EvteZa.Core;
using EvteZa.Protocol;

namespace EvteZa.Client;

public partial class MainWindow
{
  private void OnLicense(object sender, RoutedEventArgs args)
  {
    if (closing)
    {
      return;
    }

    // Only one license window is kept; a second click brings it forward and reloads its data.
    if (licenseWindow is not null)
    {
      licenseWindow.Activate();
      RefreshLicenseWindow();
      return;
    }

    var window = new LicenseWindow(strings, LicenseConnectionIssue, ReadLicenseUsageAsync, ActivateLicenseAsync)
    {
      Owner = this
    };
    licenseWindow = window;
    // Clearing the field on close lets the next click create a fresh window.
    window.Closed += (_, _) => licenseWindow = null;
    window.Show();
    RefreshLicenseWindow();
  }

  private void RefreshLicenseWindow()
  {
    licenseWindow?.RefreshAsync();
  }

  /// <summary>
  /// Returns a localization key describing why usage cannot be read, or null when a request can be
  /// made now.
  /// </summary>
  private string? LicenseConnectionIssue()
  {
    if (closing || signaling is null || registration is null)
    {
      return "LicenseOffline";
    }
    if (!registration.UsageAvailable)
    {
      return "LicenseUnavailable";
    }
    return serverAction ? "LicenseRequesting" : null;
  }

  private async Task<PeerUsageStatus> ReadLicenseUsageAsync(CancellationToken token)
  {
    // The socket is captured so the failure handler below can tell whether the error came from the
    // connection that is still current.
    var socket = signaling;
    try
    {
      return await InvokeLicenseCommandAsync("usage", null, token);
    }
    catch when (!token.IsCancellationRequested && signaling == socket)
    {
      premiumActive = false;
      UpdateControls();
      throw;
    }
  }

  private async Task<(PeerUsageStatus Usage, bool Stored)> ActivateLicenseAsync(string licenseKey, CancellationToken token)
  {
    var usage = await InvokeLicenseCommandAsync("activateLicense", new { licenseKey }, token);
    // Activation counts only if the server reports unlimited usage; a limited answer is raised as
    // bad data and the key is not stored.
    if (!usage.Unlimited)
    {
      throw new InvalidDataException("License activation did not return an active entitlement.");
    }
    return (usage, StoreLicenseKey(licenseKey));
  }

  private async Task<PeerUsageStatus> InvokeLicenseCommandAsync(string command, object? body, CancellationToken token)
  {
    if (closing || signaling is not { } socket || registration is not { UsageAvailable: true })
    {
      throw new SignalingException("disconnected");
    }

    // The 10-second limit is linked to both the window lifetime and the caller token, so closing
    // the app or the license window also stops the call.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, token);
    timeout.CancelAfter(TimeSpan.FromSeconds(10));
    var usage = await socket.InvokeAsync<PeerUsageStatus>(command, body, timeout.Token);
    // A caller that canceled while the reply was in flight gets cancellation instead of a result
    // it no longer wants.
    token.ThrowIfCancellationRequested();
    if (closing || signaling != socket)
    {
      throw new SignalingException("disconnected");
    }
    // A limited record must have positive limits, remaining counts between zero and their limits,
    // and a set reset time; an unlimited record skips these checks.
    if (!usage.Unlimited && (
      usage.MaxSessionMinutes <= 0 || usage.DailyLimit <= 0 || usage.Rolling30DayLimit <= 0 ||
      usage.DailyRemaining < 0 || usage.DailyRemaining > usage.DailyLimit ||
      usage.Rolling30DayRemaining < 0 || usage.Rolling30DayRemaining > usage.Rolling30DayLimit ||
      usage.DailyResetsAt == default))
    {
      throw new InvalidDataException("The signaling server returned an invalid usage status.");
    }
    // Every successful command resets premiumActive, so a lapsed license turns premium controls
    // off on the next read.
    premiumActive = usage.Unlimited;
    UpdateControls();
    return usage;
  }

  private async Task RestoreLicenseAsync(SignalingClient socket, CancellationToken token)
  {
    // Runs only when the server offers usage data and a license key was saved for this server.
    if (registration?.UsageAvailable != true || settings.GetLicenseKey(server) is not { } licenseKey)
    {
      return;
    }
    try
    {
      if ((await InvokeLicenseCommandAsync("activateLicense", new { licenseKey }, token)).Unlimited)
      {
        await RestoreFixedAccessAsync(socket, licenseKey, token);
      }
    }
    catch (SignalingException failure) when (failure.Code == "license_invalid")
    {
      // The saved key is dropped only when the rejection came from the current connection; a stale
      // answer from an older socket changes nothing.
      if (!closing && signaling == socket)
      {
        _ = StoreLicenseKey(null);
        ShowFeedback("LicenseNoLongerActive");
      }
    }
    catch (Exception error) when (error is SignalingException or OperationCanceledException or
      WebSocketException or ObjectDisposedException or InvalidDataException or JsonException)
    {
      Trace.TraceWarning("Privedor Desk license restoration failed ({0}).", error.GetType().Name);
    }
  }

  private bool StoreLicenseKey(string? licenseKey)
  {
    try
    {
      // A null key or a different key (case-insensitive) invalidates the fixed-access preference,
      // which is stored per license key, so it is removed together with the code shown.
      if (licenseKey is null || !string.Equals(licenseKey, settings.GetLicenseKey(server), StringComparison.OrdinalIgnoreCase))
      {
        ClearFixedAccessState();
        settings = settings.WithFixedAccessPreference(server, null, null);
        RefreshFixedAccessSettings();
      }
      settings = settings.WithLicenseKey(server, licenseKey);
      // Both the preference removal and the new key are already in memory when Save runs, so they
      // stay in effect for this run even if the write fails.
      settings.Save();
      return true;
    }
    catch (Exception error) when (error is System.Security.Cryptography.CryptographicException or
      IOException or UnauthorizedAccessException)
    {
      Trace.TraceWarning("Privedor Desk license preferences could not be saved ({0}).", error.GetType().Name);
      return false;
    }
  }
}
