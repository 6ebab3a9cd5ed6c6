using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Calvovik.Core;

/// <summary>
/// The network's HTTP API. Every failure comes out as an <see cref="ApiException"/>
/// whose code the catalog knows: the server's own, or <c>unreachable</c>, <c>timeout</c> and
/// <c>invalid response</c> for what went wrong on the way.
/// </summary>
public sealed class ApiClient(Uri baseUri) : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http = new() { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(20) };

    public Uri BaseUri { get; } = baseUri;

    /// <summary>Null when the server has no website sign-in (404).</summary>
    public Task<AccountOptions?> AccountOptionsAsync() =>
        CallAsync<AccountOptions>(HttpMethod.Get, "api/account/options", nullOn: HttpStatusCode.NotFound);

    public async Task<AuthResult> LoginAsync(string name, string password) =>
        (await CallAsync<AuthResult>(HttpMethod.Post, "api/auth/login", body: new { name, password }))!;

    public async Task<AuthResult> CompleteLoginAsync(string challenge, string code) =>
        (await CallAsync<AuthResult>(HttpMethod.Post, "api/auth/code", body: new { challenge, code }))!;

    /// <summary>Trades the one-time code that the website handed to <see cref="BrowserLogin"/>.</summary>
    public async Task<AuthResult> ExchangeCodeAsync(string code) =>
        (await CallAsync<AuthResult>(HttpMethod.Post, "api/auth/browser", body: new { code }))!;

    /// <summary>Null when the token is no longer accepted (401).</summary>
    public Task<AccountInfo?> MeAsync(string token) =>
        CallAsync<AccountInfo>(HttpMethod.Get, "api/auth/me", token, nullOn: HttpStatusCode.Unauthorized);

    public Task<Me?> MeDetailsAsync(string token) =>
        CallAsync<Me>(HttpMethod.Get, "api/account/me", token, nullOn: HttpStatusCode.Unauthorized);

    public Task LogoutAsync(string token) =>
        CallAsync(HttpMethod.Post, "api/auth/logout", token, read: _ => Task.FromResult<object?>(null));

    public async Task<ServerStatus> StatusAsync() => (await CallAsync<ServerStatus>(HttpMethod.Get, "api/status"))!;

    /// <summary>The latest posts, their links made absolute against the server.</summary>
    public async Task<IReadOnlyList<NewsItem>> NewsAsync()
    {
        var list = (await CallAsync<NewsList>(HttpMethod.Get, "api/news"))!;
        return (list.News ?? []).Select(n => n.Url is { } url && Uri.TryCreate(BaseUri, url, out var abs)
            ? n with { Url = abs.ToString() } : n).ToList();
    }

    /// <summary>Null when the server has no live map (404).</summary>
    public Task<MapKey?> MapKeyAsync(string token) =>
        CallAsync<MapKey>(HttpMethod.Post, "api/map/key", token, nullOn: HttpStatusCode.NotFound);

    public async Task<byte[]> DownloadPluginAsync() =>
        (await CallAsync(HttpMethod.Get, "api/plugin/calvovik.dll", read: async c => (byte[]?)await c.ReadAsByteArrayAsync()))!;

    public void Dispose() => http.Dispose();

    /// <summary>
    /// One request. A <paramref name="nullOn"/> status answers null; any other failure status
    /// throws the server's <c>{"error": code}</c>, with the ticket of a <c>two factor required</c>.
    /// The answer is read as JSON unless <paramref name="read"/> says otherwise.
    /// </summary>
    private async Task<T?> CallAsync<T>(HttpMethod method, string path, string? token = null, object? body = null,
        HttpStatusCode? nullOn = null, Func<HttpContent, Task<T?>>? read = null) where T : class
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Json);
        HttpStatusCode? status = null;
        try
        {
            using var res = await http.SendAsync(request);
            status = res.StatusCode;
            if (res.StatusCode == nullOn) return null;
            if (!res.IsSuccessStatusCode)
            {
                var error = await res.Content.ReadFromJsonAsync<ErrorBody>(Json);
                throw new ApiException(error?.Error ?? "invalid response", res.StatusCode, challenge: error?.Challenge);
            }
            if (read is not null) return await read(res.Content);
            return await res.Content.ReadFromJsonAsync<T>(Json) ?? throw new ApiException("invalid response", status);
        }
        catch (HttpRequestException e) { throw new ApiException("unreachable", status, e); }
        // The caller never cancels, so a cancelled request is HttpClient's own timeout.
        catch (TaskCanceledException e) { throw new ApiException("timeout", status, e); }
        catch (Exception e) when (e is JsonException or NotSupportedException) { throw new ApiException("invalid response", status, e); }
    }

    private sealed record ErrorBody(string? Error, string? Challenge);
}
