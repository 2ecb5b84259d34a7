using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace EvteZa.Core;

/// <summary>What the about lines show of the running client.</summary>
public sealed record ProductInformation(string Product, string Publisher, string Version, string Architecture)
{
    /// <summary>
    /// Product, publisher and version come from the assembly's attributes, which the client's project
    /// sets; the architecture is the running process's, which may differ from the machine's.
    /// </summary>
    public static ProductInformation Read(Assembly assembly)
    {
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "";
        // The build metadata after '+' (the source revision) means nothing to a reader.
        return new(
            assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "",
            assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "",
            version.Split('+')[0],
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
    }

    /// <summary>Opens the address in the default browser; false when no browser could be started.</summary>
    public static bool TryOpenWebsite(Uri address)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
