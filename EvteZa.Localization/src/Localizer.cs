namespace EvteZa.Localization;

using System;
using System.Collections.Generic;
using System.ComponentModel;

/// <summary>
/// Run-time text dictionary localizer: it takes the texts when constructed, <see cref="Culture"/>
/// sets the UI language, and a language change at run time notifies bindings (<c>Item[]</c>). An
/// unsupported BCP-47 tag falls back to the nearest supported language, which
/// <see cref="Resolve"/> returns.
/// </summary>
public sealed class Localizer(
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> texts,
    string? language = null) : INotifyPropertyChanged
{
    private readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> _texts = texts;
    private string _culture = Resolve(language ?? System.Globalization.CultureInfo.CurrentUICulture.Name);

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Culture
    {
        get => _culture;
        set
        {
            var resolved = Resolve(value);
            // Setting "tr" while on "tr-TR" resolves to the same value and raises no events.
            if (_culture == resolved) return;
            _culture = resolved;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
            // "Item[]" tells indexer bindings that every translated text may have changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    /// <summary>
    /// A missing language or key throws KeyNotFoundException.
    /// </summary>
    public string this[string key] => _texts[_culture][key];

    /// <summary>
    /// Only the primary subtag counts, so "de_AT" gives "de-DE" and "pt-BR" falls back to "en-US".
    /// A null value also gives "en-US", because the null-conditional makes the switch input null.
    /// </summary>
    public static string Resolve(string language) => language?.Trim().Split('-', '_')[0].ToLowerInvariant() switch
    {
        "tr" => "tr-TR",
        "de" => "de-DE",
        _ => "en-US",
    };
}
