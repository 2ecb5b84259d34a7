using EvteZa.Localization;

namespace EvteZa.Core;

/// <summary>The client's texts in its three languages, and their place in the app's resources.</summary>
public static class ClientResources
{
    public static Localizer Create(string? language) => throw new NotImplementedException();

    public static void ApplyLanguage(Localizer strings) => throw new NotImplementedException();
}
