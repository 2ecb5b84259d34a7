/*
 * Checks the diagnostics export against a temp file unique to each test. A successful export
 * writes a JSON report with string product and system fields, the current runtime description and
 * a recent export time. A predicate that returns false, or a token that is already canceled,
 * leaves no file. The last test reads the product, publisher and version attributes of the client
 * assembly.
 */
using System.Text.Json;
using EvteZa.Core;

namespace EvteZa.Tests;

public sealed class ClientDiagnosticsTests : IDisposable
{
    /// <summary>
    /// The GUID in the name keeps test instances apart, and Dispose deletes the file even when no
    /// export wrote it.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"evteza-diagnostics-{Guid.NewGuid():N}.json");

    public void Dispose() => File.Delete(_path);

    [Fact]
    public async Task AnExportHoldsTheProductTheSystemAndTheTime()
    {
        Assert.True(await ClientDiagnostics.TryExportAsync(_path, () => true, CancellationToken.None));

        using var report = JsonDocument.Parse(File.ReadAllText(_path));
        var root = report.RootElement;
        foreach (var field in new[] { "product", "publisher", "version", "architecture", "operatingSystem", "runtime" })
        {
            Assert.Equal(JsonValueKind.String, root.GetProperty(field).ValueKind);
        }
        Assert.Equal(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription, root.GetProperty("runtime").GetString());
        // The export time must lie within the last minute and not in the future. DateTimeOffset
        // compares instants, so the report's offset does not matter.
        Assert.InRange(root.GetProperty("exportedAt").GetDateTimeOffset(), DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task AnExportWhosePredicateTurnsFalseWritesNothing()
    {
        Assert.False(await ClientDiagnostics.TryExportAsync(_path, () => false, CancellationToken.None));
        Assert.False(File.Exists(_path));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => ClientDiagnostics.TryExportAsync(_path, () => true, new CancellationToken(true)));
        Assert.False(File.Exists(_path));
    }

    [Fact]
    public void ReadTakesTheClientProjectsAttributes()
    {
        var product = ProductInformation.Read(typeof(EvteZa.Client.RecentSessionStore).Assembly);
        Assert.Equal(("Privedor Desk", "Dorbetra Bilişim", "1.0.0"), (product.Product, product.Publisher, product.Version));
    }
}
