/*
 * Unit tests for the shared libraries. They cover how session grants combine and are revoked, and
 * how the localizer resolves languages and raises change events. They also cover how wire messages
 * serialize, including the fixed access code and password rules and the flags left out of the JSON
 * while false.
 */
using System.Text.Json;
using EvteZa.Localization;
using EvteZa.Protocol;
using EvteZa.Security;

namespace EvteZa.Tests;

public class SessionAuthorizationTests
{
    [Fact]
    public void EffectiveKeepsOnlyWhatBothSidesGrantAndControlNeedsScreen()
    {
        // Effective keeps a grant only when both sides give it, and drops control whenever screen
        // is not kept. In the second case both sides grant control, yet it is lost with screen.
        var all = new Grants(true, true, true, true);
        Assert.Equal(new Grants(true, false, true, false),
            SessionAuthorization.Effective(all, new Grants(true, false, true, false)));
        Assert.Equal(new Grants(false, false, false, true),
            SessionAuthorization.Effective(all, new Grants(false, true, false, true)));
    }

    [Fact]
    public void AllowsFollowsTheGrantsUntilRevoked()
    {
        var authorization = new SessionAuthorization(new Grants(true, true, true, false));
        Assert.True(authorization.Allows("input"));
        Assert.True(authorization.Allows("files"));
        Assert.False(authorization.Allows("clipboard"));
        Assert.False(authorization.Allows("clipboard-files"));
        Assert.True(authorization.Allows("chat"));
        Assert.False(authorization.Allows("unknown"));

        // After Revoke every channel is refused, chat and screen included.
        authorization.Revoke();
        Assert.False(authorization.Allows("chat"));
        Assert.False(authorization.Allows("screen"));
    }
}

public class LocalizerTests
{
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Texts = new()
    {
        ["en-US"] = new Dictionary<string, string> { ["Hello"] = "Hello" },
        ["tr-TR"] = new Dictionary<string, string> { ["Hello"] = "Merhaba" },
    };

    /// <summary>
    /// Only the primary subtag counts: tr and de_AT map to their listed cultures, while pt and null
    /// fall back to en-US.
    /// </summary>
    [Theory]
    [InlineData("tr", "tr-TR")]
    [InlineData("de_AT", "de-DE")]
    [InlineData("pt-BR", "en-US")]
    [InlineData(null, "en-US")]
    public void ResolveUsesThePrimarySubtag(string? language, string expected) =>
        Assert.Equal(expected, Localizer.Resolve(language!));

    [Fact]
    public void ChangingTheCultureRaisesBothEventsOnlyOnARealChange()
    {
        var strings = new Localizer(Texts, "en-US");
        List<string?> raised = [];
        strings.PropertyChanged += (_, args) => raised.Add(args.PropertyName);

        // Setting tr resolves to tr-TR and raises Culture and the indexer's Item[] once. Setting
        // tr-TR next is no change, so nothing more is raised.
        strings.Culture = "tr";
        strings.Culture = "tr-TR";

        Assert.Equal(["Culture", "Item[]"], raised);
        Assert.Equal("Merhaba", strings["Hello"]);
    }

    [Fact]
    public void AMissingKeyOrLanguageThrows()
    {
        // en resolves to en-US, so the first throw comes from the missing key. de resolves to
        // de-DE, which this table lacks, so even a known key throws.
        Assert.Throws<KeyNotFoundException>(() => new Localizer(Texts, "en")["Missing"]);
        Assert.Throws<KeyNotFoundException>(() => new Localizer(Texts, "de")["Hello"]);
    }
}

public class ProtocolTests
{
    [Fact]
    public void ReadOfANullPayloadThrows()
    {
        // A JSON null payload is refused with JsonException instead of giving a null record.
        var message = new WireMessage("x", "1", JsonDocument.Parse("null").RootElement);
        Assert.Throws<JsonException>(() => message.Read<Registration>());
    }

    [Fact]
    public void FixedAccessCodesAndPasswordsFollowTheirRules()
    {
        // A 16-character code of ASCII letters and digits passes. A code with a space, one a
        // character short, or one ending in a non-ASCII digit fails.
        Assert.True(FixedAccess.IsValidCode("0123456789abcDEF"));
        Assert.False(FixedAccess.IsValidCode("0123456789abcDE "));
        Assert.False(FixedAccess.IsValidCode("0123456789abcDE"));
        Assert.False(FixedAccess.IsValidCode("0123456789abcDE٣"));
        // A 13-character phrase passes; five characters, twelve spaces, a tab, or 129 characters
        // fail.
        Assert.True(FixedAccess.IsValidPassword("correct horse"));
        Assert.False(FixedAccess.IsValidPassword("short"));
        Assert.False(FixedAccess.IsValidPassword(new string(' ', 12)));
        Assert.False(FixedAccess.IsValidPassword("correct\thorse"));
        Assert.False(FixedAccess.IsValidPassword(new string('a', 129)));
    }

    [Fact]
    public void FlagsAreLeftOutOfTheJsonWhileFalse()
    {
        var grants = new Grants(true, false, false, false);
        // Under WireJson.Options, false flags and an unset end time are left out, and a true flag
        // is written in camelCase. IsPeer set to true survives a round trip.
        var plain = JsonSerializer.Serialize(new ConsentRequest("s", "t", grants), WireJson.Options);
        Assert.DoesNotContain("isPeer", plain);
        Assert.DoesNotContain("isFixedAccess", plain);
        Assert.DoesNotContain("freeSessionEndsAt",
            JsonSerializer.Serialize(new SessionUpdate("s", "pending", grants), WireJson.Options));
        var registration = JsonSerializer.Serialize(
            new Registration("123456789", "123456", DateTimeOffset.UnixEpoch, UsageAvailable: true), WireJson.Options);
        Assert.Contains("\"usageAvailable\":true", registration);
        Assert.DoesNotContain("fixedAccessAvailable", registration);
        Assert.True(JsonSerializer.Deserialize<ConsentRequest>(
            JsonSerializer.Serialize(new ConsentRequest("s", "t", grants, IsPeer: true), WireJson.Options),
            WireJson.Options)!.IsPeer);
    }

    [Fact]
    public void CustomerAccessPolicyRequiresEveryField()
    {
        // A missing revision makes deserialization throw rather than default.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<CustomerAccessPolicy>(
            """{"allowControl":true,"allowClipboard":true,"allowFiles":true}""", WireJson.Options));
        Assert.Equal(new CustomerAccessPolicy(true, false, true, 3), JsonSerializer.Deserialize<CustomerAccessPolicy>(
            """{"allowControl":true,"allowClipboard":false,"allowFiles":true,"revision":3}""", WireJson.Options));
    }
}
