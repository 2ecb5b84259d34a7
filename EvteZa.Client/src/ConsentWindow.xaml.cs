using System.Windows;
using EvteZa.Core;
using EvteZa.Localization;
using EvteZa.Protocol;

namespace EvteZa.Client;

/// <summary>
/// Deliberately modal consent dialog.  It shows the authenticated requester and
/// lets the controlled user narrow the request to a subset of the requested
/// capabilities (view, input, file transfer, clipboard).  No capability is
/// approved until this dialog returns accepted.
/// </summary>
public partial class ConsentWindow : Window
{
    /// <summary>
    /// Upper bound for every approval; a checkbox can only narrow this set.
    /// </summary>
    private readonly Grants _requested;

    internal ConsentWindow(ConsentRequest request, Localizer strings)
    {
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);
        _requested = request.Grants;
        RequesterText.Text = string.Format(
            strings[request.IsPeer ? "PeerRequestedBy" : "RequestedBy"], request.TechnicianName);
        // Unrequested capabilities are collapsed, and Approved ANDs with the request anyway, so
        // hidden boxes cannot add grants.
        ScreenCheck.Visibility = _requested.Screen ? Visibility.Visible : Visibility.Collapsed;
        ControlCheck.Visibility = _requested.Control
            ? Visibility.Visible : Visibility.Collapsed;
        // The limit note appears and disappears with the control checkbox.
        ControlLimitText.Visibility = ControlCheck.Visibility;
        FilesCheck.Visibility = _requested.Files ? Visibility.Visible : Visibility.Collapsed;
        ClipboardCheck.Visibility = _requested.Clipboard ? Visibility.Visible : Visibility.Collapsed;
        // File/clipboard payloads require both requested optional capabilities.  The nested
        // switch is hidden when it cannot apply (plain view/control, or files without clipboard).
        FileClipboardCheck.Visibility = _requested.Files && _requested.Clipboard
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The subset the controlled user actually approved.</summary>
    internal Grants Approved => new(
        Screen: _requested.Screen && (ScreenCheck.IsChecked ?? false),
        Control: _requested.Screen && _requested.Control
            && (ScreenCheck.IsChecked ?? false) && (ControlCheck.IsChecked ?? false),
        Files: _requested.Files && (FilesCheck.IsChecked ?? false),
        Clipboard: _requested.Clipboard && (ClipboardCheck.IsChecked ?? false));

    /// <summary>
    /// Uses Approved, not the raw checkboxes, so file-clipboard is granted only when files and
    /// clipboard were themselves approved.
    /// </summary>
    internal bool ApprovedFileClipboard =>
        (FileClipboardCheck.IsChecked ?? false) && Approved is { Files: true, Clipboard: true };

    private void OnScreenChanged(object sender, RoutedEventArgs args)
    {
        var screenApproved = ScreenCheck.IsChecked ?? false;
        // Accept stays disabled until screen viewing is checked; there is no approval without
        // viewing.
        AcceptButton.IsEnabled = screenApproved;
        ControlCheck.IsEnabled = screenApproved && _requested.Control;
        if (!screenApproved)
        {
            // Unchecking viewing also clears control so it cannot stay checked while disabled.
            ControlCheck.IsChecked = false;
        }
    }

    private void OnFileClipboardPrerequisiteChanged(object sender, RoutedEventArgs args)
    {
        // Checked events can fire during InitializeComponent before later named elements are
        // assigned.
        if (FileClipboardCheck is null) return;
        var eligible = (FilesCheck.IsChecked ?? false) && (ClipboardCheck.IsChecked ?? false);
        FileClipboardCheck.IsEnabled = eligible;
        if (!eligible) FileClipboardCheck.IsChecked = false;
    }

    private void OnAccept(object sender, RoutedEventArgs args)
    {
        // Closes as accepted only when screen viewing is approved, even if the button was
        // triggered another way.
        if (Approved.Screen)
        {
            DialogResult = true;
        }
    }
}
