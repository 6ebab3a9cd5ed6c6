using Calvovik.Core;

namespace Calvovik.Core.Tests;

/// <summary>The jobs that work on this machine's own files: plugin, Steam folders, settings, addresses.</summary>
public sealed class LocalTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("calvovik-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static string MakeGame(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "bin", "win_x64"));
        File.WriteAllText(Path.Combine(folder, "bin", "win_x64", "eurotrucks2.exe"), "");
        return folder;
    }

    [Fact]
    public void Plugin_InstallsWithRightHash_RefusesWrongHashOrRunningGame_Uninstalls()
    {
        byte[] dll = [1, 2, 3];
        var bad = Assert.Throws<PluginInstallException>(() => PluginInstaller.Install(dir, dll, new string('0', 64), () => false));
        Assert.Equal(PluginInstallError.HashMismatch, bad.Error);
        var running = Assert.Throws<PluginInstallException>(() => PluginInstaller.Install(dir, dll, null, () => true));
        Assert.Equal(PluginInstallError.GameRunning, running.Error);
        Assert.Equal("core.plugin.gameRunning", running.Text.Key);
        Assert.False(File.Exists(PluginInstaller.PluginPath(dir)));

        PluginInstaller.Install(dir, dll, PluginInstaller.Sha256(dll).ToUpperInvariant(), () => false);
        Assert.Equal(PluginInstaller.Sha256(dll), PluginInstaller.InstalledSha256(dir));
        Assert.Equal(Path.Combine(dir, "bin", "win_x64", "plugins", "calvovik.dll"), PluginInstaller.PluginPath(dir));
        Assert.True(PluginInstaller.Uninstall(dir));
        Assert.Null(PluginInstaller.InstalledSha256(dir));
        Assert.False(PluginInstaller.Uninstall(dir));
    }

    [Fact]
    public void Steam_FindsGameInSecondLibrary_NormalizesSubfolder_AndMakesId64()
    {
        var steam = Path.Combine(dir, "Steam");
        var library = Path.Combine(dir, "Games");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n \"0\" {{ \"path\" \"{steam}\" }}\n \"1\" {{ \"PATH\"\t\"{library}/\" }}\n}}");
        var game = MakeGame(Path.Combine(library, "steamapps", "common", SteamLibrary.Ets2Folder));

        Assert.Equal([steam, library], SteamLibrary.LibraryPaths(steam));
        Assert.Equal(game, SteamLibrary.FindEts2(steam));
        Assert.Null(SteamLibrary.FindEts2(library + "-none"));
        Assert.Equal(game, SteamLibrary.NormalizeGameFolder(Path.Combine(game, "bin", "win_x64")));
        Assert.Null(SteamLibrary.NormalizeGameFolder(library));

        Assert.Equal("76561197960265729", SteamLibrary.SteamId64(1));
        Assert.Equal("76561202255233023", SteamLibrary.SteamId64(-1));
        Assert.Null(SteamLibrary.SteamId64(0));
        Assert.Null(SteamLibrary.SteamId64("1"));
    }

    [Theory]
    [InlineData("calvovik.example", "http://calvovik.example/", "ws://calvovik.example/ws/driver")]
    [InlineData(" wss://calvovik.example:443/x ", "https://calvovik.example/", "wss://calvovik.example/ws/driver")]
    [InlineData("ws://127.0.0.1:5080", "http://127.0.0.1:5080/", "ws://127.0.0.1:5080/ws/driver")]
    [InlineData("https://h:8443", "https://h:8443/", "wss://h:8443/ws/driver")]
    public void Address_NormalizesAndMakesDriverSocket(string input, string normal, string socket)
    {
        var uri = ServerAddress.Normalize(input);
        Assert.Equal(normal, uri.ToString());
        Assert.Equal(socket, ServerAddress.DriverSocket(uri).ToString());
    }

    [Theory]
    [InlineData("  ", "core.address.empty")]
    [InlineData("ftp://h", "core.address.scheme")]
    [InlineData("http://", "core.address.invalid")]
    public void Address_RejectsWithKey(string input, string key) =>
        Assert.Equal(key, Assert.Throws<AddressException>(() => ServerAddress.Normalize(input)).Text.Key);

    [Fact]
    public void Settings_SaveThenLoad_AndCorruptFileGivesDefaults()
    {
        var file = Path.Combine(dir, "sub", "settings.json");
        new ClientSettings { ServerUrl = "http://127.0.0.1:5080", DriverName = "Jan", AutoJoin = false, Language = "cs" }.Save(file);
        var loaded = ClientSettings.Load(file);
        Assert.Equal(("http://127.0.0.1:5080", "Jan", false, "cs", 30001),
            (loaded.ServerUrl, loaded.DriverName, loaded.AutoJoin, loaded.Language, loaded.UdpPort));
        Assert.False(File.Exists(file + ".tmp"));

        File.WriteAllText(file, "{ broken");
        Assert.Equal(ClientSettings.DefaultServerUrl, ClientSettings.Load(file).ServerUrl);
        Assert.True(ClientSettings.Load(Path.Combine(dir, "missing.json")).AutoJoin);
    }
}
