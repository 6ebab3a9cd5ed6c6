using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Calvovik.Core;

namespace Calvovik.Core.Tests;

public sealed class ApiTests : IAsyncLifetime
{
    StandIn server = null!;
    /// <summary>
    /// A new instance per test means tokens, challenges and failure counts never carry over from
    /// one test to the next.
    /// </summary>
    public async Task InitializeAsync() => server = await StandIn.StartAsync();
    public async Task DisposeAsync() => await server.DisposeAsync();

    [Fact]
    public async Task SignedInDriver_ReadsAccountStatusNewsMapAndPlugin_ThenLogsOut()
    {
        using var api = new ApiClient(server.Base);
        Assert.Equal(new AccountOptions(true, true, "open"), await api.AccountOptionsAsync());
        var auth = await api.LoginAsync("Jan", "jan-password");
        Assert.Equal(new AccountInfo("1", "jan"), auth.Account);
        Assert.Equal(auth.Account, await api.MeAsync(auth.Token));
        var me = await api.MeDetailsAsync(auth.Token);
        Assert.Equal(new LinkedAccount("76561197960265729", "jan_steam"), me!.Details.Steam);
        Assert.Null(me.Details.Discord);

        var status = await api.StatusAsync();
        Assert.Equal(3, status.Drivers);
        Assert.Equal([true, false], status.Games!.Select(g => g.Online));
        Assert.Equal($"127.0.0.1:{server.Base.Port}", status.Games![0].Ping);
        var plugin = await api.DownloadPluginAsync();
        Assert.Equal(status.Plugin.Sha256, PluginInstaller.Sha256(plugin));
        Assert.Equal(status.Plugin.Size, plugin.Length);

        var news = await api.NewsAsync();
        Assert.Equal(new Uri(server.Base, "convoys").ToString(), news[0].Url);
        Assert.Null(news[1].Url);
        Assert.True((await api.MapKeyAsync(auth.Token))!.ExpiresAt > DateTimeOffset.UtcNow);

        // After logout the token is gone. The two "me" calls are expected to give null, while the
        // map key call is expected to throw with the server's code.
        await api.LogoutAsync(auth.Token);
        Assert.Null(await api.MeAsync(auth.Token));
        Assert.Null(await api.MeDetailsAsync(auth.Token));
        Assert.Equal("not logged in", (await Assert.ThrowsAsync<ApiException>(() => api.MapKeyAsync(auth.Token))).Code);
    }

    [Fact]
    public async Task WrongPassword_SecondFactor_AndBrokenAddresses_GiveTheirCodes()
    {
        using var api = new ApiClient(server.Base);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("jan", "nope"));
        Assert.Equal(("wrong name or password", HttpStatusCode.Unauthorized), (wrong.Code, wrong.Status));

        var ask = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("eva", "eva-password"));
        Assert.Equal("two factor required", ask.Code);
        Assert.NotNull(ask.Challenge);
        // A blank code is refused before the challenge is looked up, and a wrong code does not
        // remove the challenge, so the same ticket still works further down.
        Assert.Equal("invalid code", (await Assert.ThrowsAsync<ApiException>(() => api.CompleteLoginAsync(ask.Challenge, " "))).Code);
        Assert.Equal("wrong code", (await Assert.ThrowsAsync<ApiException>(() => api.CompleteLoginAsync(ask.Challenge, "XXXXXX"))).Code);
        // The code is three random bytes written as uppercase hex, which gives the six characters
        // at the end of the printed line.
        var code = Regex.Match(await server.LineAsync("login code for eva"), @"([0-9A-F]{6})$").Value;
        Assert.Equal("eva", (await api.CompleteLoginAsync(ask.Challenge, code)).Account.Name);

        using var nowhere = new ApiClient(new Uri($"http://127.0.0.1:{StandIn.FreePort()}/"));
        Assert.Equal("unreachable", (await Assert.ThrowsAsync<ApiException>(() => nowhere.StatusAsync())).Code);
        using var notApi = new ApiClient(new Uri(server.Base, "nothing/"));
        Assert.Equal("invalid response", (await Assert.ThrowsAsync<ApiException>(() => notApi.StatusAsync())).Code);
        Assert.Null(await notApi.AccountOptionsAsync());
    }

    /// <summary>Acts as the browser: fetches the page, fills its form and posts it; the redirect goes back to the listener.</summary>
    static Action<Uri> Browser(string name, List<Uri> opened) => uri => _ = Task.Run(async () =>
    {
        opened.Add(uri);
        using var http = new HttpClient();
        var page = await http.GetStringAsync(uri);
        // This picks up only inputs that have a value attribute, namely the hidden provider,
        // return and state fields, and decodes them because the page HTML-encodes them.
        var fields = Regex.Matches(page, "name=\"(\\w+)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        fields["name"] = name;
        // The form's action is relative, so it is resolved against the page address. HttpClient
        // follows the redirect to the return address by default.
        await http.PostAsync(new Uri(uri, Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value), new FormUrlEncodedContent(fields));
    });

    [Fact]
    public async Task BrowserLogin_SignsInThroughTheSite_OrEndsWhenCancelled()
    {
        using var api = new ApiClient(server.Base);
        var opened = new List<Uri>();
        // Before the redirect, the browser opens spare connections: one that drops at once, one that stays idle.
        using var idle = new TcpClient();
        var browser = Browser("jan_steam", opened);
        void Open(Uri uri)
        {
            // The return address sits escaped in the query, and its port is the client's listener.
            var back = new Uri(Uri.UnescapeDataString(Regex.Match(uri.Query, "return=([^&]+)").Groups[1].Value));
            using var reset = new TcpClient("127.0.0.1", back.Port);
            // A zero linger time makes Close reset the connection instead of ending it cleanly.
            reset.Client.LingerState = new LingerOption(true, 0);
            reset.Close();
            idle.Connect("127.0.0.1", back.Port);
            browser(uri);
        }
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The opener posts the Steam name "jan_steam", which is linked to jan, and with no view
        // given the site opened is /login.
        var result = await BrowserLogin.RunAsync(api, Open, "steam", null, "cs", limit.Token);
        Assert.Equal("jan", result.Account.Name);
        Assert.Equal("/login", opened[0].AbsolutePath);
        Assert.Contains("provider=steam&lang=cs&return=", opened[0].Query);

        // The opener does nothing here, so no code ever arrives and only the cancellation can end
        // RunAsync.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            BrowserLogin.RunAsync(api, _ => { }, null, "register", "en", cts.Token));
    }
}
