/*
 * A WPF modal that shows the current usage entitlement and lets the user submit a license code,
 * with all server work done through the injected delegates for the connection check, the usage
 * read and the activation. Every request goes through RunAsync, which allows one operation at a
 * time, shows a requesting message, and turns failures into resource keys for the feedback line. A
 * refresh asked for while busy is remembered and run once the current operation finishes. Closing
 * the window sets a flag and cancels the shared token, so callbacks that finish later leave the
 * closed window alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using EvteZa.Core;
using EvteZa.Localization;
using EvteZa.Protocol;
using Microsoft.Win32;

namespace EvteZa.Client;

public partial class LicenseWindow : Window
{
    private readonly Localizer _strings;
    /// <summary>
    /// Returns a resource key describing the current connection problem, or null when requests can
    /// be sent; the key is shown directly as feedback.
    /// </summary>
    private readonly Func<string?> _connectionIssue;
    private readonly Func<CancellationToken, Task<PeerUsageStatus>> _readUsage;
    private readonly Func<string, CancellationToken, Task<(PeerUsageStatus Usage, bool Saved)>> _activate;
    /// <summary>
    /// Supplies the token for every operation; it is cancelled and disposed in OnClosed.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private PeerUsageStatus? _usage;
    /// <summary>
    /// True while one RunAsync action is in flight; RunAsync ignores any second action started
    /// meanwhile.
    /// </summary>
    private bool _working;
    /// <summary>
    /// Several refreshes requested during one operation collapse into this single flag and are
    /// replayed once.
    /// </summary>
    private bool _refreshPending;
    private bool _closed;

    internal LicenseWindow(
        Localizer strings,
        Func<string?> connectionIssue,
        Func<CancellationToken, Task<PeerUsageStatus>> readUsage,
        Func<string, CancellationToken, Task<(PeerUsageStatus Usage, bool Saved)>> activate)
    {
        _strings = strings;
        _connectionIssue = connectionIssue;
        _readUsage = readUsage;
        _activate = activate;
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);
        // Keeps Activate disabled while the code box is blank or whitespace.
        LicenseCodeBox.TextChanged += (_, _) => UpdateControls();
        // Starts in the unknown state until a refresh delivers usage.
        UpdateUsage(null);
        UpdateControls();
    }

    internal Task RefreshAsync()
    {
        // Only a connected but busy window defers the refresh; when disconnected, RunAsync runs at
        // once so the connection issue is shown even mid-operation.
        if (_working && _connectionIssue() is null)
        {
            _refreshPending = true;
            return Task.CompletedTask;
        }

        return RunAsync(async token =>
        {
            UpdateUsage(await _readUsage(token));
            // A null result hides the feedback line after a successful read.
            return null;
        }, clearUsageOnFailure: true);
    }

    /// <summary>
    /// The formatted numbers and dates are plain text, not resource references, so they are rebuilt
    /// here, for example after the culture changes.
    /// </summary>
    internal void RefreshText()
    {
        UpdateUsage(_usage);
    }

    private void UpdateUsage(PeerUsageStatus? usage)
    {
        // Connection callbacks can resolve after the modal closes.
        if (_closed)
            return;
        _usage = usage;
        // Three states: unlimited, limited, or null for unknown.
        EntitlementText.SetResourceReference(TextBlock.TextProperty,
            usage is { Unlimited: true } ? "LicensePremiumActive"
            : usage is not null ? "LicenseLimitedAccess"
            : "LicenseStatusUnknown");
        UsageLimits.Visibility = usage is { Unlimited: true }
            ? Visibility.Collapsed
            : Visibility.Visible;
        PremiumUsageNote.Visibility = usage is { Unlimited: true }
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The property pattern fails on null, so the daily reset panel stays hidden when usage is
        // unknown.
        DailyResetPanel.Visibility = usage is { Unlimited: false }
            ? Visibility.Visible
            : Visibility.Collapsed;
        RollingResetPanel.Visibility = usage?.Rolling30DayNextAt is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Unknown or unlimited usage shows dashes instead of figures and leaves the reset times
        // empty.
        if (usage is null || usage.Unlimited)
        {
            SessionDurationText.Text = "—";
            DailyRemainingText.Text = "—";
            RollingRemainingText.Text = "—";
            DailyResetText.Text = "";
            RollingResetText.Text = "";
            return;
        }

        var culture = System.Globalization.CultureInfo.GetCultureInfo(_strings.Culture);
        SessionDurationText.Text = string.Format(
            culture, _strings["LicenseSessionDurationFormat"], usage.MaxSessionMinutes);
        // For example, 3 remaining of a limit of 5 renders as "3/5".
        DailyRemainingText.Text = string.Format(
            culture, "{0}/{1}", usage.DailyRemaining, usage.DailyLimit);
        RollingRemainingText.Text = string.Format(
            culture, "{0}/{1}", usage.Rolling30DayRemaining, usage.Rolling30DayLimit);
        // The "g" format gives a short date and time in the UI culture, converted to local time.
        DailyResetText.Text = usage.DailyResetsAt.ToLocalTime().ToString("g", culture);
        RollingResetText.Text = usage.Rolling30DayNextAt?.ToLocalTime()
            .ToString("g", culture);
    }

    private void UpdateControls()
    {
        // Both buttons are disabled while an operation runs or the connection has an issue.
        var available = !_working && _connectionIssue() is null;
        RefreshButton.IsEnabled = available;
        ActivateButton.IsEnabled = available
            && !string.IsNullOrWhiteSpace(LicenseCodeBox.Text);
    }

    private async Task RunAsync(Func<CancellationToken, Task<string?>> action,
        bool clearUsageOnFailure = false)
    {
        if (_closed)
            return;

        // Checked before the busy test, so a lost connection clears usage and is reported even
        // while another operation runs.
        var issue = _connectionIssue();
        if (issue is not null)
        {
            UpdateUsage(null);
            ShowFeedback(issue);
            UpdateControls();
            return;
        }
        if (_working)
            return;
        _working = true;
        UpdateControls();
        ShowFeedback("LicenseRequesting");
        var cancellation = _lifetime.Token;
        try
        {
            // The action returns the feedback key to show, or null to hide feedback.
            var result = await action(cancellation);
            if (!_closed)
                ShowFeedback(result);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Modal closure cancels the bounded protocol operation quietly.
        }
        catch (Exception exception) when (exception
            is SignalingException or OperationCanceledException
            or System.Net.WebSockets.WebSocketException or ObjectDisposedException
            or InvalidDataException or System.Text.Json.JsonException)
        {
            // Reached for protocol, socket, parse and disposal errors, and for cancellations not
            // caused by closing the window, which end as LicenseReadError.
            if (_closed)
                return;
            var issueDuringFailure = _connectionIssue();
            // A failed activation keeps the usage already shown unless the connection has dropped;
            // a failed read always falls back to unknown.
            if (clearUsageOnFailure || issueDuringFailure is not null)
                UpdateUsage(null);
            // A connection issue takes priority over the server error code.
            ShowFeedback(issueDuringFailure ?? exception switch
            {
                SignalingException { Code: "license_invalid" } => "LicenseInvalidCode",
                SignalingException { Code: "daily_limit_reached" } => "LicenseDailyLimitReached",
                SignalingException { Code: "rolling_limit_reached" } => "LicenseRollingLimitReached",
                SignalingException { Code: "busy" } => "LicenseBusy",
                SignalingException { Code: "rate_limited" } => "ErrorRateLimited",
                _ => "LicenseReadError"
            });
        }
        finally
        {
            // Reset before any replay, otherwise the replayed refresh would see the window as busy
            // and defer itself again.
            _working = false;
            if (!_closed)
            {
                UpdateControls();
                if (_refreshPending)
                {
                    _refreshPending = false;
                    _ = RefreshAsync();
                }
            }
        }
    }

    private void ShowFeedback(string? key)
    {
        LicenseFeedback.Visibility = key is null ? Visibility.Collapsed : Visibility.Visible;
        if (key is not null)
            LicenseFeedback.SetResourceReference(TextBlock.TextProperty, key);
    }

    private async void OnRefresh(object sender, RoutedEventArgs args) =>
        await RefreshAsync();

    private async void OnActivate(object sender, RoutedEventArgs args)
    {
        // The code is trimmed, so input made only of whitespace is never sent.
        var key = LicenseCodeBox.Text.Trim();
        if (key.Length == 0)
            return;
        await RunAsync(async token =>
        {
            var result = await _activate(key, token);
            // The window may have closed while activation was pending; the field and usage display
            // are then left untouched.
            if (_closed)
                return null;
            // Clear only a submitted, non-empty field.
            LicenseCodeBox.Clear();
            UpdateUsage(result.Usage);
            // Saved being false means activation succeeded but the code was not persisted.
            return result.Saved ? "LicenseActivated" : "LicenseActivatedNotSaved";
        });
    }

    private void OnClose(object sender, RoutedEventArgs args) => Close();

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape)
            return;
        // Marked handled so Escape stops here after closing the window.
        args.Handled = true;
        Close();
    }

    private void OnAccountNavigate(object sender, RequestNavigateEventArgs args)
    {
        args.Handled = true;
        // Picks the account page variant for the current UI culture.
        var address = _strings.Culture switch
        {
            "en-US" => "https://accounts.example/uyelik/?lang=en",
            "de-DE" => "https://accounts.example/uyelik/?lang=de",
            _ => "https://accounts.example/uyelik/"
        };
        try
        {
            // Shell execution opens the address with the default handler; disposing the returned
            // Process releases only the handle.
            using var _ = Process.Start(new ProcessStartInfo(address)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
            when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowFeedback("AboutWebsiteOpenError");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The flag is set before cancelling, so continuations that resume from the cancellation
        // find the window closed and stop.
        _closed = true;
        _lifetime.Cancel();
        // The entered code is cleared from the box when the window closes.
        LicenseCodeBox.Clear();
        _lifetime.Dispose();
        base.OnClosed(e);
    }
}
