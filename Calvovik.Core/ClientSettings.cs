using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calvovik.Core;

/// <summary>
/// The client's own settings, stored as a JSON file.
/// </summary>
public sealed class ClientSettings
{
    public const string DefaultServerUrl = "https://calvovik.example";

    public string ServerUrl { get; set; } = DefaultServerUrl;
    public string DriverName { get; set; } = "";
    public int UdpPort { get; set; } = 30001;
    public bool AutoJoin { get; set; } = true;

    /// <summary>
    /// The game folder in use; null until one was set.
    /// </summary>
    public string? GameFolder { get; set; }

    /// <summary>
    /// Which game the folder belongs to; null until one was set.
    /// </summary>
    public string? GameServer { get; set; }

    /// <summary>
    /// The version this client last updated to; null until one was set.
    /// </summary>
    public string? UpdatedTo { get; set; }

    /// <summary>
    /// Display language override; null when none was picked.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Web defaults write camelCase names and read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static ClientSettings Load(string file)
    {
        // A file holding JSON null also yields defaults. Keys missing from the file keep their
        // initializer values.
        try { return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(file), Json) ?? new ClientSettings(); }
        // A missing, unreadable or corrupt file falls back to the defaults.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new ClientSettings(); }
    }

    public void Save(string file)
    {
        var dir = Path.GetDirectoryName(file);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The new content goes to a side file first and is then moved over the target. An
        // interrupted write therefore leaves the previous file intact. The overwrite flag lets the
        // move replace an existing settings file.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, file, overwrite: true);
    }
}
