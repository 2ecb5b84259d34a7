/*
 * Turns launch-at-logon on or off and reports its state, using one of two mechanisms. When the
 * process has a package identity it uses the StartupTask API with a fixed task id. Otherwise it
 * manages a .lnk file in the user's Startup folder through the WScript.Shell COM object. GetPaths
 * supplies the shortcut and executable paths, and ReadShortcut classifies any existing file so
 * that SetShortcut only deletes or replaces a shortcut it recognises as its own.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;

namespace EvteZa.Client;

internal static class WindowsStartup
{
    private const string ShortcutDescription = "Privedor Desk – Windows startup";
    private const string StoreStartupTaskId = "PrivedorDeskStartup";
    /// <summary>
    /// Win32 error code returned when the supplied buffer is too small.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref uint length, nint packageFullName);

    internal static async Task<bool> IsEnabledAsync()
    {
        if (HasPackageIdentity())
        {
            // Both Enabled and EnabledByPolicy count as on; every other state counts as off.
            return IsEnabled((await StartupTask.GetAsync(StoreStartupTaskId)).State);
        }

        var (shortcut, executable) = GetPaths();
        var existing = ReadShortcut(shortcut, executable);
        // A missing file gives null and therefore false, and so does a recognised shortcut whose
        // target file no longer exists.
        return existing is { IsPrivedorDeskShortcut: true, TargetExists: true };
    }

    internal static async Task<bool> SetEnabledAsync(bool enabled)
    {
        if (HasPackageIdentity())
        {
            var task = await StartupTask.GetAsync(StoreStartupTaskId);
            if (enabled)
            {
                // RequestEnableAsync returns the resulting state, so a refusal by the user or by
                // policy comes back as false.
                return IsEnabled(await task.RequestEnableAsync());
            }

            task.Disable();
            // The state is read again after Disable, so a task kept on by policy still reports
            // true.
            return IsEnabled((await StartupTask.GetAsync(StoreStartupTaskId)).State);
        }

        var (shortcut, executable) = GetPaths();
        SetShortcut(shortcut, executable, enabled);
        // On this path failures throw, so reaching here means the requested state was applied.
        return enabled;
    }

    private static bool IsEnabled(StartupTaskState state) =>
        state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;

    private static bool HasPackageIdentity()
    {
        var length = 0u;
        // With a zero length and no buffer, a packaged process reports that the buffer is too
        // small; an unpackaged one returns some other code.
        return GetCurrentPackageFullName(ref length, nint.Zero) == ErrorInsufficientBuffer;
    }

    private static void SetShortcut(string shortcut, string executable, bool enabled)
    {
        var existing = ReadShortcut(shortcut, executable);
        if (!enabled)
        {
            // A file that is not recognised is left in place when disabling.
            if (existing is { IsPrivedorDeskShortcut: true })
            {
                File.Delete(shortcut);
            }
            return;
        }

        if (existing is { IsPrivedorDeskShortcut: true, TargetExists: true })
        {
            return;
        }

        if (existing is { IsPrivedorDeskShortcut: false })
        {
            // The name is taken by a file that is not recognised, so it is neither overwritten nor
            // reused.
            throw new IOException("The Privedor Desk startup shortcut name is already in use.");
        }

        var directory = Path.GetDirectoryName(shortcut)!;
        Directory.CreateDirectory(directory);
        // The link is saved one folder above Startup and then moved in, so a half-written .lnk
        // never sits in the Startup folder. Overwrite is allowed only when a recognised shortcut
        // with a missing target already exists.
        var temporary = Path.Combine(
            Path.GetDirectoryName(directory)!,
            $".PrivedorDesk-{Guid.NewGuid():N}.lnk");
        try
        {
            WithShortcut(temporary, link =>
            {
                link.TargetPath = executable;
                link.WorkingDirectory = Path.GetDirectoryName(executable)!;
                link.Description = ShortcutDescription;
                link.Save();
                return true;
            });
            File.Move(temporary, shortcut, existing is not null);
        }
        finally
        {
            // After a successful move the temporary path is already gone, so this only removes a
            // leftover after a failure.
            File.Delete(temporary);
        }
    }

    private static (string Shortcut, string Executable) GetPaths()
    {
        var folder = Environment.GetFolderPath(
            Environment.SpecialFolder.Startup,
            Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrEmpty(folder)
            || Environment.ProcessPath is not { } executable
            || !IsPrivedorDeskExecutable(executable))
        {
            throw new InvalidOperationException("The Privedor Desk startup path is unavailable.");
        }

        // An x86 process uses its own shortcut name, so its shortcut and that of another build do
        // not collide.
        var shortcutName = RuntimeInformation.ProcessArchitecture == Architecture.X86
            ? "Privedor Desk x86.lnk"
            : "Privedor Desk.lnk";
        return (Path.Combine(folder, shortcutName), executable);
    }

    private static (bool IsPrivedorDeskShortcut, bool TargetExists)? ReadShortcut(
        string shortcut,
        string executable)
    {
        if (!File.Exists(shortcut))
        {
            return null;
        }

        return WithShortcut(shortcut, link =>
        {
            string target = link.TargetPath;
            string arguments = link.Arguments;
            string description = link.Description;
            var exists = File.Exists(target);
            // Example: a link with no arguments whose target was deleted is still recognised if
            // its description matches. It then reports TargetExists false, so IsEnabledAsync
            // returns false and enabling replaces it.
            return (
                string.IsNullOrEmpty(arguments)
                    && (string.Equals(target, executable, StringComparison.OrdinalIgnoreCase)
                        || (exists ? IsPrivedorDeskExecutable(target) : description == ShortcutDescription)),
                exists);
        });
    }

    private static bool IsPrivedorDeskExecutable(string path)
    {
        var version = FileVersionInfo.GetVersionInfo(path);
        return version.ProductName == "Privedor Desk"
            && version.OriginalFilename == "EvteZa.dll"
            && version.CompanyName == "Dorbetra Bilişim";
    }

    /// <summary>
    /// CreateShortcut opens the file at the path, or a new unsaved link if none exists. Both COM
    /// objects are released even when the action throws.
    /// </summary>
    private static T WithShortcut<T>(string path, Func<dynamic, T> action)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)
            ?? throw new InvalidOperationException("The Windows shortcut handler is unavailable.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic link = shell.CreateShortcut(path);
            try
            {
                return action(link);
            }
            finally
            {
                Marshal.FinalReleaseComObject(link);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }
}
