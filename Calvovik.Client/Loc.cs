using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calvovik.Core;

namespace Calvovik.Client;

public sealed record Language(string Code, string Name);

/// <summary>
/// The catalog: one JSON file per language in <c>catalog/</c> beside the app, key → text. Texts
/// are rendered on demand, so a change of language redraws everything (<see cref="Version"/>).
/// </summary>
public sealed partial class Loc : INotifyPropertyChanged
{
    private const string Fallback = "en";

    public static Loc Instance { get; } = new(Path.Combine(AppContext.BaseDirectory, "catalog"));

    private readonly Dictionary<string, Dictionary<string, string>> catalogs = [];

    private Loc(string folder)
    {
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
            catalogs[Path.GetFileNameWithoutExtension(file)] =
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? [];
        Languages = catalogs.Select(c => new Language(c.Key, c.Value.GetValueOrDefault("language", c.Key)))
            .OrderBy(l => l.Code, StringComparer.Ordinal).ToList();
        // Until a saved choice is set, the system's language, where the catalog has it.
        var system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Current = Languages.FirstOrDefault(l => l.Code == system) ?? Languages.First(l => l.Code == Fallback);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Rises with each change of language.</summary>
    public int Version { get; private set; }

    public Language Current { get; private set; }

    public IReadOnlyList<Language> Languages { get; }

    /// <summary>Switches to a language the catalog has; any other code is ignored.</summary>
    public void Set(string code)
    {
        if (code == Current.Code || Languages.FirstOrDefault(l => l.Code == code) is not { } language) return;
        Current = language;
        Version++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Version)));
    }

    public string T(Text text) => T(text.Key, [.. text.Args]);

    /// <summary>The key's text with its <c>{name}</c> placeholders filled; a Text argument is rendered too.</summary>
    public string T(string key, params (string Name, object? Value)[] args)
    {
        var text = Raw(Current.Code, key) ?? Raw(Fallback, key) ?? key;
        var culture = CultureInfo.GetCultureInfo(Current.Code);
        return Placeholder().Replace(text, m => args.FirstOrDefault(a => a.Name == m.Groups[1].Value) is { Name: not null } a
            ? a.Value is Text t ? T(t) : Convert.ToString(a.Value, culture) ?? ""
            : m.Value);
    }

    /// <summary>Every key under <paramref name="prefix"/> in the active language, English where it has none.</summary>
    public IReadOnlyDictionary<string, string> Texts(string prefix)
    {
        var texts = new Dictionary<string, string>();
        foreach (var code in new[] { Fallback, Current.Code })
            foreach (var (key, value) in catalogs.GetValueOrDefault(code) ?? [])
                if (key.StartsWith(prefix, StringComparison.Ordinal)) texts[key] = value;
        return texts;
    }

    private string? Raw(string code, string key) => catalogs.GetValueOrDefault(code)?.GetValueOrDefault(key);

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Placeholder();
}
