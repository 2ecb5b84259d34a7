// Stand-in for the screen device: screen capture, video encoding, rendering on the viewer and input
// injection are not part of this build. It is compiled into EvteZa.Core and keeps the state a real
// device would act on, so the session logic above it runs for real.
namespace EvteZa.Core;

/// <summary>
/// The shared side's screen device: lists the monitors and starts, pauses and stops capture with the
/// chosen monitor, quality and scale; input is applied only while InputEnabled is set.
/// </summary>
internal sealed class ScreenDevice
{
    /// <summary>Extra info that input injection stamps on each forwarded input event.</summary>
    internal const nint ForwardedInputMarker = 0x45565A41;

    internal IReadOnlyList<RemoteMonitor> Monitors { get; } = [new("primary", "Display 1")];
    internal bool Capturing { get; private set; }
    internal bool Paused { get; set; }
    internal string Monitor { get; set; } = "primary";
    internal string Quality { get; set; } = "balanced";
    internal string Scale { get; set; } = "fit";
    internal bool InputEnabled { get; set; }

    internal void Start() => Capturing = true;

    internal void Stop()
    {
        Capturing = false;
        InputEnabled = false;
    }
}
