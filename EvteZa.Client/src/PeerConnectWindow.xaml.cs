/*
 * Runs a modal connect dialog in one of two modes: a 9-digit connection ID with a 6-digit PIN, or
 * a fixed-access code with a password. OnSubmit builds the grants, then checks the active mode's
 * fields in order. The first failure shows a localized message and focuses that field. On success
 * it sets Request and DialogResult, so callers read Request after ShowDialog returns true, and
 * Fixed tells which pair Target and Pin hold.
 */
using EvteZa.Core;
using EvteZa.Localization;
using EvteZa.Protocol;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EvteZa.Client;

/// <summary>
/// Collects a temporary or fixed-access target identity plus requested grants.
/// The entered PIN/password is cleared when the mode changes or the window closes.
/// </summary>
public partial class PeerConnectWindow : Window
{
    private readonly string _localConnectionId;

    internal PeerConnectWindow(string localConnectionId, bool fixedAccessAvailable)
    {
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);
        this._localConnectionId = localConnectionId;
        FixedAccessModeCheck.Visibility = fixedAccessAvailable ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => PeerConnectionIdBox.Focus();
        // Clear the entered secrets explicitly when the window closes.
        Closed += (_, _) => ClearPasswords();
    }

    internal (string Target, string Pin, Grants Grants, bool Fixed)? Request { get; private set; }

    private void OnChangeMode(object sender, RoutedEventArgs args)
    {
        bool fixedMode = FixedAccessModeCheck.IsChecked == true;
        // Both password boxes are emptied on every mode switch, so a secret typed in one mode
        // never carries into the other.
        ClearPasswords();
        AttendedFields.Visibility = fixedMode ? Visibility.Collapsed : Visibility.Visible;
        FixedFields.Visibility = fixedMode ? Visibility.Visible : Visibility.Collapsed;
        PeerFormError.Visibility = Visibility.Collapsed;
        (fixedMode ? PeerFixedCodeBox : PeerConnectionIdBox).Focus();
    }

    private void ClearPasswords()
    {
        PeerPinBox.Clear();
        PeerFixedPasswordBox.Clear();
    }

    private void OnSubmit(object sender, RoutedEventArgs args)
    {
        bool fileClipboard = RequestFileClipboardBox.IsChecked == true;
        // The first argument is always true, the second follows the control box, and the single
        // file/clipboard box sets both the third and the fourth.
        var grants = new Grants(true, RequestControlBox.IsChecked == true, fileClipboard, fileClipboard);
        if (FixedAccessModeCheck.IsChecked == true)
        {
            SubmitFixedAccess(grants);
            return;
        }
        SubmitTemporaryPin(grants);
    }

    private void SubmitTemporaryPin(Grants grants)
    {
        // All whitespace is removed, not only trimmed, so "123 456 789" becomes "123456789" before
        // the length check and the self-connection check.
        string target = new(PeerConnectionIdBox.Text.Where(character => !char.IsWhiteSpace(character)).ToArray());
        string pin = PeerPinBox.Password;
        if (target.Length != 9 || !target.All(char.IsAsciiDigit))
        {
            ShowError("PeerIdInvalid", PeerConnectionIdBox);
            return;
        }
        if (target == _localConnectionId)
        {
            ShowError("PeerSelfConnection", PeerConnectionIdBox);
            return;
        }
        if (pin.Length != 6 || !pin.All(char.IsAsciiDigit))
        {
            ShowError("PeerPinInvalid", PeerPinBox);
            return;
        }

        Request = (target, pin, grants, false);
        // Setting DialogResult closes the modal window. The Closed handler then clears the boxes,
        // but the PIN already copied into Request is kept.
        DialogResult = true;
    }

    private void SubmitFixedAccess(Grants grants)
    {
        // " ab12 " is checked as "AB12", while the password is taken exactly as typed.
        string code = PeerFixedCodeBox.Text.Trim().ToUpperInvariant();
        string password = PeerFixedPasswordBox.Password;
        // Only the syntax is checked locally. Whether the code or password is
        // correct remains the Broker's decision.
        if (!FixedAccess.IsValidCode(code))
        {
            ShowError("FixedAccessCodeInvalid", PeerFixedCodeBox);
            return;
        }
        if (!FixedAccess.IsValidPassword(password))
        {
            ShowError("FixedAccessPasswordInvalid", PeerFixedPasswordBox);
            return;
        }
        Request = (code, password, grants, true);
        DialogResult = true;
    }

    private void ShowError(string key, Control field)
    {
        // A resource reference, not a copied string, so the message follows the current
        // localization dictionary.
        PeerFormError.SetResourceReference(TextBlock.TextProperty, key);
        PeerFormError.Visibility = Visibility.Visible;
        field.Focus();
    }
}
