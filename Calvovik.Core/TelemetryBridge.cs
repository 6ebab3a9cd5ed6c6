using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calvovik.Core;

/// <summary>
/// The live half of the client: the driver socket to the server, and the
/// game's plugin over UDP on this machine. Telemetry goes from the game to the server; the
/// server's chat, convoy, contract and economy frames come out as events; join requests go to
/// the game. Events are raised on background threads.
/// </summary>
public sealed class TelemetryBridge(Uri socket, string token, int listenPort, int gamePort) : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan Silence = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(10);

    private readonly CancellationTokenSource stop = new();
    // One send at a time: ClientWebSocket allows a single outstanding send.
    private readonly SemaphoreSlim sending = new(1, 1);
    private UdpClient? udp;
    private ClientWebSocket? ws;
    private Task running = Task.CompletedTask;
    private BridgeState state = BridgeState.Stopped;
    /// <summary>The reason that the last raised Waiting carried.</summary>
    private string? waitingFor;

    private GameSession? target;
    private bool auto;
    private bool gameData;
    private DateTime lastData;
    /// <summary>Counts join requests, so a late silence check knows whether its request was answered.</summary>
    private int asked, answered;

    /// <summary>The Steam id sent in each hello, read at each connect.</summary>
    public Func<string?>? SteamId { get; set; }

    /// <summary>The server's reason for the last <c>wait</c> or <c>reject</c>.</summary>
    public string? RejectReason { get; private set; }

    public event Action<Text>? Log;
    public event Action<BridgeState>? StateChanged;
    public event Action<bool>? GameDataChanged;
    public event Action<JoinStatus>? JoinChanged;
    public event Action<string?>? ChatReceived;
    public event Action<string?>? ConvoysReceived;
    public event Action<string?>? ContractsReceived;
    public event Action<string?>? EconomyReceived;

    /// <summary>Binds the game's port (a busy one throws SocketException), then connects in the background.</summary>
    public void Start()
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, listenPort));
        running = Task.WhenAll(Task.Run(ServerLoopAsync), Task.Run(GameLoopAsync), Task.Run(SilenceLoopAsync));
    }

    /// <summary>Where the game should be; with <paramref name="auto"/> on, a new target is asked for at once.</summary>
    public void SetJoinTarget(GameSession? target, bool auto)
    {
        var ask = auto && (target != this.target || !this.auto);
        (this.target, this.auto) = (target, auto);
        if (ask && target is not null && gameData) _ = JoinNowAsync();
    }

    /// <summary>Asks the game to join the target now; raises <c>noanswer</c> when it doesn't reply in time.</summary>
    public async Task JoinNowAsync()
    {
        if (target is not { } t || udp is null) return;
        var request = Interlocked.Increment(ref asked);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { t = "join", id = t.Id, port = t.Port }, Json);
        try { await udp.SendAsync(bytes, new IPEndPoint(IPAddress.Loopback, gamePort), stop.Token); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or OperationCanceledException) { return; }
        Log?.Invoke(Text.Of("core.bridge.joinAsked", ("id", t.Id)));
        _ = WatchAnswerAsync(request, t);
    }

    private async Task WatchAnswerAsync(int request, GameSession t)
    {
        try { await Task.Delay(AnswerWithin, stop.Token); }
        catch (OperationCanceledException) { return; }
        if (answered < request && target == t) JoinChanged?.Invoke(new JoinStatus(t.Id, t.Port, "noanswer", ""));
    }

    public Task<bool> SendChatAsync(string t, string? channel, string? text) => SendAsync(new { t, channel, text });

    public Task<bool> SendConvoyAsync(string t, string id) => SendAsync(new { t, id });

    public Task<bool> SendContractAsync(string t, string id) => SendAsync(new { t, id });

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        udp?.Dispose();
        ws?.Abort();
        try { await running; }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
        stop.Dispose();
    }

    private async Task ServerLoopAsync()
    {
        var ct = stop.Token;
        while (!ct.IsCancellationRequested)
        {
            // A server that said wait keeps its word on screen while the next try is made.
            if (state != BridgeState.Waiting) SetState(BridgeState.Connecting);
            var welcomed = false;
            using (var s = new ClientWebSocket())
            {
                try
                {
                    await s.ConnectAsync(socket, ct);
                    ws = s;
                    await SendAsync(new { t = "hello", token, steamId = SteamId?.Invoke() }, force: true);
                    while (await ReceiveAsync(s, ct) is { } frame)
                    {
                        if (Dispatch(frame) is not { } next) continue;
                        welcomed |= next == BridgeState.Connected;
                        SetState(next);
                        if (next == BridgeState.Connected) Log?.Invoke(Text.Of("core.bridge.connected", ("server", socket.Authority)));
                    }
                }
                catch (Exception e) when (e is WebSocketException or HttpRequestException or OperationCanceledException or IOException) { }
                ws = null;
            }
            if (ct.IsCancellationRequested) return;
            if (welcomed)
            {
                Log?.Invoke(Text.Of("core.bridge.lost"));
                foreach (var e in new[] { ChatReceived, ConvoysReceived, ContractsReceived, EconomyReceived }) e?.Invoke(null);
            }
            if (state == BridgeState.Rejected) return;
            if (welcomed) SetState(BridgeState.Connecting);
            try { await Task.Delay(RetryAfter, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Hands one server frame on; answers the state it leads to, if any.</summary>
    private BridgeState? Dispatch(string frame)
    {
        string? t, reason;
        try
        {
            using var doc = JsonDocument.Parse(frame);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            (t, reason) = (Str(doc.RootElement, "t"), Str(doc.RootElement, "reason"));
        }
        catch (JsonException) { return null; }

        switch (t)
        {
            case "welcome": return BridgeState.Connected;
            case "wait": RejectReason = reason ?? "other"; return BridgeState.Waiting;
            case "reject": RejectReason = reason ?? "other"; return BridgeState.Rejected;
        }
        var handler = t switch
        {
            not null when t.StartsWith("chat") => ChatReceived,
            not null when t.StartsWith("convoy") => ConvoysReceived,
            not null when t.StartsWith("contract") => ContractsReceived,
            not null when t.StartsWith("economy") => EconomyReceived,
            _ => null,
        };
        handler?.Invoke(frame);
        return null;
    }

    private async Task GameLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try { datagram = await udp!.ReceiveAsync(stop.Token); }
            catch (SocketException) { continue; }   // an ICMP port-unreachable from a join request
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }

            lastData = DateTime.UtcNow;
            if (!gameData)
            {
                gameData = true;
                GameDataChanged?.Invoke(true);
                // The game has just come up: a driver who stays on the server by itself is sent there.
                if (auto && target is not null) _ = JoinNowAsync();
            }
            var text = Encoding.UTF8.GetString(datagram.Buffer);
            try
            {
                using var doc = JsonDocument.Parse(text);
                var e = doc.RootElement;
                if (e.ValueKind != JsonValueKind.Object) continue;
                if (Str(e, "t") == "telemetry") await SendRawAsync(text);
                else if (Str(e, "t") == "join" && Str(e, "id") is { } id && e.TryGetProperty("port", out var p) && p.TryGetInt32(out var port))
                {
                    if (target == new GameSession(id, port)) answered = asked;
                    JoinChanged?.Invoke(new JoinStatus(id, port, Str(e, "state") ?? "idle", Str(e, "reason") ?? ""));
                }
            }
            catch (JsonException) { }
        }
    }

    private async Task SilenceLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromMilliseconds(500), stop.Token); }
            catch (OperationCanceledException) { return; }
            if (gameData && DateTime.UtcNow - lastData > Silence)
            {
                gameData = false;
                GameDataChanged?.Invoke(false);
            }
        }
    }

    private void SetState(BridgeState next)
    {
        // A wait for a new reason is raised again, so the driver sees what the server asks for now.
        if (state == next && (next != BridgeState.Waiting || waitingFor == RejectReason)) return;
        (state, waitingFor) = (next, RejectReason);
        StateChanged?.Invoke(next);
    }

    private Task<bool> SendAsync(object frame, bool force = false) => SendRawAsync(JsonSerializer.Serialize(frame, Json), force);

    private async Task<bool> SendRawAsync(string text, bool force = false)
    {
        if (ws is not { State: WebSocketState.Open } s || (state != BridgeState.Connected && !force)) return false;
        await sending.WaitAsync();
        try
        {
            await s.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, stop.Token);
            return true;
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { return false; }
        finally { sending.Release(); }
    }

    /// <summary>One whole text frame; null once the server closes.</summary>
    private static async Task<string?> ReceiveAsync(ClientWebSocket s, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await s.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                // The close is answered, so the server's own close ends cleanly and it can go on.
                await s.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                return null;
            }
            text.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
