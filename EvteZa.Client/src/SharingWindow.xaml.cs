/*
 * Shows a WPF panel while the desktop is being shared. It sits at the top-right of the work area
 * and shows the peer, a status line, an optional countdown and buttons for pause, remote control
 * and disconnect. The buttons raise events to the owner. The pause and control toggles change
 * local state only when the handler returns true. Closing from the window itself becomes a
 * disconnect request, and only Dismiss really closes it. Keyboard and mouse messages for this
 * window that RemoteSession reports as forwarded are marked handled, so WPF does not act on them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using EvteZa.Core;

namespace EvteZa.Client;

public partial class SharingWindow : Window
{
    /// <summary>
    /// Set only by Dismiss, so that OnClosing lets the close go ahead.
    /// </summary>
    private bool _dismissing;
    private bool _sharingPaused;
    private bool _controlEnabled;
    private readonly DispatcherTimer? _countdownTimer;
    private readonly DateTimeOffset? _freeSessionEndsAt;
    private nint _windowHandle;
    /// <summary>
    /// Matches the status shown before connecting, so SetConnected(false) at this point changes
    /// nothing.
    /// </summary>
    private string _statusKey = "StatusSessionStarting";

    internal SharingWindow(bool screenGranted, bool controlGranted, DateTimeOffset? freeSessionEndsAt)
    {
        InitializeComponent();
        _controlEnabled = controlGranted;
        SharingPauseButton.Visibility = screenGranted ? Visibility.Visible : Visibility.Collapsed;
        SharingDisableControlButton.Visibility = controlGranted ? Visibility.Visible : Visibility.Collapsed;
        Rect workArea = SystemParameters.WorkArea;
        // Keeps a 14 px margin on each side. For example, a 1000 px work area caps the width at
        // 972, and Max(1, …) keeps it positive on tiny screens.
        Width = Math.Min(Width, Math.Max(1, workArea.Width - 28));
        Left = Math.Max(workArea.Left, workArea.Right - Width - 14);
        Top = workArea.Top + 14;
        _freeSessionEndsAt = freeSessionEndsAt;
        if (freeSessionEndsAt is not null)
        {
            SharingCountdown.Visibility = Visibility.Visible;
            _countdownTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _countdownTimer.Tick += (_, _) => RefreshCountdown();
            // Fills the text at once instead of waiting one second for the first tick.
            RefreshCountdown();
            _countdownTimer.Start();
        }
    }

    internal event Action? DisconnectRequested;
    /// <summary>
    /// The handler returns whether the change was accepted. With no handler, or a false result, the
    /// button state stays the same.
    /// </summary>
    internal event Func<bool, bool>? PauseRequested;
    internal event Func<bool, bool>? ControlRequested;

    internal void SetConnected(bool connected)
    {
        // A button hidden at construction because the permission was not granted stays disabled
        // even when connected.
        SharingPauseButton.IsEnabled = connected && SharingPauseButton.Visibility == Visibility.Visible;
        SharingDisableControlButton.IsEnabled = connected && SharingDisableControlButton.Visibility == Visibility.Visible;
        ShowStatus(connected ? SharingStatusKey : "StatusSessionStarting");
    }

    internal void SetPeer(string text)
    {
        SharingPeerText.Text = text;
    }

    internal void Dismiss()
    {
        _dismissing = true;
        Close();
    }

    private string SharingStatusKey => _sharingPaused ? "StatusSharingPaused" : "StatusSharing";

    private void RefreshCountdown()
    {
        if (_freeSessionEndsAt is not { } end)
        {
            return;
        }
        // Rounds up, so 61.2 s left shows 01:02. Once the end has passed it stays at 00:00.
        double seconds = Math.Max(0, Math.Ceiling((end - DateTimeOffset.UtcNow).TotalSeconds));
        SharingTimeText.Text = TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }

    protected override void OnClosed(EventArgs args)
    {
        _countdownTimer?.Stop();
        // ComponentDispatcher is thread-wide, so without this the filter would keep running after
        // the window closes.
        ComponentDispatcher.ThreadFilterMessage -= FilterForwardedKeyboard;
        base.OnClosed(args);
    }

    protected override void OnSourceInitialized(EventArgs args)
    {
        base.OnSourceInitialized(args);
        var source = PresentationSource.FromVisual(this) as HwndSource;
        if (source is not null)
        {
            _windowHandle = source.Handle;
            source.AddHook(FilterForwardedMouse);
            ComponentDispatcher.ThreadFilterMessage += FilterForwardedKeyboard;
        }
    }

    private void FilterForwardedKeyboard(ref MSG message, ref bool handled)
    {
        // The thread filter sees every window's messages, so it keeps only Win32 keyboard messages
        // (0x0100–0x0109) sent to this window.
        if (handled || message.hwnd != _windowHandle
            || message.message is < 0x0100 or > 0x0109)
        {
            return;
        }
        handled = RemoteSession.IsForwardedDesktopInputMessage();
    }

    private static nint FilterForwardedMouse(
        nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message is >= 0x0200 and <= 0x020E)
        {
            handled = RemoteSession.IsForwardedDesktopInputMessage();
        }
        // Returning 0 with handled left false lets normal processing continue.
        return 0;
    }

    private void ShowStatus(string key)
    {
        if (key == _statusKey)
        {
            return;
        }
        _statusKey = key;
        SharingStatusText.SetResourceReference(TextBlock.TextProperty, key);
        // Raises a live-region event so screen readers announce the new status.
        UIElementAutomationPeer.CreatePeerForElement(SharingStatusText)
            ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void OnPause(object sender, RoutedEventArgs args)
    {
        bool pause = !_sharingPaused;
        if (!SharingPauseButton.IsEnabled || PauseRequested?.Invoke(pause) != true)
        {
            return;
        }
        _sharingPaused = pause;
        SharingPauseButton.SetResourceReference(ContentControl.ContentProperty,
            pause ? "SharingResume" : "SharingPause");
        ShowStatus(SharingStatusKey);
    }

    private void OnToggleControl(object sender, RoutedEventArgs args)
    {
        bool enable = !_controlEnabled;
        if (!SharingDisableControlButton.IsEnabled || ControlRequested?.Invoke(enable) != true)
        {
            return;
        }
        _controlEnabled = enable;
        SharingDisableControlButton.SetResourceReference(ContentControl.ContentProperty,
            enable ? "SharingDisableControl" : "SharingEnableControl");
    }

    private void OnDisconnect(object sender, RoutedEventArgs args)
    {
        DisconnectRequested?.Invoke();
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    {
        if (_dismissing)
        {
            return;
        }
        args.Cancel = true;
        // Deferring the call means a handler that calls Dismiss does not call Close while this
        // window is still inside its Closing event.
        Dispatcher.BeginInvoke(() => DisconnectRequested?.Invoke());
    }

    private void OnDrag(object sender, MouseButtonEventArgs args)
    {
        // DragMove needs the left button held down, so other buttons are ignored.
        if (args.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
