namespace EvteZa.Localization;

using System;
using System.Collections.Generic;
using System.ComponentModel;

/// <summary>
/// Runtime '<c>tekst</c>' sözlük lokalizatörü: kurulum sözlüğü alır, UI dili
/// <see cref="Culture"/> ile belirlenir ve çalışma-anı dil değişiminde bağlamaları
/// bildirir (<c>Item[]</c>). Desteklenmeyen BCP-47 etiketi desteklenen en yakın
/// dile düşer; dönüş değeri çözülen dildir.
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
