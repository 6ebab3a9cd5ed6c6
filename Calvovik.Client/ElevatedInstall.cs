using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Calvovik.Core;

namespace Calvovik.Client;

/// <summary>
/// The plugin install for a game folder that only an administrator may write: this same exe,
/// run elevated with <c>--install-plugin &lt;file&gt; &lt;gameFolder&gt;</c> (see App.Main).
/// </summary>
public static class ElevatedInstall
{
    /// <returns>Null on success, else what went wrong.</returns>
    public static async Task<Text?> RunAsync(byte[] bytes, string gameFolder)
    {
        var file = Path.Combine(Path.GetTempPath(), $"calvovik-{Guid.NewGuid():N}.dll");
        await File.WriteAllBytesAsync(file, bytes);
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            start.ArgumentList.Add("--install-plugin");
            start.ArgumentList.Add(file);
            start.ArgumentList.Add(gameFolder);
            using var process = Process.Start(start)!;
            await process.WaitForExitAsync();
            return process.ExitCode == 0 ? null : Text.Of("client.log.elevatedFailed");
        }
        catch (Win32Exception)
        {
            // The driver said no to the elevation prompt.
            return Text.Of("client.log.elevationDeclined");
        }
        finally
        {
            File.Delete(file);
        }
    }
}
