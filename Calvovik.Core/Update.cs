/*
 * Updates an install directory from a signed server manifest in three steps, which callers run in
 * order: CheckAsync, DownloadAsync, then Apply. CheckAsync verifies the manifest's ECDSA signature
 * before it parses anything, validates the manifest, and lists the files whose local size or
 * SHA-256 differs. DownloadAsync streams those files into a per-version staging folder, naming
 * each by its hash. Apply moves the current files aside to *.old, copies the staged files in, and
 * moves aside files left over from the previously applied version; if any of this fails, it undoes
 * every step. CleanUp is static and removes leftover *.old files and old staging folders.
 */
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Calvovik.Core;

/// Veřejný klíč pro ověření podpisu manifestu updatu.
public static class UpdateKey
{
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEW2lER3oByYe38kgtAyApA1pbTM7qTUMXPY2k1rt2xjNWfwaCGfcZh8fIzoqozpeQXdpqiIAgESsjb+tz3fSMYg==";
}

/// Klientský updater: manifest + podpis + inkrementální soubory + lokální instalace.
public sealed partial class Updater : IDisposable
{
    /// <summary>
    /// Check requires every accepted manifest to list this file.
    /// </summary>
    public const string Entry = "CALVOVIK.exe";
    /// <summary>
    /// Staging lives under installDir here, and IsSafePath rejects any manifest path segment that
    /// starts with this name, so a manifest cannot write into staging.
    /// </summary>
    public const string StagingFolder = ".update";
    /// <summary>
    /// Records the file list of the last applied version. ReadApplied reads it so the next Apply
    /// can find files that were dropped from the manifest.
    /// </summary>
    public const string AppliedFile = "update-applied.json";
    /// <summary>
    /// Caps manifest and signature downloads at 1,048,576 bytes.
    /// </summary>
    private const int MaxManifestBytes = 1 << 20;
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names, both for reading the manifest
    /// and for writing the applied record.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly string installDir;
    private readonly byte[] publicKey;
    private readonly Version current;

    public Updater(Uri server, string installDir, string publicKey, Version current,
                   HttpMessageHandler? handler = null)
    {
        // A client built on a supplied handler also disposes that handler when Dispose runs.
        this.http = handler == null ? new HttpClient() : new HttpClient(handler);
        // Every request path below is relative and resolves against this base address.
        this.http.BaseAddress = server;
        // If the timeout expires, it surfaces as a TaskCanceledException while ct is not
        // cancelled, and GetAsync and DownloadAsync turn it into download_failed.
        this.http.Timeout = TimeSpan.FromMinutes(10);
        this.http.DefaultRequestHeaders.UserAgent.ParseAdd("CALVOVIK-Client/0.1");
        // The path is made absolute so that TargetOf's prefix check compares like with like.
        this.installDir = Path.GetFullPath(installDir);
        // The key is decoded once here, so a malformed base64 string fails in the constructor
        // rather than later.
        this.publicKey = Convert.FromBase64String(publicKey);
        this.current = current;
    }

    /// Nainstalovaná hra = je tu CALVOVIK.exe bez CALVOVIK.dll; dev layout má DLL.
    public static bool IsInstalled(string dir) =>
        File.Exists(Path.Combine(dir, Entry)) && !File.Exists(Path.Combine(dir, "CALVOVIK.dll"));

    /// Stáhne a zkontroluje serverový manifest. Přikládaný `manifest.sig` je jeho ECDSA podpis.
    /// Vrací null, pokud na serveru není novější verze.
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // A 404 for the manifest means no update is offered.
        var body = await GetAsync("api/client/manifest.json", ct);
        if (body == null) return null;
        // A missing signature is treated as a bad signature, not as "no update".
        var signature = await GetAsync("api/client/manifest.sig", ct)
            ?? throw new UpdateException("bad_signature", null);
        // The signature text is trimmed so a trailing newline does not break base64 decoding. The
        // raw manifest bytes are verified before any parsing.
        if (!Verify(body, Encoding.ASCII.GetString(signature).Trim()))
            throw new UpdateException("bad_signature", null);

        UpdateManifest manifest;
        // A body that is the JSON literal null deserializes to null and is rejected as
        // bad_manifest.
        try { manifest = JsonSerializer.Deserialize<UpdateManifest>(body, Json) ?? throw new UpdateException("bad_manifest", null); }
        catch (JsonException e) { throw new UpdateException("bad_manifest", e); }

