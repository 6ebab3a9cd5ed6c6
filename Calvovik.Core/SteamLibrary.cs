using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Calvovik.Core;

/// Steamworks-free: the game install and the player's identity are both
/// readable straight off disk.
public static partial class SteamLibrary
{
	public const string Ets2AppId = "227300";
	public const string Ets2Folder = "Euro Truck Simulator 2";
	public const string Ets2ProcessName = "eurotrucks2";

	const ulong IndividualBase = 76561197960265728UL;

	/// An individual account's 64-bit Steam ID is its 32-bit account number
	/// plus this base. It can never legitimately be zero, so zero doubles as
	/// "no active user".
	public static string? SteamId64(object? activeUser) => activeUser switch
	{
		int id and not 0 => (IndividualBase + unchecked((uint)id)).ToString(CultureInfo.InvariantCulture),
		_ => null,
	};

	/// Every <c>"path"</c> entry flat in libraryfolders.vdf, the Steam folder itself
	/// included. Flat rather than real VDF parsing: "path" is the only thing we
	/// need out of it.
	public static IReadOnlyList<string> LibraryPaths(string steamPath)
	{
		var paths = new List<string> { steamPath };
		var vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
		if (File.Exists(vdf))
			paths.AddRange(PathEntry().Matches(File.ReadAllText(vdf))
				.Select(m => m.Groups[1].Value.Replace("\\\\", @"\")));
		// Full paths with the trailing separator trimmed make "C:\Steam\" and "c:\steam" collapse
		// into one entry. The Steam folder keeps first place.
		return paths.Select(p => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	public static string? FindEts2(string steamPath) =>
		LibraryPaths(steamPath)
			.Select(lib => Path.Combine(lib, "steamapps", "common", Ets2Folder))
			.FirstOrDefault(IsEts2Folder);

	public static bool IsEts2Folder(string? dir) =>
		!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "bin", "win_x64", "eurotrucks2.exe"));

	/// Either the game folder itself or anything inside it. Snapping up to the
	/// nearest ETS2 folder means a selection anywhere inside it resolves.
	public static string? NormalizeGameFolder(string? picked)
	{
		// Walks up one parent at a time and stops at the root, where GetDirectoryName returns
		// null.
		for (var dir = picked; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
			if (IsEts2Folder(dir)) return Path.GetFullPath(dir);
		return null;
	}

	/// Whether ETS2 is open right now. The launcher refuses to install or
	/// remove the plugin until the player has closed the game.
	public static bool IsGameRunning()
	{
		var processes = Process.GetProcessesByName(Ets2ProcessName);
		// Each handle is released; the array length still gives the count afterwards.
		foreach (var process in processes) process.Dispose();
		return processes.Length > 0;
	}

	[GeneratedRegex(@"""path""\s+""([^""]+)""", RegexOptions.IgnoreCase)]
	private static partial Regex PathEntry();
}
