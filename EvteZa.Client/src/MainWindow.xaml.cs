/*
 * Owns the signaling connection lifecycle and the main window controls. ConnectAsync drops any old
 * connection, registers with a new socket, stores the device token, restores the license and then
 * schedules fixed-access reconnects. DropConnectionAsync and OnConnectionLostAsync tear a
 * connection down, and OnClosing runs the full shutdown before letting the window close.
 * UpdateControls, SetStatus and ShowFeedback are the common ways that state changes reach the
 * screen.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvteZa.Core;
using EvteZa.Localization;
using EvteZa.Protocol;
using Microsoft.Win32;

namespace EvteZa.Client;

public partial class MainWindow : Window
{
  public MainWindow()
  {
    // Settings and language are loaded before InitializeComponent so the localized resources exist
    // when the XAML binds them.
    settings = ClientSettings.Load();
    strings = ClientResources.Create(settings.Language);
    ClientResources.ApplyLanguage(strings);
    InitializeComponent();
    WindowAppearance.UseDarkCaption(this);
    server = ClientSettings.SupportServer();
    // Selects the language item whose tag matches the active culture.
    foreach (var item in LanguageBox.Items.OfType<ComboBoxItem>())
    {
      if (Equals(item.Tag, strings.Culture))
      {
        LanguageBox.SelectedItem = item;
      }
    }

    // Ticks once a second to redraw the PIN countdown. It stays stopped until RegisterCredentials
    // shows the first credentials.
    pinTimer = new(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => RefreshCredentials(), Dispatcher);
    pinTimer.Stop();
    // The list is bound once; later changes to the collection update it.
    TransferList.ItemsSource = transfers;
    UpdateControls();
  }

  private async void OnLoaded(object sender, RoutedEventArgs args)
  {
    await ConnectAsync();
  }

  private async void OnConnect(object sender, RoutedEventArgs args)
  {
    await ConnectAsync();
  }

  private async Task ConnectAsync()
  {
    // A second connect while a server action runs is ignored.
    if (serverAction || closing)
    {
      return;
    }
    serverAction = true;
    SetStatus("StatusConnecting");
    ShowFeedback(null);
    // A new socket for every attempt; its events carry the socket so handlers can ignore messages
    // from replaced connections.
    var socket = new SignalingClient(server, false);
    // Socket callbacks are moved to the UI thread, because the handlers change window state.
    socket.EventReceived += message => Dispatcher.BeginInvoke(() => HandleEventAsync(socket, message));
    socket.Disconnected += () => Dispatcher.BeginInvoke(() => OnConnectionLostAsync(socket));
    try
    {
      // Any previous connection and session are torn down before the new socket becomes current.
      await DropConnectionAsync();
      if (closing)
      {
        await socket.DisposeAsync();
        return;
      }

      signaling = socket;
      Registration registration;
      using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
      {
        // One 12-second budget covers connecting, registering and license restore together, and
        // closing the window cancels it.
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        await socket.ConnectAsync(timeout.Token);
        registration = await socket.InvokeAsync<Registration>(
          "register",
          new Register(Environment.MachineName, settings.GetDeviceToken(server), true),
          timeout.Token);
        if (closing || signaling != socket)
        {
          return;
        }

        // Credentials are validated before the device token is stored, so a malformed registration
        // stores nothing.
        RegisterCredentials(registration);
        StoreDeviceToken(server, registration.DeviceToken);
        await RestoreLicenseAsync(socket, timeout.Token);
        if (!closing && signaling == socket && !HasSession)
        {
          SetStatus("StatusReady");
        }
      }
    }
    catch (Exception exception)
    {
      await DropConnectionAsync();
      if (!closing)
      {
        SetStatus("StatusError");
        ShowOperationError(exception, "ConnectionError");
      }
    }
    finally
    {
      serverAction = false;
      UpdateControls();
      RefreshLicenseWindow();
      // Runs after every attempt; it starts retries only when a fixed-access preference is saved
      // and no registration exists.
      ScheduleFixedAccessReconnect();
    }
  }

  private void OnSettings(object sender, RoutedEventArgs args)
  {
    if (closing || HasSession || settingsWindow is not null)
    {
      return;
    }
    // The callback lets the settings window check whether the device is still idle before it
    // offers changes.
    var window = new SettingsWindow(() => !closing && !endingSession && !HasSession, ChangeFixedAccessAsync) { Owner = this };
    settingsWindow = window;
    RefreshFixedAccessSettings();
    try
    {
      window.ShowDialog();
    }
    finally
    {
      // Reset when the modal dialog returns, so the next click can open it again.
      settingsWindow = null;
    }
  }

  private void OnLanguageChanged(object sender, SelectionChangedEventArgs args)
  {
    // Ignores a selection that has no string tag or that matches the current language, such as the
    // one made in the constructor.
    if (LanguageBox.SelectedItem is not ComboBoxItem item ||
      item.Tag is not string language ||
      strings.Culture == language)
    {
      return;
    }
    strings.Culture = language;
    // The language is saved through SaveSettings, which reports write failures as feedback.
    settings = settings with { Language = language };
    ClientResources.ApplyLanguage(strings);
    RefreshCredentials();
    RefreshSessionText();
    licenseWindow?.RefreshText();
    SaveSettings();
  }

  private void OnCopyId(object sender, RoutedEventArgs args)
  {
    if (registration is null)
    {
      return;
    }
    try
    {
      // Copies the raw nine digits, without the grouping used on screen.
      System.Windows.Clipboard.SetText(registration.ConnectionId);
      ShowFeedback("IdCopied");
    }
    catch (System.Runtime.InteropServices.ExternalException error)
    {
      ShowOperationError(error, "ClipboardError");
    }
  }

  private void OnRevealPin(object sender, RoutedEventArgs args)
  {
    pinVisible = !pinVisible;
    RefreshCredentials();
  }

  private async void OnRotatePin(object sender, RoutedEventArgs args)
  {
    await ExecuteServerActionAsync(async socket =>
    {
      using var timeout = CreateCommandTimeout();
      // A new registration replaces the PIN; it is discarded if the socket changed or a session
      // started while waiting.
      var rotated = await socket.InvokeAsync<Registration>("rotatePin", null, timeout.Token);
      if (socket != signaling || HasSession)
      {
        return;
      }
      RegisterCredentials(rotated);
      StoreDeviceToken(server, rotated.DeviceToken);
    });
  }

  private async void OnRequestSupport(object sender, RoutedEventArgs args)
  {
    // The button is shown only with premium; this guards calls that arrive without it.
    if (!premiumActive)
    {
      return;
    }
    await ExecuteServerActionAsync(async socket =>
    {
      // Usage is read again first, so a lapsed license stops the request and turns premium off.
      var usage = await ReadLicenseUsageAsync(lifetime.Token);
      if (!usage.Unlimited)
      {
        ShowFeedback("LicenseNoLongerActive");
        return;
      }
      using var timeout = CreateCommandTimeout();
      await socket.InvokeAsync<JsonElement>("requestSupport", null, timeout.Token);
      if (socket == signaling)
      {
        ShowFeedback("SupportSent");
      }
    });
  }

  /// <summary>
  /// Runs a user-triggered server call on the current socket with serverAction set, blocking other
  /// actions; errors become feedback unless the window is closing.
  /// </summary>
  private async Task ExecuteServerActionAsync(Func<SignalingClient, Task> action)
  {
    if (serverAction || closing || HasSession || signaling is not { } socket || registration is null)
    {
      return;
    }
    serverAction = true;
    UpdateControls();
    ShowFeedback(null);
    try
    {
      await action(socket);
    }
    catch (Exception exception)
    {
      if (!closing)
      {
        ShowOperationError(exception, "OperationError");
      }
    }
    finally
    {
      serverAction = false;
      UpdateControls();
      RefreshLicenseWindow();
    }
  }

  private void RegisterCredentials(Registration registration)
  {
    var id = registration.ConnectionId;
    // Requires a 9-digit ASCII connection ID and a 6-digit ASCII PIN; anything else throws before
    // any state changes.
    if (id is null || id.Length != 9 || !id.All(char.IsAsciiDigit) ||
      registration.Pin is not { Length: 6 } pin || !pin.All(char.IsAsciiDigit))
    {
      throw new InvalidDataException("The signaling server returned an invalid registration.");
    }
    this.registration = registration;
    // A new registration makes the PIN usable and hidden again, and starts the countdown.
    pinUsable = true;
    pinVisible = false;
    pinTimer.Start();
    UpdateControls();
  }

  private void RefreshCredentials()
  {
    if (registration is not { } current)
    {
      IdValue.Text = "—";
      PinValue.Text = "—";
      PinExpiry.Text = strings["WaitingForCredentials"];
      RevealButton.IsEnabled = false;
      return;
    }

    var id = current.ConnectionId;
    // Groups the ID in threes, for example 123456789 is shown as 123 456 789.
    IdValue.Text = $"{id[..3]} {id[3..6]} {id[6..]}";
    var left = current.ExpiresAt - DateTimeOffset.UtcNow;
    // The PIN is usable until it expires; a PIN marked not usable shows as used, and an expired
    // one shows as expired.
    var hasPin = pinUsable && left > TimeSpan.Zero;
    var reveal = pinVisible && hasPin;
    RevealButton.IsEnabled = hasPin;
    RevealButton.SetResourceReference(ContentControl.ContentProperty, reveal ? "HidePin" : "ShowPin");
    PinValue.Text = hasPin
      ? reveal ? current.Pin : "••••••"
      : "—";
    PinExpiry.Text = hasPin
      ? string.Format(strings["PinRemaining"], left.ToString(@"mm\:ss", CultureInfo.InvariantCulture))
      : strings[pinUsable ? "PinExpired" : "PinUsed"];
  }

  private void SetStatus(string key)
  {
    // Resource references let status text and color follow later language changes.
    StatusText.SetResourceReference(TextBlock.TextProperty, key);
    // Ready, connected and sharing use the active color, errors the accent color, and every other
    // status the secondary color.
    StatusDot.SetResourceReference(
      System.Windows.Shapes.Shape.FillProperty,
      key is "StatusReady" or "StatusConnected" or "StatusSharing" ? "Active"
      : key == "StatusError" ? "AccentInk" : "Secondary");
    UpdateControls();
  }

  private void ShowFeedback(string? key)
  {
    FeedbackText.Visibility = key is null ? Visibility.Collapsed : Visibility.Visible;
    if (key is not null)
    {
      FeedbackText.SetResourceReference(TextBlock.TextProperty, key);
    }
  }

  private void ShowOperationError(Exception exception, string fallback)
  {
    Trace.TraceWarning("EvteZa operation failed ({0}).", exception.GetType().Name);
    // Server error codes with a matching message are shown as that message; every other error uses
    // the caller's fallback key.
    var key = exception is SignalingException signaling
      ? signaling.Code switch
      {
        "invalid_request" => "ErrorInvalidRequest",
        "not_allowed" => "ErrorNotAllowed",
        "invalid_connection" => "ErrorInvalidConnection",
        "rate_limited" => "ErrorRateLimited",
        "not_registered" => "ErrorNotRegistered",
        "self_connection" => "PeerSelfConnection",
        "device_in_use" => "ErrorDeviceInUse",
        "busy" => "ErrorBusy",
        "server_busy" => "ErrorServerBusy",
        "daily_limit_reached" => "LicenseDailyLimitReached",
        "rolling_limit_reached" => "LicenseRollingLimitReached",
        "usage_unavailable" => "LicenseReadError",
        _ => fallback
      }
      : fallback;
    ShowFeedback(key);
  }

  private void UpdateControls()
  {
    var ready = registration is not null;
    // Actions that start something new need a registration and a fully idle device.
    var ownSessionAvailable = ready && !serverAction && !closing && !endingSession && !HasSession;
    ConnectButton.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
    ConnectButton.IsEnabled = !serverAction && !closing;
    // Disconnect stays disabled once a cancel of an outgoing request is pending.
    DisconnectButton.IsEnabled = !closing && !endingSession && HasSession &&
      outgoingPeer is not { CancelRequested: true };
    DisconnectButton.SetResourceReference(
      ContentControl.ContentProperty,
      outgoingPeer is null ? "Disconnect" : "CancelPeerRequest");
    SettingsButton.IsEnabled = !closing && !serverAction && !endingSession && !HasSession;
    settingsWindow?.RefreshDiagnosticsAccess();
    RefreshFixedAccessSettings();
    PeerConnectButton.IsEnabled = ownSessionAvailable;
    CopyIdButton.IsEnabled = ready;
    RotateButton.IsEnabled = ownSessionAvailable;
    // The support button is visible with premium but enabled only when idle.
    var showSupport = ready && premiumActive && !closing;
    SupportButton.Visibility = showSupport ? Visibility.Visible : Visibility.Collapsed;
    SupportButton.IsEnabled = showSupport && ownSessionAvailable;
    RefreshCredentials();
  }

  /// <summary>
  /// Command timeout of 10 seconds linked to the window lifetime; callers must dispose it.
  /// </summary>
  private CancellationTokenSource CreateCommandTimeout()
  {
    var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    timeout.CancelAfter(TimeSpan.FromSeconds(10));
    return timeout;
  }

  private void SaveSettings()
  {
    try
    {
      settings.Save();
    }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
    {
      ShowOperationError(error, "SettingsWriteError");
    }
  }

  private void StoreDeviceToken(Uri server, string? token)
  {
    // Writes only when the server sent a non-empty token that differs from the stored one.
    if (string.IsNullOrEmpty(token) || token == settings.GetDeviceToken(server))
    {
      return;
    }
    try
    {
      settings = settings.WithDeviceToken(server, token);
      SaveSettings();
    }
    catch (System.Security.Cryptography.CryptographicException error)
    {
      ShowOperationError(error, "SettingsWriteError");
    }
  }

  private async Task OnConnectionLostAsync(SignalingClient socket)
  {
    // Only a loss of the current socket is handled; losses from replaced sockets are ignored.
    if (closing || signaling != socket)
    {
      return;
    }
    await DropConnectionAsync();
    if (closing)
    {
      return;
    }
    SetStatus("StatusError");
    ShowFeedback("ConnectionLost");
    ScheduleFixedAccessReconnect();
  }

  private async Task DropConnectionAsync()
  {
    // The fields are cleared before any await, so callbacks fired during teardown see no
    // connection.
    var socket = signaling;
    signaling = null;
    registration = null;
    premiumActive = false;
    ClearFixedAccessState();
    pinVisible = false;
    // Without an outcome, a session cut by a lost connection is recorded as interrupted, or as
    // ended during close.
    await ClearSessionAsync();
    if (socket is not null)
    {
      try
      {
        await socket.DisposeAsync();
      }
      catch (Exception error)
      {
        Trace.TraceWarning("Signaling shutdown failed ({0}).", error.GetType().Name);
      }
    }
    UpdateControls();
    RefreshLicenseWindow();
  }

  private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs args)
  {
    // The second Close, posted after cleanup, passes through here and lets the window close.
    if (allowClose)
    {
      return;
    }
    // The first close is always canceled so the async cleanup can finish.
    args.Cancel = true;
    if (closing)
    {
      return;
    }
    closing = true;
    licenseWindow?.Close();
    pinTimer.Stop();
    UpdateControls();
    try
    {
      await ClearSessionAsync();
      // Canceling lifetime stops reconnect waits and any command still pending before the socket
      // is disposed.
      await lifetime.CancelAsync();
      await DropConnectionAsync();
    }
    finally
    {
      allowClose = true;
      // Posted rather than called directly, because a window cannot be closed again from inside
      // its own Closing handler.
      Dispatcher.BeginInvoke(Close);
    }
  }
}
