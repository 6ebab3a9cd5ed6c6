namespace Calvovik.Core;

/// <summary>
/// A catalog key with its named arguments, kept unrendered so the text can be drawn again in
/// whichever language is active when it is shown.
/// </summary>
public sealed record Text(string Key, IReadOnlyList<(string Name, object? Value)> Args)
{
    public static Text Of(string key, params (string Name, object? Value)[] args) => new(key, args);
}
