using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvteZa.Core;

/// <summary>Window chrome that WPF itself does not set.</summary>
public static class WindowAppearance
{
    private const int DwmwaUseImmersiveDarkMode = 20;

    /// <summary>
    /// Asks DWM for a dark title bar. The windows call this right after InitializeComponent,
    /// before they have a handle, so then it waits for SourceInitialized.
    /// </summary>
    public static void UseDarkCaption(Window window)
    {
        var helper = new WindowInteropHelper(window);
        if (helper.Handle != IntPtr.Zero)
        {
            Apply(helper.Handle);
            return;
        }
        window.SourceInitialized += (_, _) => Apply(helper.Handle);
    }

    private static void Apply(IntPtr handle)
    {
        var enabled = 1;
        try
        {
            // The HRESULT is ignored: Windows before 10 20H1 does not know the attribute.
            _ = DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            // No DWM: the caption keeps the system's look.
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
