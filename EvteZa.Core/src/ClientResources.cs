using System.Text.Json;
using System.Windows;
using EvteZa.Localization;

namespace EvteZa.Core;

/// <summary>The client's texts in its three languages, and their place in the app's resources.</summary>
public static class ClientResources
{
    /// <summary>Language, then key, then text, read once from the embedded ClientTexts.json.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> Texts = new(() =>
    {
        using var stream = typeof(ClientResources).Assembly.GetManifestResourceStream("ClientTexts.json")
            ?? throw new InvalidOperationException("ClientTexts.json is not embedded.");
        return JsonSerializer.Deserialize<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>>(stream)!;
    });

    public static Localizer Create(string? language) => new(Texts.Value, language);

    /// <summary>
    /// Writes the texts of the current language under their keys, so DynamicResource and
    /// SetResourceReference pick up the change; every language holds the same keys, so each call
    /// replaces all of the last one's texts.
    /// </summary>
    public static void ApplyLanguage(Localizer strings)
    {
        var resources = Application.Current.Resources;
        foreach (var (key, text) in Texts.Value[strings.Culture])
        {
            resources[key] = text;
        }
    }
}
