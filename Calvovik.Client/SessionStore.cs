/*
 * Keeps the sign-in token in a file named session in the app's data folder; Save writes it, Load
 * reads it back trimmed, and Clear deletes it.
 */
using System.IO;

namespace Calvovik.Client;

/// <summary>The saved sign-in token, so the next start skips the login.</summary>
public static class SessionStore
{
    private static string File => Path.Combine(AppPaths.Folder, "session");

    public static string? Load()
    {
        // A missing or unreadable file, or one holding only whitespace, gives null, which means no
        // saved sign-in.
        try { return System.IO.File.ReadAllText(File).Trim() is { Length: > 0 } token ? token : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Save(string token)
    {
        // The folder may not exist yet on the first save.
        Directory.CreateDirectory(AppPaths.Folder);
        System.IO.File.WriteAllText(File, token);
    }

    public static void Clear()
    {
        try { System.IO.File.Delete(File); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
