using System;
using System.Collections.Generic;

namespace Calvovik.Core;

// Models the update client consumes. They mirror the fields of the hosted
// update page (manifest.json).

/// <summary>
/// A version's update page (<c>manifest.json</c>): the version, the minimum
/// version an older install may bootstrap from, the publish date, the release
/// notes, and the shipped files with their hashes.
/// </summary>
public sealed record UpdateManifest(
    int Schema,
    string Product,
    string Version,
    string MinVersion,
    string Published,
    string Notes,
    IReadOnlyList<UpdateFile> Files);

/// <summary>The result of a check against the caller's installed files.</summary>
/// <param name="Manifest">The version's page.</param>
/// <param name="Version">The page's version, parsed.</param>
/// <param name="Required">
/// True when the caller's version is below the page's minimum version.
/// </param>
/// <param name="Needed">
/// The files to fetch.
/// </param>
/// <param name="DownloadBytes">The total size of <paramref name="Needed"/>.</param>
public sealed record UpdateInfo(
    UpdateManifest Manifest,
    Version Version,
    bool Required,
    IReadOnlyList<UpdateFile> Needed,
    long DownloadBytes);

/// <summary>
/// A failure of the update client. Its text is looked up under
/// <c>core.update.*</c>.
/// </summary>
public sealed class UpdateException(string code, Exception? inner = null) : Exception(code, inner), ILocalizedError
{
    /// <summary>The failure's code (the localization key suffix).</summary>
    public string Code { get; } = code;

    /// <summary>The failure's call-site text.</summary>
    public Text Text => Text.Of($"core.update.{Code}");
}
