using System.IO;

namespace Calvovik.Client;

/// <summary>Where the client keeps its files.</summary>
public static class AppPaths
{
    /// <summary>The user's own data folder for the app; it outlives updates of the app's folder.</summary>
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALVOVIK");

    public static string Settings => Path.Combine(Folder, "settings.json");

    /// <summary>The plugin shipped beside the app; it may be absent.</summary>
    public static string BundledPlugin => Path.Combine(AppContext.BaseDirectory, "plugin", "calvovik.dll");
}
