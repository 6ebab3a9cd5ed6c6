namespace Calvovik.Core;

/// <summary>
/// One other member of the convoy: the name and the VTC's tag, name and colour, or
/// <c>null</c> when the member isn't in one.
/// </summary>
public sealed record ConvoyMember(string Name, ChatVtc? Vtc);
