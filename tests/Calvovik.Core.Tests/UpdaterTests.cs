using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calvovik.Core;

namespace Calvovik.Core.Tests;

public sealed class UpdaterTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("calvovik-up-").FullName;
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly Dictionary<string, byte[]> served = [];
    public void Dispose() { key.Dispose(); Directory.Delete(dir, true); }

    /// <summary>Serves what the test put in <see cref="served"/> by path, 404 otherwise.</summary>
    sealed class Files(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath.TrimStart('/'), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    void Publish(string version, params (string Path, string Body)[] files)
    {
        var list = files.Select(f =>
        {
            var bytes = Encoding.UTF8.GetBytes(f.Body);
            var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
            served["api/client/files/" + sha] = bytes;
            return new { path = f.Path, sha256 = sha, size = bytes.Length };
        });
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1, product = "CALVOVIK", version, minVersion = "0.2.0", published = "2026-12-01", notes = "n", files = list,
        });
        served["api/client/manifest.json"] = manifest;
        served["api/client/manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256)) + "\n");
    }

    Updater Make(string? publicKey = null, string? folder = null) => new(new Uri("http://127.0.0.1:5080/"), folder ?? dir,
        publicKey ?? Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), new Version(0, 1, 0), new Files(served));

    [Fact]
    public async Task ChecksDownloadsAppliesAndCleansUp()
    {
        using var updater = Make();
        Assert.Null(await updater.CheckAsync());        // nothing published

        File.WriteAllText(Path.Combine(dir, Updater.Entry), "old exe");
        Publish("0.3.0", (Updater.Entry, "new exe"), ("web/index.html", "<html>"));
        var info = await updater.CheckAsync();
        Assert.NotNull(info);
        Assert.True(info.Required);
        Assert.Equal(2, info.Needed.Count);
        Assert.Equal(13, info.DownloadBytes);
        // The program passes AppContext.BaseDirectory, which ends in a separator.
        using (var trailing = Make(folder: dir + Path.DirectorySeparatorChar))
            Assert.Equal(2, (await trailing.CheckAsync())!.Needed.Count);

        var progress = new List<double>();
        await updater.DownloadAsync(info, new Progress<double>(progress.Add));
        Assert.True(updater.IsDownloaded(info));
        updater.Apply(info);
        Assert.Equal("new exe", File.ReadAllText(Path.Combine(dir, Updater.Entry)));
        Assert.Equal("<html>", File.ReadAllText(Path.Combine(dir, "web", "index.html")));
        Assert.True(File.Exists(Path.Combine(dir, Updater.Entry + ".old")));
        Assert.False(Directory.Exists(Path.Combine(dir, Updater.StagingFolder)));

        // The next version drops web/index.html: the applied list makes it stale.
        Publish("0.4.0", (Updater.Entry, "newer exe"));
        var next = await updater.CheckAsync();
        Assert.Single(next!.Needed);
        await updater.DownloadAsync(next);
        updater.Apply(next);
        Assert.False(File.Exists(Path.Combine(dir, "web", "index.html")));

        Updater.CleanUp(dir);
        Assert.Empty(Directory.GetFiles(dir, "*.old", SearchOption.AllDirectories));
        Assert.Equal("newer exe", File.ReadAllText(Path.Combine(dir, Updater.Entry)));
    }

    [Fact]
    public async Task RefusesBadSignature_UnsafePath_AndWrongDownload()
    {
        Publish("0.3.0", (Updater.Entry, "exe"));
        using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        using (var stranger = Make(Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())))
            Assert.Equal("bad_signature", (await Assert.ThrowsAsync<UpdateException>(() => stranger.CheckAsync())).Code);
        Assert.Equal("core.update.bad_signature", new UpdateException("bad_signature").Text.Key);

        using var updater = Make();
        var info = await updater.CheckAsync();
        foreach (var f in served.Keys.Where(k => k.StartsWith("api/client/files/")).ToList()) served[f] = [9, 9, 9];
        Assert.Equal("hash_mismatch", (await Assert.ThrowsAsync<UpdateException>(() => updater.DownloadAsync(info!))).Code);
        Assert.False(updater.IsDownloaded(info!));
        Assert.Equal("apply_failed", Assert.Throws<UpdateException>(() => updater.Apply(info!)).Code);

        Publish("0.3.0", (Updater.Entry, "exe"), ("../outside.txt", "x"));
        Assert.Equal("bad_manifest", (await Assert.ThrowsAsync<UpdateException>(() => updater.CheckAsync())).Code);
        Assert.False(Updater.IsSafePath(".update/0.3.0/x"));
        Assert.False(Updater.IsSafePath("a\\b"));
    }
}
