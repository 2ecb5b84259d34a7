using System.Reflection;

namespace EvteZa.Core;

/// <summary>What the about lines show of the running client.</summary>
public sealed record ProductInformation(string Product, string Publisher, string Version, string Architecture)
{
    public static ProductInformation Read(Assembly assembly) => throw new NotImplementedException();

    public static bool TryOpenWebsite(Uri address) => throw new NotImplementedException();
}
