using System.ComponentModel;
using System.Diagnostics;
using Calvovik.Core;
using Microsoft.Win32;

namespace Calvovik.Client;

/// <summary>What the client asks of Steam and the Windows shell.</summary>
public static class Steam
{
    private const string SteamKey = @"HKEY_CURRENT_USER\Software\Valve\Steam";

    /// <summary>The signed-in Steam user's SteamID64; null while Steam isn't running.</summary>
    public static string? ActiveSteamId() => SteamLibrary.SteamId64(Registry.GetValue(SteamKey + @"\ActiveProcess", "ActiveUser", null));

    public static string? FindEts2() => Registry.GetValue(SteamKey, "SteamPath", null) is string path ? SteamLibrary.FindEts2(path) : null;

    /// <summary>Starts the game through Steam; Win32Exception when nothing handles steam:// links.</summary>
    public static void LaunchEts2() => Start("steam://rungameid/" + SteamLibrary.Ets2AppId);

    /// <summary>Opens a link or a folder; a target that nothing handles is left alone.</summary>
    public static void OpenShell(string target)
    {
        try { Start(target); }
        catch (Win32Exception) { }
    }

    private static void Start(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
}
