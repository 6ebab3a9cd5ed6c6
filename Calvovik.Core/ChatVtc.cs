namespace Calvovik.Core;

/// <summary>A VTC as the server names it: its tag, its name (the tag when it has none) and its colour, if any.</summary>
public sealed record ChatVtc(string Tag, string Name, string? Color);
