namespace EvteZa.Core;

public static class ClientDiagnostics
{
    public static Task<bool> TryExportAsync(string path, Func<bool> canExport, CancellationToken token) =>
        throw new NotImplementedException();
}
