/*
 * Persists client-local preferences as JSON in a per-user folder and keeps per-server secrets
 * (device tokens, license keys, fixed-access preferences) encrypted with Windows DPAPI in
 * current-user scope, stored as base64 and keyed by the server's absolute URI. The settings record
 * is immutable: each With method copies the relevant map, encrypts or removes one entry and
 * returns a new record, which the caller must then Save. Get methods decrypt on demand and return
 * null for a missing, malformed or undecryptable entry instead of throwing. Fixed-access
 * preferences decrypt only with the same server and license key used to store them, because both
 * feed the entropy.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvteZa.Core;
using EvteZa.Protocol;

namespace EvteZa.Client;

internal sealed record FixedAccessPreference(string Password, Grants Grants, bool FileClipboard)
{
    /// <summary>
    /// A preference must carry a valid password and a screen grant, and FileClipboard may be set
    /// only when both Files and Clipboard are granted; e.g. Screen plus Files with FileClipboard
    /// true is rejected.
    /// </summary>
    internal bool IsValid =>
        FixedAccess.IsValidPassword(Password) && Grants is { Screen: true }
        && (!FileClipboard || Grants is { Files: true, Clipboard: true });
}

/// <summary>
/// Client-local preferences persisted to <c>%LOCALAPPDATA%\EvteZa</c>.
/// Override via <c>EVTEZA_SETTINGS_DIR</c> for portable or controlled
/// environments.
/// </summary>
internal sealed record ClientSettings
{
    /// <summary>
    /// Static initializers run in textual order, so Folder must stay above SettingsPath, which is
    /// built from it.
    /// </summary>
    private static readonly string Folder = ResolveFolder();

    private static readonly string SettingsPath = Path.Combine(Folder, "client-settings.json");

    // Support defaults to the managed FenroRix service when no valid endpoint override is set.
    private static readonly Uri DefaultSupportServer = new("https://support.example/");

    /// <summary>
    /// Exposes the resolved folder so other code can place files beside the settings file.
    /// </summary>
    internal static string ProfileFolder => Folder;

    /// <summary>
    /// Prefers a current-user absolute path for developer/portability overrides, then falls back to
    /// LocalApplicationData for the default per-user, per-machine settings location.
    /// </summary>
    private static string ResolveFolder()
    {
        var overridden = Environment.GetEnvironmentVariable("EVTEZA_SETTINGS_DIR");
        // The override is used only when it is non-blank and fully qualified; a relative value
        // such as "portable" falls back to LocalApplicationData\EvteZa.
        return string.IsNullOrWhiteSpace(overridden) || !Path.IsPathFullyQualified(overridden)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvteZa")
            : overridden;
    }

    public string? Language { get; init; }

    /// <summary>
    /// DPAPI-protected &amp; per-server device tokens. Keyed by the full server URI
    /// so a user who moves servers gets a fresh prompt instead of replaying a
    /// token the new server does not trust.
    /// </summary>
    public Dictionary<string, string>? DeviceTokens { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// DPAPI-protected &amp; per-server license keys. Same-user, per-server,
    /// and deliberately not an administrator/shared secret.
    /// </summary>
    public Dictionary<string, string>? LicenseKeys { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Encrypted post-validation fixed-access preferences per Server + License Key.</summary>
    public Dictionary<string, string>? FixedAccessPreferences { get; init; } = new(StringComparer.Ordinal);

    public static ClientSettings Load()
    {
        try
        {
            // A missing file surfaces as FileNotFoundException, an IOException, and a JSON literal
            // null deserializes to null; both cases yield default settings.
            return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath)) ?? new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors are swallowed here; any other exception still
            // reaches the caller.
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // A GUID in "N" format gives each save its own temporary name, so overlapping saves do not
        // write into the same temp file.
        var temporaryPath = Path.Combine(Folder, $"client-settings-{Guid.NewGuid():N}.tmp");
        try
        {
            // Write a temporary file first; never leave the protected-token store truncated.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this));
            // Moving with overwrite swaps the complete file into place, so readers see either the
            // old or the new contents.
            File.Move(temporaryPath, SettingsPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path no longer exists and File.Delete does not
            // throw for a missing file; after a failed write or move this removes the leftover.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// A valid endpoint override from the environment remains authoritative; otherwise clients
    /// use the configured FenroRix management service.
    /// </summary>
    internal static Uri SupportServer() =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("EVTEZA_SERVER")?.Trim(),
            UriKind.Absolute, out var @override)
        && SignalingClient.IsValidServer(@override)
            ? @override
            : DefaultSupportServer;

    public string? GetDeviceToken(Uri server)
    {
        // A null map, an absent key and an empty stored value all mean "no token".
        if (DeviceTokens is not { } tokens
            || !tokens.TryGetValue(server.AbsoluteUri, out var encoded)
            || string.IsNullOrEmpty(encoded))
        {
            return null;
        }
        try
        {
            // Device tokens use no extra entropy, unlike license keys and fixed-access
            // preferences.
            var raw = ProtectedData.Unprotect(
                Convert.FromBase64String(encoded),
                optionalEntropy: null,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception exception) when (
            exception is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    public ClientSettings WithDeviceToken(Uri server, string token)
    {
        // The map is copied because with makes a shallow copy; mutating the existing dictionary
        // would also change the original record.
        var map = new Dictionary<string, string>(DeviceTokens ?? new(), StringComparer.Ordinal);
        var raw = Encoding.UTF8.GetBytes(token);
        map[server.AbsoluteUri] = Convert.ToBase64String(
            ProtectedData.Protect(raw, optionalEntropy: null, DataProtectionScope.CurrentUser));
        return this with { DeviceTokens = map };
    }

    public string? GetLicenseKey(Uri server)
    {
        if (LicenseKeys is not { } keys
            || !keys.TryGetValue(server.AbsoluteUri, out var encoded)
            || string.IsNullOrEmpty(encoded))
        {
            return null;
        }
        try
        {
            var raw = ProtectedData.Unprotect(
                Convert.FromBase64String(encoded), LicenseEntropy(server), DataProtectionScope.CurrentUser);
            try
            {
                return Encoding.UTF8.GetString(raw);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(raw);
            }
        }
        catch (Exception exception) when (
            exception is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    public ClientSettings WithLicenseKey(Uri server, string? key)
    {
        var map = new Dictionary<string, string>(LicenseKeys ?? new(), StringComparer.Ordinal);
        // Passing null clears the stored key for this server rather than storing an empty value.
        if (key is null)
        {
            map.Remove(server.AbsoluteUri);
            return this with { LicenseKeys = map };
        }
        var raw = Encoding.UTF8.GetBytes(key);
        try
        {
            map[server.AbsoluteUri] = Convert.ToBase64String(
                ProtectedData.Protect(raw, LicenseEntropy(server), DataProtectionScope.CurrentUser));
            return this with { LicenseKeys = map };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>DPAPI entropy bound to this server.</summary>
    private static byte[] LicenseEntropy(Uri server) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(
            "FenroRix.Client.LicenseKeys|" + server.AbsoluteUri));

    public FixedAccessPreference? GetFixedAccessPreference(Uri server, string licenseKey)
    {
        // Entries are keyed by server alone, so a server holds one preference; the license key
        // only affects decryption.
        if (FixedAccessPreferences is not { } all
            || !all.TryGetValue(server.AbsoluteUri, out var encoded)
            || string.IsNullOrEmpty(encoded))
        {
            return null;
        }
        try
        {
            // If licenseKey differs from the one used when storing, the entropy differs, Unprotect
            // throws CryptographicException and the method returns null.
            var raw = ProtectedData.Unprotect(
                Convert.FromBase64String(encoded),
                FixedAccessEntropy(server, licenseKey),
                DataProtectionScope.CurrentUser);
            try
            {
                var value = JsonSerializer.Deserialize<FixedAccessPreference>(raw);
                // Validity is checked again after decryption, so a stored entry that no longer
                // passes IsValid reads as null.
                return value is not null && value.IsValid ? value : null;
            }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
        catch (Exception exception) when (
            exception is FormatException or CryptographicException
                or ArgumentException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Stores, or clears, DPAPI-protected fixed-access preferences for this desktop server/license.</summary>
    public ClientSettings WithFixedAccessPreference(
        Uri server, FixedAccessPreference? preference, string? licenseKey = null)
    {
        var all = new Dictionary<string, string>(FixedAccessPreferences ?? new(), StringComparer.Ordinal);
        if (preference is null)
        {
            all.Remove(server.AbsoluteUri);
            return this with { FixedAccessPreferences = all };
        }
        // A license key is required only when storing; clearing ignores it.
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);
        if (!preference.IsValid)
        {
            throw new ArgumentException("Invalid fixed access preferences.", nameof(preference));
        }
        var raw = JsonSerializer.SerializeToUtf8Bytes(preference);
        try
        {
            all[server.AbsoluteUri] = Convert.ToBase64String(
                ProtectedData.Protect(raw, FixedAccessEntropy(server, licenseKey),
                    DataProtectionScope.CurrentUser));
            return this with { FixedAccessPreferences = all };
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>Server and license key are both part of the DPAPI entropy binding.</summary>
    private static byte[] FixedAccessEntropy(Uri server, string licenseKey)
    {
        // Upper-casing the license key makes the binding case-insensitive for it, so "ab-12" and
        // "AB-12" produce the same entropy, while the server URI is used exactly as AbsoluteUri
        // gives it.
        var raw = Encoding.UTF8.GetBytes("FenroRix.Client.FixedAccessPreferences|"
            + server.AbsoluteUri + "|" + licenseKey.ToUpperInvariant());
        try { return SHA256.HashData(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
}
