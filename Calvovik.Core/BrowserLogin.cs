using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Calvovik.Core;

/// <summary>
/// Sign-in through the website: the site's own page opens in the browser and,
/// once the driver is through, sends the browser back to a one-time listener on this machine
/// with a code that the API trades for a session.
/// </summary>
public static class BrowserLogin
{
    private static readonly TimeSpan ConnectionTime = TimeSpan.FromSeconds(3);

    public static async Task<AuthResult> RunAsync(ApiClient api, Action<Uri> open, string? provider, string? view,
        string lang, CancellationToken ct)
    {
        // Listening fails as a SocketException, which the caller reports.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var back = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            // The state ties the answer to this attempt, so another page on the machine can't
            // hand in a code of its own.
            var state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            var query = (provider is null ? "" : "provider=" + Uri.EscapeDataString(provider) + "&")
                + "lang=" + Uri.EscapeDataString(lang) + "&return=" + Uri.EscapeDataString(back) + "&state=" + state;
            open(new Uri(api.BaseUri, (string.IsNullOrEmpty(view) ? "login" : view) + "?" + query));

            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(ct);
                // A browser's spare connection may sit idle or drop at once: each gets a few seconds,
                // and one that fails or runs out of time is let go while the listener goes on.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(ConnectionTime);
                string? code;
                try { code = await AnswerAsync(client.GetStream(), state, limit.Token); }
                catch (Exception e) when (e is IOException || e is OperationCanceledException && !ct.IsCancellationRequested) { continue; }
                if (code is not null) return await api.ExchangeCodeAsync(code);
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>Reads one request; answers the browser and gives the code when it carries ours.</summary>
    private static async Task<string?> AnswerAsync(NetworkStream stream, string state, CancellationToken ct)
    {
        using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
        var line = await reader.ReadLineAsync(ct) ?? "";
        // The headers are read to the blank line so the browser sees its request taken whole.
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync(ct))) { }

        var parts = line.Split(' ');
        var target = parts is ["GET", var t, ..] && t.StartsWith("/?") ? t[2..] : "";
        var query = target.Split('&').Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2).DistinctBy(p => p[0]).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
        var code = query.GetValueOrDefault("code") is { Length: > 0 } c && query.GetValueOrDefault("state") == state ? c : null;

        var page = code is null ? "" : "<!doctype html><meta charset=\"utf-8\"><title>CALVOVIK</title><p>CALVOVIK &#10003;</p>";
        var head = $"HTTP/1.1 {(code is null ? "400 Bad Request" : "200 OK")}\r\nContent-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {Encoding.UTF8.GetByteCount(page)}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.UTF8.GetBytes(head + page), ct);
        return code;
    }
}
