/*
 * Installs the calvovik.dll plugin into the game's plugins folder and removes it again, with
 * SHA-256 helpers so callers can compare what is on disk with a candidate. Install checks the
 * bytes against an optional expected hash, refuses while the game is running, then writes a ".new"
 * file beside the target and moves it over. Its failures surface as PluginInstallException, which
 * pairs an error category with localized text.
 */
using System.Security.Cryptography;

namespace Calvovik.Core;

public sealed class PluginInstallException(PluginInstallError error, Text text, Exception? cause = null) : Exception(null, cause), ILocalizedError
{
	public PluginInstallError Error { get; } = error;
	public Text Text { get; } = text;
}

public static class PluginInstaller
{
	public const string FileName = "calvovik.dll";

	/// <summary>
	/// For example, gameDir C:\Games\ETS2 gives C:\Games\ETS2\bin\win_x64\plugins.
	/// </summary>
	public static string PluginFolder(string gameDir) =>
		Path.Combine(gameDir, "bin", "win_x64", "plugins");

	public static string PluginPath(string gameDir) =>
		Path.Combine(PluginFolder(gameDir), FileName);

	/// <summary>
	/// Null when no plugin file exists; otherwise lowercase hex of the file on disk.
	/// </summary>
	public static string? InstalledSha256(string gameDir)
	{
		var path = PluginPath(gameDir);
		if (!File.Exists(path)) return null;
		using var stream = File.OpenRead(path);
		return Convert.ToHexStringLower(SHA256.HashData(stream));
	}

	public static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

	// Replaced by a move so a crash mid-write can't leave half a dll in
	// plugins\.
	public static void Install(
		string gameDir,
		byte[] dll,
		string? expectedSha256,
		Func<bool>? checkGameRunning = null)
	{
		// A null expectedSha256 skips verification; the comparison ignores case, so uppercase hex
		// also matches.
		if (expectedSha256 is not null
			&& !string.Equals(Sha256(dll), expectedSha256, StringComparison.OrdinalIgnoreCase))
			throw new PluginInstallException(PluginInstallError.HashMismatch,
				Text.Of("core.plugin.hashMismatch"));

		// Callers may inject the check; otherwise it falls back to SteamLibrary.IsGameRunning.
		if ((checkGameRunning ?? SteamLibrary.IsGameRunning)())
			throw new PluginInstallException(PluginInstallError.GameRunning,
				Text.Of("core.plugin.gameRunning"));

		var target = PluginPath(gameDir);
		// The temporary file sits in the same folder, so the final step is a rename.
		var temp = target + ".new";

		try
		{
			Directory.CreateDirectory(PluginFolder(gameDir));
			File.WriteAllBytes(temp, dll);
			File.Move(temp, target, overwrite: true);
		}
		catch (UnauthorizedAccessException e)
		{
			// Removes the partial temporary file before rethrowing as a categorized error.
			TryDelete(temp);
			throw new PluginInstallException(PluginInstallError.NeedsAdmin,
				Text.Of("core.plugin.needsAdmin"), e);
		}
		catch (IOException e)
		{
			// Any IOException is reported under the GameRunning category, with the system message
			// passed into the text.
			TryDelete(temp);
			throw new PluginInstallException(PluginInstallError.GameRunning,
				Text.Of("core.plugin.inUse", ("error", e.Message)), e);
		}
	}

	/// <summary>
	/// Returns false when nothing was installed; delete failures propagate to the caller.
	/// </summary>
	public static bool Uninstall(string gameDir)
	{
		var path = PluginPath(gameDir);
		if (!File.Exists(path)) return false;
		File.Delete(path);
		return true;
	}

	/// <summary>
	/// Swallowing cleanup errors keeps the original install exception as the one thrown.
	/// </summary>
	static void TryDelete(string path)
	{
		try { File.Delete(path); } catch (Exception e) when(e is IOException or UnauthorizedAccessException) { }
	}
}
