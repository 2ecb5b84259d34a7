/*
 * Intersects requested and approved grants in Effective; an instance then answers feature checks
 * from its stored grants until Revoke sets a flag that denies every feature.
 */
using EvteZa.Protocol;

namespace EvteZa.Security;

/// <summary>Effective authorisation = requested ∩ approved, revocable mid-session.</summary>
public sealed class SessionAuthorization {
    private Grants _grants;
    private int _revoked;
    public SessionAuthorization(Grants grants) => _grants = grants;
    public static Grants Effective(Grants requested, Grants approved) {
        var screen = requested.Screen && approved.Screen;
        // Control survives only if screen does, so approved control without screen yields none.
        return new(screen, screen && requested.Control && approved.Control,
                   requested.Files && approved.Files, requested.Clipboard && approved.Clipboard);
    }
    /// <summary>
    /// Any unknown name returns false, and "chat" passes unless revoked.
    /// </summary>
    public bool Allows(string feature) => System.Threading.Volatile.Read(ref _revoked) == 0 && feature switch {
        "screen" => _grants.Screen,
        "input" => _grants.Screen && _grants.Control,
        "files" => _grants.Files,
        "clipboard" => _grants.Clipboard,
        "clipboard-files" => _grants.Files && _grants.Clipboard,
        "chat" => true,
        _ => false,
    };
    /// <summary>
    /// Revocation is one-way, since nothing resets the flag to 0.
    /// </summary>
    public void Revoke() => System.Threading.Interlocked.Exchange(ref _revoked, 1);
}
