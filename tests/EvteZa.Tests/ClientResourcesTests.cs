/*
 * Cross-checks the client's localized texts against the keys it uses. KeysInUse gathers every
 * DynamicResource key from the client's XAML plus the keys listed in a shared text file. Every
 * supported language must give a non-blank text for each of those keys, and an unknown language
 * falls back to en-US. The embedded JSON must hold the same keys in every language, each with
 * exactly the placeholders its callers fill.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using EvteZa.Core;

namespace EvteZa.Tests;

public class ClientResourcesTests
{
    /// <summary>The keys whose callers fill placeholders, and how many (../shared/resource-keys.txt).</summary>
    private static readonly Dictionary<string, int> Formats = new()
    {
        ["PinRemaining"] = 1, ["ChatLine"] = 2, ["TransferEntry"] = 4, ["LicenseSessionDurationFormat"] = 1,
        ["PeerDevice"] = 1, ["RequestedBy"] = 1, ["PeerRequestedBy"] = 1, ["ConnectedTechnician"] = 1, ["Requester"] = 1,
    };

    /// <summary>Every DynamicResource key in the client's XAML and every key the code looks up.</summary>
    private static HashSet<string> KeysInUse()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until the solution file appears; reaching the file
        // system root throws instead of looping.
        while (!File.Exists(Path.Combine(root.FullName, "EvteZa.slnx")))
        {
            root = root.Parent ?? throw new DirectoryNotFoundException("EvteZa.slnx not found above the test output.");
        }
        var keys = Directory.GetFiles(Path.Combine(root.FullName, "EvteZa.Client", "src"), "*.xaml")
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"\{DynamicResource (\w+)\}"))
            .Select(match => match.Groups[1].Value)
            .Concat(File.ReadLines(Path.Combine(root.FullName, "..", "shared", "resource-keys.txt"))
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith('#')))
            .ToHashSet();
        // These three names are taken out of the set, so no text is required for them.
        keys.ExceptWith(["Active", "Secondary", "AccentInk"]);
        // Guards against a scan that finds too little, which would let the later checks pass with
        // nothing to check.
        Assert.Contains("PeerSubmit", keys);
        Assert.Contains("PinRemaining", keys);
        return keys;
    }

    [Theory]
    [InlineData("en-US", "en-US")]
    [InlineData("tr-TR", "tr-TR")]
    [InlineData("de-DE", "de-DE")]
    [InlineData("xx-YY", "en-US")]
    public void CreateGivesATextForEveryKeyInUse(string language, string culture)
    {
        var strings = ClientResources.Create(language);
        Assert.Equal(culture, strings.Culture);
        var missing = KeysInUse().Where(key => string.IsNullOrWhiteSpace(Text(strings, key))).ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void TheLanguagesHoldTheSameKeysAndTheirCallersPlaceholders()
    {
        using var stream = typeof(ClientResources).Assembly.GetManifestResourceStream("ClientTexts.json")!;
        var texts = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
        Assert.Equal(["de-DE", "en-US", "tr-TR"], texts.Keys.Order());
        var english = texts["en-US"].Keys.Order().ToList();
        foreach (var (language, entries) in texts)
        {
            Assert.Equal(english, entries.Keys.Order());
            foreach (var (key, text) in entries)
            {
                // Keys not in Formats expect no placeholders. TransferEntry expects indices 0 to
                // 3, and the regex counts {0}, {1:N0} or {2,5} once each by index, so a text that
                // repeats {0} still matches.
                var expected = Enumerable.Range(0, Formats.GetValueOrDefault(key)).ToList();
                var found = Regex.Matches(text, @"\{(\d+)[,:}]").Select(match => int.Parse(match.Groups[1].Value))
                    .Distinct().Order().ToList();
                Assert.True(expected.SequenceEqual(found), $"{language} {key}: {text}");
                // A stray brace would make string.Format throw where the text is shown.
                _ = string.Format(text, "a", "b", 1L, 2L);
            }
        }
    }

    /// <summary>
    /// The localizer's indexer throws KeyNotFoundException for an unknown key, so this returns null
    /// and the caller lists the key as missing instead of stopping at the first one.
    /// </summary>
    private static string? Text(EvteZa.Localization.Localizer strings, string key)
    {
        try
        {
            return strings[key];
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }
}
