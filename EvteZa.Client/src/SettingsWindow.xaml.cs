/*
 * Code-behind for a settings window that shows product details and manages three things: a
 * fixed-access preference (a password plus grants), the run-at-startup option and a diagnostics
 * export. The owner passes in two delegates. One is asked whether diagnostics may be exported. The
 * other applies or clears a fixed-access preference and returns a resource key to show as status.
 * The owner later pushes fresh state back through RefreshFixedAccess and RefreshDiagnosticsAccess,
 * and RefreshFixedPermissionChoices keeps the dependent grant checkboxes consistent after every
 * change.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using EvteZa.Core;
using EvteZa.Protocol;
using Microsoft.Win32;

namespace EvteZa.Client;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Asked before, during and after an export; a false result blocks a new export or cancels one
    /// that is running.
    /// </summary>
    private readonly Func<bool> _canExportDiagnostics;
    /// <summary>
    /// Receives the new preference, or null when fixed access is being turned off, and returns a
    /// resource key for the status line.
    /// </summary>
    private readonly Func<FixedAccessPreference, Task<string>> _changeFixedAccess;
    /// <summary>
    /// Non-null only while an export runs, so it serves both as the guard against a second export
    /// and as the handle used to cancel it.
    /// </summary>
    private CancellationTokenSource? _diagnosticsExport;
    /// <summary>
    /// True only when the last RefreshFixedAccess call reported the feature as both available and
    /// changeable; the enable and disable handlers do nothing otherwise.
    /// </summary>
    private bool _canChangeFixedAccess;
    /// <summary>
    /// Last startup state reported by WindowsStartup; the checkbox is reset to it after every
    /// change attempt.
    /// </summary>
    private bool _startupEnabled;

    internal SettingsWindow(
        Func<bool> canExportDiagnostics,
        Func<FixedAccessPreference, Task<string>> changeFixedAccess)
    {
        _canExportDiagnostics = canExportDiagnostics;
        _changeFixedAccess = changeFixedAccess;
        InitializeComponent();
        WindowAppearance.UseDarkCaption(this);

        ProductInformation product = ProductInformation.Read(Assembly.GetExecutingAssembly());
        ProductText.Text = product.Product;
        PublisherText.Text = product.Publisher;
        VersionText.Text = product.Version;
        ArchitectureText.Text = product.Architecture;
        // Control depends on Screen and file clipboard depends on Files plus Clipboard, so these
        // three boxes re-run the dependency check whenever they change.
        FixedScreenCheck.Checked += OnFixedPermissionChanged;
        FixedScreenCheck.Unchecked += OnFixedPermissionChanged;
        FixedFilesCheck.Checked += OnFixedPermissionChanged;
        FixedFilesCheck.Unchecked += OnFixedPermissionChanged;
        FixedClipboardCheck.Checked += OnFixedPermissionChanged;
        FixedClipboardCheck.Unchecked += OnFixedPermissionChanged;
        RefreshFixedPermissionChoices();
        RefreshDiagnosticsAccess();
        // Stays disabled until LoadStartupPreference has read the real state, so it cannot be
        // toggled from a wrong starting value.
        StartupCheckBox.IsEnabled = false;
        Loaded += LoadStartupPreference;
    }

    private async void LoadStartupPreference(object sender, RoutedEventArgs args)
    {
        _startupEnabled = await WindowsStartup.IsEnabledAsync();
        StartupCheckBox.IsChecked = _startupEnabled;
        StartupCheckBox.IsEnabled = true;
    }

    /// <summary>
    /// Fixed access counts as active only when it is available, the code passes IsValidCode and an
    /// approval is given. In that case the code panel replaces the setup form and the checkboxes
    /// mirror the approved grants; for example, an approval with only Screen leaves just Screen
    /// checked and locks the permission boxes.
    /// </summary>
    internal void RefreshFixedAccess(
        bool available,
        bool canChange,
        string code,
        (Grants Grants, bool FileClipboard)? approval)
    {
        _canChangeFixedAccess = available && canChange;
        FixedAccessCard.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        bool active = available
            && FixedAccess.IsValidCode(code)
            && approval.HasValue;
        // Read before the box is overwritten, so that only a change from active to inactive resets
        // the checkboxes, and a user's unsaved choices survive a refresh that never showed a code.
        bool hadCode = FixedAccessCodeBox.Text.Length > 0;
        FixedAccessCodeBox.Text = active ? code : "";
        FixedAccessSetup.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        FixedAccessCodePanel.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        FixedAccessSetup.IsEnabled = _canChangeFixedAccess;
        FixedPermissions.IsEnabled = _canChangeFixedAccess && !active;
        FixedAccessDisableButton.IsEnabled = _canChangeFixedAccess;
        FixedAccessCopyButton.IsEnabled = active;
        if (active && approval.HasValue)
        {
            (Grants grants, bool fileClipboard) = approval.Value;
            FixedScreenCheck.IsChecked = grants.Screen;
            FixedControlCheck.IsChecked = grants.Control;
            FixedFilesCheck.IsChecked = grants.Files;
            FixedClipboardCheck.IsChecked = grants.Clipboard;
            FixedFileClipboardCheck.IsChecked = fileClipboard;
        }
        else if (hadCode)
        {
            FixedScreenCheck.IsChecked = false;
            FixedControlCheck.IsChecked = false;
            FixedFilesCheck.IsChecked = false;
            FixedClipboardCheck.IsChecked = false;
            FixedFileClipboardCheck.IsChecked = false;
        }

        // The password fields are wiped whenever the setup form is not needed, either because the
        // feature is gone or because access is already active.
        if (!available || active)
            ClearFixedAccessSetup();
        // Runs last so that the dependency rules still hold after the boxes have been set from an
        // approval.
        RefreshFixedPermissionChoices();
    }

    private void OnFixedPermissionChanged(object sender, RoutedEventArgs args) =>
        RefreshFixedPermissionChoices();

    /// <summary>
    /// A disabled option is also unchecked, so Control without Screen, or file clipboard without
    /// both Files and Clipboard, can never reach a new preference.
    /// </summary>
    private void RefreshFixedPermissionChoices()
    {
        bool screen = FixedScreenCheck.IsChecked == true;
        FixedControlCheck.IsEnabled = screen;
        if (!screen)
            FixedControlCheck.IsChecked = false;

        bool canSelectFileClipboard = FixedFilesCheck.IsChecked == true
            && FixedClipboardCheck.IsChecked == true;
        FixedFileClipboardCheck.IsEnabled = canSelectFileClipboard;
        if (!canSelectFileClipboard)
            FixedFileClipboardCheck.IsChecked = false;
    }

    /// <summary>
    /// The checks run in a fixed order and stop at the first failure, showing a status and focusing
    /// the control at fault: screen grant, password validity, an ordinal (case-sensitive) match
    /// with the confirmation, then the opt-in box.
    /// </summary>
    private async void OnEnableFixedAccess(object sender, RoutedEventArgs args)
    {
        if (!_canChangeFixedAccess)
            return;

        Grants grants = new(
            FixedScreenCheck.IsChecked == true,
            FixedControlCheck.IsChecked == true,
            FixedFilesCheck.IsChecked == true,
            FixedClipboardCheck.IsChecked == true);
        string password = FixedPasswordBox.Password;
        if (!grants.Screen)
        {
            ShowFixedAccessStatus("FixedAccessScreenRequired");
            FixedScreenCheck.Focus();
            return;
        }
        if (!FixedAccess.IsValidPassword(password))
        {
            ShowFixedAccessStatus("FixedAccessPasswordInvalid");
            FixedPasswordBox.Focus();
            return;
        }
        if (!string.Equals(
            password,
            FixedConfirmPasswordBox.Password,
            StringComparison.Ordinal))
        {
            ShowFixedAccessStatus("FixedAccessPasswordsDiffer");
            FixedConfirmPasswordBox.Focus();
            return;
        }
        if (FixedAccessOptInCheck.IsChecked != true)
        {
            ShowFixedAccessStatus("FixedAccessOptInRequired");
            FixedAccessOptInCheck.Focus();
            return;
        }

        // Clears the password boxes before awaiting the delegate, so the password does not stay in
        // the form while the change runs or after it fails.
        ClearFixedAccessSetup();
        ShowFixedAccessStatus(await _changeFixedAccess(
            new FixedAccessPreference(
                password,
                grants,
                FixedFileClipboardCheck.IsChecked == true)));
    }

    private async void OnDisableFixedAccess(object sender, RoutedEventArgs args)
    {
        // null is how a disable request is signalled through the non-nullable parameter.
        if (_canChangeFixedAccess)
            ShowFixedAccessStatus(await _changeFixedAccess(null!));
    }

    private void OnCopyFixedAccessCode(object sender, RoutedEventArgs args)
    {
        string code = FixedAccessCodeBox.Text;
        // Uses the same validity rule as RefreshFixedAccess, so an empty or malformed box is never
        // copied.
        if (!FixedAccess.IsValidCode(code))
            return;
        try
        {
            // Clipboard access can fail with an ExternalException (for example, when another
            // process holds the clipboard); that case shows the ClipboardError status.
            Clipboard.SetText(code);
            ShowFixedAccessStatus("FixedAccessCodeCopied");
        }
        catch (ExternalException)
        {
            ShowFixedAccessStatus("ClipboardError");
        }
    }

    private void ShowFixedAccessStatus(string key)
    {
        // Binds by resource reference, so the text is looked up through the window's resources and
        // follows changes to them.
        FixedAccessStatus.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, key);
        FixedAccessStatus.Visibility = Visibility.Visible;
    }

    private void ClearFixedAccessSetup()
    {
        FixedPasswordBox.Clear();
        FixedConfirmPasswordBox.Clear();
        FixedAccessOptInCheck.IsChecked = false;
    }

    private async void OnStartupChanged(object sender, RoutedEventArgs args)
    {
        bool requested = StartupCheckBox.IsChecked == true;
        StartupCheckBox.IsEnabled = false;
        try
        {
            // The helper returns the state that actually took effect, so a mismatch with the
            // request shows the status line even when nothing was thrown.
            _startupEnabled = await WindowsStartup.SetEnabledAsync(requested);
            StartupStatus.Visibility = _startupEnabled == requested
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        catch (Exception exception) when (IsStartupError(exception))
        {
            StartupStatus.Visibility = Visibility.Visible;
        }
        finally
        {
            // Always resets the box to the known state, so a failed change visibly reverts.
            StartupCheckBox.IsChecked = _startupEnabled;
            StartupCheckBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Only these exception types count as expected startup failures; any other exception leaves
    /// the async void handler unhandled.
    /// </summary>
    private static bool IsStartupError(Exception exception) =>
        exception is COMException or IOException or UnauthorizedAccessException
            or System.Security.SecurityException or InvalidOperationException;

    /// <summary>
    /// If exporting becomes disallowed while an export runs, the export is cancelled and the
    /// blocked status is shown.
    /// </summary>
    internal void RefreshDiagnosticsAccess()
    {
        bool available = _canExportDiagnostics();
        DiagnosticsButton.IsEnabled = available && _diagnosticsExport is null;
        if (available) return;
        _diagnosticsExport?.Cancel();
        ShowDiagnosticsStatus("DiagnosticsBlocked");
    }

    protected override void OnClosed(EventArgs e)
    {
        _diagnosticsExport?.Cancel();
        ClearFixedAccessSetup();
        base.OnClosed(e);
    }

    private async void OnDiagnosticsSave(object sender, RoutedEventArgs args)
    {
        // Guards against re-entry and against starting when exporting is not allowed.
        if (_diagnosticsExport is not null || !_canExportDiagnostics()) return;
        // Disposed when the method returns, after the finally block has already cleared the field
        // that points to it.
        using var export = new CancellationTokenSource();
        try
        {
            _diagnosticsExport = export;
            DiagnosticsButton.IsEnabled = false;
            DiagnosticsStatus.Visibility = Visibility.Collapsed;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = (string)FindResource("DiagnosticsSave"),
                FileName = "Privedor-Desk-Diagnostics.json",
                DefaultExt = ".json",
                Filter = "JSON (*.json)|*.json",
                AddExtension = true,
                OverwritePrompt = true
            };
            // A dismissed dialog returns without a status; the finally block still re-enables the
            // button.
            if (dialog.ShowDialog(this) != true) return;
            // The window may close, or permission may be withdrawn, while the modal dialog is
            // open, so both are checked again afterward.
            export.Token.ThrowIfCancellationRequested();
            if (!_canExportDiagnostics())
            {
                ShowDiagnosticsStatus("DiagnosticsBlocked");
                return;
            }
            ShowDiagnosticsStatus("DiagnosticsCollecting");
            // Receives the permission delegate and the token so that collection can stop part way
            // through.
            bool saved = await ClientDiagnostics.TryExportAsync(
                dialog.FileName,
                _canExportDiagnostics,
                export.Token);
            ShowDiagnosticsStatus(saved ? "DiagnosticsSaved" : "DiagnosticsBlocked");
        }
        catch (OperationCanceledException) when (export.IsCancellationRequested)
        {
            // Only a cancellation from this export's own token is reported as blocked.
            ShowDiagnosticsStatus("DiagnosticsBlocked");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or TimeoutException
            or System.Security.SecurityException or ArgumentException
            or InvalidOperationException)
        {
            ShowDiagnosticsStatus("DiagnosticsError");
        }
        finally
        {
            _diagnosticsExport = null;
            // Skipped once the window is closed.
            if (IsVisible) RefreshDiagnosticsAccess();
        }
    }

    private void ShowDiagnosticsStatus(string key)
    {
        DiagnosticsStatus.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, key);
        DiagnosticsStatus.Visibility = Visibility.Visible;
    }

    private void OnWebsiteNavigate(object sender, RequestNavigateEventArgs args)
    {
        // Marking the event handled stops the default navigation; when TryOpenWebsite reports
        // failure, the error text is shown.
        args.Handled = true;
        WebsiteOpenError.Visibility = ProductInformation.TryOpenWebsite(args.Uri)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}
