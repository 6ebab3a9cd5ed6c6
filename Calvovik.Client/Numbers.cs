using Calvovik.Core;

namespace Calvovik.Client;

/// <summary>Plural forms: each counted key has <c>.one</c>, <c>.few</c> and <c>.other</c> in the catalog.</summary>
public static class Numbers
{
    /// <summary>
    /// Czech needs three forms (1, 2–4, the rest); a language with two gives its few the text of
    /// its other, so one rule serves both.
    /// </summary>
    public static Text Word(string key, int n) =>
        Text.Of(key + (n == 1 ? ".one" : n is >= 2 and <= 4 ? ".few" : ".other"), ("n", n));
}
