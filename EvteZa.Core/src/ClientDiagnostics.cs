using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace EvteZa.Core;

/// <summary>The diagnostics file that the settings window saves for support.</summary>
public static class ClientDiagnostics
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Writes the client's product information, the OS, the runtime and the time of export as JSON.
    /// Returns false and writes nothing when canExport turns false before the file is written.
    /// </summary>
    public static async Task<bool> TryExportAsync(string path, Func<bool> canExport, CancellationToken token)
    {
        var product = ProductInformation.Read(Assembly.GetEntryAssembly() ?? typeof(ClientDiagnostics).Assembly);
        var report = JsonSerializer.SerializeToUtf8Bytes(new
        {
            product.Product,
            product.Publisher,
            product.Version,
            product.Architecture,
            OperatingSystem = RuntimeInformation.OSDescription,
            Runtime = RuntimeInformation.FrameworkDescription,
            ExportedAt = DateTimeOffset.UtcNow,
        }, Options);
        token.ThrowIfCancellationRequested();
        // A session may have started while the report was collected; then nothing leaves the device.
        if (!canExport())
        {
            return false;
        }
        await File.WriteAllBytesAsync(path, report, token);
        return true;
    }
}