        // Check throws on any invalid field before the manifest's contents are used.
        var remote = Check(manifest);
        // An equal or older remote version yields null, so the same version is never reinstalled.
        if (remote <= current) return null;
        // For example, with current 1.2.0 and MinVersion 1.3.0 the update is required; with
        // MinVersion 1.2.0, or with none or an unparseable one, it is optional.
        var required = manifest.MinVersion is { } mv && ParseVersion(mv) is { } m && m > current; // bez dolní hranice updatu vše jako volitelná

        var needed = new List<UpdateFile>();
        // TargetOf throws bad_manifest for a path that escapes installDir. Files already matching
        // by size and hash are left out, and needed keeps manifest order.
        foreach (var f in manifest.Files) if (!await SameFileAsync(TargetOf(f.Path), f, ct)) needed.Add(f);
        return new UpdateInfo(manifest, remote, required, needed, needed.Sum(f => f.Size));
    }

    /// Stáhne chybějící soubory do stagingu.
    public async Task DownloadAsync(UpdateInfo info, IProgress<double>? progress = null,
                                    CancellationToken ct = default)
    {
        // The staging path is installDir/.update/<version>.
        var staging = StagingOf(info);
        // The empty probe file fails early if the folder is not writable. It stays in staging
        // until Apply deletes the whole .update folder.
        try { Directory.CreateDirectory(staging); File.WriteAllText(Path.Combine(staging, ".write-test"), ""); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new UpdateException("unwritable", e); }

        // Clamping the total to at least 1 avoids dividing by zero when every needed file is
        // empty.
        long done = 0, total = Math.Max(1, info.DownloadBytes);
        foreach (var f in info.Needed)
        {
            // Staged files are named by hash, so a second manifest path with the same content
            // finds the first download and skips it.
            var dest = Path.Combine(staging, f.Sha256);
            // A complete file left by an earlier interrupted run is reused, and its size still
            // counts toward progress.
            if (await SameFileAsync(dest, f, ct)) { done += f.Size; progress?.Report(Math.Min(1, (double)done / total)); continue; }
            // The download goes to a .part file, so dest only ever holds verified content. The
            // finally block removes any .part that is left over.
            var temp = dest + ".part";
            try
            {
                // ResponseHeadersRead streams the body instead of buffering it in memory.
                using var res = await http.GetAsync("api/client/files/" + f.Sha256,
                    HttpCompletionOption.ResponseHeadersRead, ct);
                if (!res.IsSuccessStatusCode) throw new UpdateException("download_failed", null);
                await using var input = await res.Content.ReadAsStreamAsync(ct);
                await using (var output = File.Create(temp))
                using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[81920];
                    long read = 0; int n;
                    while ((n = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        read += n;
                        // A body longer than the declared size is aborted as soon as it passes
                        // that size, which bounds disk use.
                        if (read > f.Size) throw new UpdateException("hash_mismatch", null);
                        hash.AppendData(buffer, 0, n);
                        await output.WriteAsync(buffer.AsMemory(0, n), ct);
                        progress?.Report(Math.Min(1, (double)(done + read) / total));
                    }
                    // The hash comparison is an exact string match, which works because Check only
                    // accepts lowercase hex.
                    if (read != f.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != f.Sha256)
                        throw new UpdateException("hash_mismatch", null);
                }
                // Overwrite replaces a dest file that failed SameFileAsync, for example one with
                // the right name but the wrong content.
                File.Move(temp, dest, overwrite: true);
            }
            catch (HttpRequestException e) { throw new UpdateException("download_failed", e); }
            catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
            { throw new UpdateException("download_failed", e); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            done += f.Size; progress?.Report(Math.Min(1, (double)done / total));
        }
    }

    /// Všechny potřebné soubory jsou ve stagingu se správnou velikostí (bez kontroly hashe).
    public bool IsDownloaded(UpdateInfo info) => info.Needed.All(f =>
    {
        // Only the length is checked here; the hash was verified during download.
        var file = new FileInfo(Path.Combine(StagingOf(info), f.Sha256));
        return file is { Exists: true, Length: var n } && n == f.Size;
    });

    public void Apply(UpdateInfo info)
    {
        if (!IsDownloaded(info)) throw new UpdateException("apply_failed", null);
        var staging = StagingOf(info);
        // Manifest paths are compared without regard to case, the same way Check detects
        // duplicates.
        var wanted = new HashSet<string>(info.Manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        // Stale paths are those the previous applied record lists but the new manifest does not.
        // They must pass IsSafePath because that record is a local, unsigned file.
        var stale = ReadApplied().Where(p => !wanted.Contains(p) && IsSafePath(p)).ToList();

        // This journal drives rollback: it holds the target path, the path the original was moved
        // aside to (if any), and whether a new file was written.
        var state = new List<(string Target, string? Old, bool Added)>();
        try
        {
            foreach (var f in info.Needed)
            {
                var target = TargetOf(f.Path);
                // Parent folders created here stay in place after a rollback.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The existing file is moved aside rather than overwritten, so rollback can
                // restore it.
                var old = File.Exists(target) ? MoveAside(target) : null;
                // The entry is recorded with Added=false before copying, so a failed copy still
                // restores the old file, over whatever part of the new one it wrote. It flips to
                // true only after the copy, so rollback deletes only files this run wrote.
                state.Add((target, old, false));
                // Copy does not overwrite, which is fine because any existing target was just
                // moved aside.
                File.Copy(Path.Combine(staging, f.Sha256), target);
                state[^1] = (target, old, true);
            }
            foreach (var p in stale)
            {
                var target = TargetOf(p);
                // Stale files are moved aside, not deleted, and recorded with Added=false, so
                // rollback only restores them.
                if (File.Exists(target)) state.Add((target, MoveAside(target), false));
            }
            // The applied record is written last, so a failure to write it also rolls back every
            // file. Paths are sorted ordinally to give stable output.
            File.WriteAllText(Path.Combine(installDir, AppliedFile), JsonSerializer.Serialize(
                new { version = info.Manifest.Version, files = wanted.Order(StringComparer.Ordinal) }, Json));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Vrátí zpět všechny provedené zásahy v obráceném pořadí.
            for (var i = state.Count - 1; i >= 0; i--)
            {
                // Rollback deletes a new copy only when Added is true, then restores the original.
                // Errors are swallowed so the remaining entries are still processed.
                var (target, old, added) = state[i];
                try { if (added && File.Exists(target)) File.Delete(target);
                    if (old != null) File.Move(old, target, overwrite: true); }
                catch (Exception re) when (re is IOException or UnauthorizedAccessException) { }
            }
            // The original error is wrapped after the rollback finishes.
            throw new UpdateException("apply_failed", e);
        }

        // On success the whole .update folder is removed, including staging for other versions.
        // The *.old files stay behind for CleanUp.
        TryDelete(() => Directory.Delete(Path.Combine(installDir, StagingFolder), recursive: true));
    }

    /// Smaže zbylé *.old soubory a staging adresáře kromě `keepStagingFor`.
    public static void CleanUp(string installDir, string? keepStagingFor = null)
    {
        // The search is recursive, so it finds numbered names such as a.dll.1.old from MoveAside.
        // A file that cannot be deleted is skipped.
        foreach (var old in SafeEnumerate(installDir, "*.old")) TryDelete(() => File.Delete(old));
        var staging = Path.Combine(installDir, StagingFolder);
        if (!Directory.Exists(staging)) return;
        // keepStagingFor is compared with the folder name, which is the manifest version string.
        foreach (var dir in Directory.EnumerateDirectories(staging))
            if (keepStagingFor == null || Path.GetFileName(dir) != keepStagingFor) TryDelete(() => Directory.Delete(dir, true));
    }

    public void Dispose() => http.Dispose();

    // ---------- bezpečnost ----------

    private bool Verify(byte[] data, string signatureBase64)
    {
        try
        {
            // VerifyData with this overload expects an IEEE P1363 (r||s) signature, not DER.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            // Bad base64 or a bad key makes the method return false instead of throwing.
            return ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    /// Validuje manifest před jakýmkoli použitím jeho obsahu.
    /// Vrací verzi z manifestu.
    private static Version Check(UpdateManifest m)
    {
        // The manifest needs schema 1, product CALVOVIK, a non-null file list and a version in
        // a.b.c form.
        if (m.Schema != 1 || m.Product != "CALVOVIK" || m.Files == null || ParseVersion(m.Version) is not { } remote)
            throw new UpdateException("bad_manifest", null);
        // Duplicates are found without regard to case, so "Data/a.bin" and "data/A.bin" are
        // rejected together.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
            if (f == null || !IsSafePath(f.Path) || f.Size < 0 || !Sha256().IsMatch(f.Sha256 ?? "") || !paths.Add(f.Path))
                throw new UpdateException("bad_manifest", null);
        // Requiring Entry means every accepted manifest ships the executable.
        if (!paths.Contains(Entry)) throw new UpdateException("bad_manifest", null);
        return remote;
    }

    /// Jen bezpečná relativní cesta s '/' jako oddělovačem adresářů.
    public static bool IsSafePath(string? path)
    {
        // Rejecting backslashes and colons rules out Windows separators, drive letters and
        // alternate data streams.
        if (string.IsNullOrEmpty(path) || path.Length > 200 || path.Contains('\\') || path.Contains(':')) return false;
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
        // Each segment must be non-empty (which rules out leading, trailing or doubled slashes),
        // must not be . or .., and must not end in a dot or space. For example, "a/./b" and "x./y"
        // both fail.
        return path.Split('/').All(p => p.Length > 0 && p != "." && p != ".."
            && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !p.EndsWith('.') && !p.EndsWith(' ')
            && !p.StartsWith(StagingFolder, StringComparison.OrdinalIgnoreCase));
    }

    /// Verze ve tvaru a.b.c, jinak null.
    public static Version? ParseVersion(string? text) =>
        text != null && Regex.IsMatch(text, @"^\d{1,5}\.\d{1,5}\.\d{1,5}$") ? Version.Parse(text) : null;

    /// <summary>
    /// The hash must be exactly 64 lowercase hex characters.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]   private static partial Regex Sha256();

    private string TargetOf(string path)
    {
        // GetFullPath collapses any remaining relative parts before the root check below.
        var full = Path.GetFullPath(Path.Combine(installDir, path.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as "game2" passing for "game". A folder
        // given with one, such as AppContext.BaseDirectory or a drive root, already has it. A
        // path that resolves to installDir itself is rejected.
        var root = Path.EndsInDirectorySeparator(installDir) ? installDir : installDir + Path.DirectorySeparatorChar;
        // The comparison ignores case, in line with the case-insensitive path handling above.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("bad_manifest", null);
        return full;
    }

    /// <summary>
    /// The version string has already passed ParseVersion in Check, so it is a safe folder name.
    /// </summary>
    private string StagingOf(UpdateInfo info) => Path.Combine(installDir, StagingFolder, info.Manifest.Version);

    /// Seznam souborů naposledy aplikované verze.
    private IEnumerable<string> ReadApplied()
    {
        try
        {
            // A missing record throws FileNotFoundException, which is an IOException, so the
            // method yields an empty list.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(installDir, AppliedFile)));
            var files = doc.RootElement.GetProperty("files");
            // ToList runs inside the try so that errors during enumeration are caught. Null
            // entries become "", which IsSafePath rejects.
            return files.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException
            or KeyNotFoundException or InvalidOperationException) { return Array.Empty<string>(); }
    }

    /// Přesune soubor stranou do `*.old`.
    private static string MoveAside(string file)
    {
        // The method tries name.old, then name.1.old, name.2.old and so on. If an existing .old
        // file cannot be deleted, the next name is tried, and after attempt 20 the error is
        // rethrown.
        for (var attempt = 0; ; attempt++)
        {
            var old = attempt == 0 ? file + ".old" : $"{file}.{attempt}.old";
            if (File.Exists(old))
            {
                try { File.Delete(old); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    { if (attempt >= 20) throw; continue; }
            }
            // The original is renamed, not copied, so the target path becomes free for the new
            // file.
            File.Move(file, old);
            return old;
        }
    }

    private static async Task<bool> SameFileAsync(string file, UpdateFile f, CancellationToken ct)
    {
        var info = new FileInfo(file);
        // The cheap size check runs before hashing. A file that cannot be read counts as different
        // and is downloaded.
        if (!info.Exists || info.Length != f.Size) return false;
        try
        {
            await using var stream = File.OpenRead(file);
            return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct)) == f.Sha256;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// Stáhne malý soubor (manifest, podpis); 404 → null.
    private async Task<byte[]?> GetAsync(string path, CancellationToken ct)
    {
        try
        {
            using var res = await http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, ct);
            // Only a 404 maps to null; any other failing status throws.
            if (res.StatusCode == HttpStatusCode.NotFound) return null;
            if (!res.IsSuccessStatusCode) throw new UpdateException("download_failed", null);
            // Content-Length is checked first when present, and the actual length is checked after
            // reading because the header may be absent.
            if (res.Content.Headers.ContentLength is > MaxManifestBytes) throw new UpdateException("bad_manifest", null);
            var data = await res.Content.ReadAsByteArrayAsync(ct);
            return data.Length > MaxManifestBytes ? throw new UpdateException("bad_manifest", null) : data;
        }
        catch (HttpRequestException e) { throw new UpdateException("download_failed", e); }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        { throw new UpdateException("download_failed", e); }
    }

    private static IEnumerable<string> SafeEnumerate(string dir, string pattern)
    {
        // ToList forces the search inside the try, so any error yields an empty result instead of
        // a partial one.
        try { return Directory.EnumerateFiles(dir, pattern, SearchOption.AllDirectories).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private static void TryDelete(Action delete)
    {
        // Deletion is best effort: I/O and access errors are ignored.
        try { delete(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
