using EvteZa.Core;
using EvteZa.Localization;
using EvteZa.Protocol;
using System.Windows;
using System.Windows.Controls;

namespace EvteZa.Client;

/// <summary>
/// Displays a Broker-approved remote session. Local control input is enabled
/// only while control is granted and requested, the session is connected, no
/// close is pending, and this window is active.
/// </summary>
public partial class PeerViewerWindow : Window
{
    private readonly RemoteSession _remote;
    private readonly bool _controlGranted;
    private bool _connected;
    private bool _controlActive;
    private bool _dismissing;
    private bool _closingRequested;

    internal event Action? DisconnectRequested;

    internal PeerViewerWindow(RemoteSession remote, bool controlGranted)
    {
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);
        this._remote = remote;
        this._controlGranted = controlGranted;
        PeerMediaHost.Content = remote;
        PeerControlToggle.Visibility = controlGranted ? Visibility.Visible : Visibility.Collapsed;
        PeerControlToggle.IsChecked = controlGranted;
    }

    internal void SetPeer(string label) => PeerDeviceLabel.Text = label;

    internal void SetClipboardStatus(string key)
    {
        PeerClipboardStatusText.SetResourceReference(TextBlock.TextProperty, key);
        PeerClipboardStatusText.Visibility = Visibility.Visible;
    }

    internal void SetConnected(bool connected)
    {
        _connected = connected;
        PeerViewStatus.SetResourceReference(TextBlock.TextProperty, connected
            ? "PeerViewerConnected" : "PeerViewerConnecting");
        PeerQualityPicker.IsEnabled = connected;
        PeerScalePicker.IsEnabled = connected;
        PeerControlToggle.IsEnabled = connected && _controlGranted;
        UpdateControlState();
    }

    internal void SetMonitors(IReadOnlyList<RemoteMonitor> monitors)
    {
        PeerMonitorPicker.ItemsSource = monitors;
        PeerMonitorPicker.Visibility = monitors.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Called by the owner once it has handled the disconnect. Setting _dismissing first lets
    /// OnClosing allow the close and switches control off before the media host is detached.
    /// </summary>
    internal void Dismiss()
    {
        _dismissing = true;
        UpdateControlState();
        PeerMediaHost.Content = null;
        Close();
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs args)
    {
        // A dismissal by the owner closes immediately. The outer handler owns
        // the disconnect.
        if (_dismissing)
        {
            return;
        }

        // Keep the viewer open and ask the owner to disconnect first.
        args.Cancel = true;
        RequestDisconnect();
    }

    private void OnDisconnect(object sender, RoutedEventArgs args) => RequestDisconnect();

    /// <summary>
    /// Idempotent: repeated clicks or close attempts raise DisconnectRequested at most once.
    /// </summary>
    private void RequestDisconnect()
    {
        if (_closingRequested)
        {
            return;
        }

        // Set before the deferred invoke so control input stops at once, while the event still has
        // to run.
        _closingRequested = true;
        UpdateControlState();
        // Let the current input event unwind before media handles are torn down.
        Dispatcher.BeginInvoke(() => DisconnectRequested?.Invoke());
    }

    private void OnControlChanged(object sender, RoutedEventArgs args) => UpdateControlState();

    private void OnViewerActivationChanged(object sender, EventArgs args) => UpdateControlState();

    /// <summary>
    /// Scale changes made before connection or during shutdown are ignored, and the selection is
    /// not sent again later. A scale that fails to send is ignored too: no text tells of it.
    /// </summary>
    private async void OnScaleChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
    {
        if (!_connected || _dismissing || _closingRequested)
        {
            return;
        }

        string? scale = (PeerScalePicker.SelectedItem as ComboBoxItem)?.Tag as string;
        if (scale is null)
        {
            return;
        }

        try
        {
            await _remote.SetScaleAsync(scale);
        }
        catch (Exception exception) when (exception is InvalidOperationException or OperationCanceledException
            or SignalingException or System.Net.WebSockets.WebSocketException)
        {
            // A failing or closing session is reported by the owner.
        }
    }

    private void UpdateControlState()
    {
        // The toggle is intent and shows the hint. Only while the viewer is
        // also active is the actual local control enabled.
        bool controlling = _connected && _controlGranted && PeerControlToggle.IsChecked == true
            && !_dismissing && !_closingRequested;
        PeerControlHintText.Visibility = controlling ? Visibility.Visible : Visibility.Collapsed;
        // Deactivating the window turns control off without clearing the toggle, and reactivating
        // turns it back on.
        bool active = controlling && IsActive;
        // SetControlEnabled is called only on a real transition, so repeated activation events do
        // not send the same state again.
        if (active == _controlActive)
        {
            return;
        }

        _controlActive = active;
        _remote.SetControlEnabled(active);
    }

    private async void OnQualityChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
    {
        if (!_connected || _dismissing || _closingRequested
            || (PeerQualityPicker.SelectedItem as ComboBoxItem)?.Tag is not string mode)
        {
            return;
        }

        try
        {
            await _remote.SetQualityAsync(mode);
        }
        catch (Exception exception) when (exception is InvalidOperationException or OperationCanceledException
            or SignalingException or System.Net.WebSockets.WebSocketException)
        {
            // The failure message is not shown when it arrives after a disconnect or dismissal has
            // begun.
            if (!_dismissing && !_closingRequested)
            {
                PeerViewStatus.SetResourceReference(TextBlock.TextProperty, "PeerQualityFailed");
            }
        }
    }

    private async void OnMonitorChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
    {
        // Unlike quality and scale, a monitor choice is sent even while disconnected or after a
        // disconnect request; only dismissal blocks it.
        if (_dismissing || PeerMonitorPicker.SelectedItem is not RemoteMonitor monitor)
        {
            return;
        }
        try
        {
            await _remote.SelectMonitorAsync(monitor.Id);
        }
        catch (Exception exception) when (exception is InvalidOperationException or OperationCanceledException
            or SignalingException or System.Net.WebSockets.WebSocketException)
        {
            if (!_dismissing)
            {
                PeerViewStatus.SetResourceReference(TextBlock.TextProperty, "PeerMonitorFailed");
            }
        }
    }
}
