namespace Calvovik.Core;

/// <summary>One shipped file of an update: its path under the install folder ('/' separated), hash and size.</summary>
public sealed record UpdateFile(string Path, string Sha256, long Size);
