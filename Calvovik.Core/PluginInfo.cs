/*
 * Immutable plugin metadata: version, SHA-256 digest text and a long size.
 */
namespace Calvovik.Core;

public sealed record PluginInfo(string Version, string Sha256, long Size);
