// Stand-in for the network's server: the driver sockets. Not the real server.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calvovik.StubServer;

public sealed class Driver(WebSocket socket, Account account)
{
    private readonly SemaphoreSlim sending = new(1, 1);
    public WebSocket Socket => socket;
    public Account Account => account;
    public JsonNode? Telemetry { get; set; }

    public async Task SendAsync(object frame)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, World.Json);
        await sending.WaitAsync();
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        finally { sending.Release(); }
    }
}

public static class Hub
{
    private static readonly List<Driver> drivers = [];
    private static readonly List<JsonObject> history = [];
    private static long lastMessage;

    /// <summary>Driver sockets connected now.</summary>
    public static int Online { get { lock (drivers) return drivers.Count; } }

    public static Driver[] Drivers { get { lock (drivers) return [.. drivers]; } }

    public static async Task RunAsync(WebSocket socket, World world)
    {
        var hello = await ReceiveAsync(socket);
        Account? account;
        lock (world) account = world.Tokens.GetValueOrDefault((string?)hello?["token"] ?? "");
        var steamId = (string?)hello?["steamId"];
        var refusal = account is null ? ("reject", "invalid session")
            : world.SteamCheck != "require" ? default
            : account.Steam is null ? ("wait", "steam not linked")
            : steamId is null ? ("wait", "steam not running")
            : steamId != account.Steam.Id ? ("wait", "steam mismatch") : default;
        if (refusal.Item1 is { } t)
        {
            await new Driver(socket, account!).SendAsync(new { t, reason = refusal.Item2 });
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, refusal.Item2, default);
            return;
        }

        var me = new Driver(socket, account!);
        Driver[] older;
        lock (drivers) { older = drivers.Where(d => d.Account == account).ToArray(); drivers.RemoveAll(older.Contains); drivers.Add(me); }
        try
        {
            foreach (var old in older)
            {
                await old.SendAsync(new { t = "reject", reason = "replaced" });
                // A replaced client that doesn't answer the close must not keep this one out.
                try { await old.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "replaced", default); }
                catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException) { }
            }

            await me.SendAsync(new { t = "welcome" });
            await SendChatStateAsync(me, world);
            foreach (var channel in new[] { "global", "vtc" })
                await me.SendAsync(new { t = "chat.history", channel, messages = Visible(me, channel) });
            await me.SendAsync(Convoys(me, world));
            await me.SendAsync(Contracts(me, world));
            await me.SendAsync(new { t = "economy", balance = account!.Balance, entries = account.Ledger });
            while (await ReceiveAsync(socket) is { } frame) await HandleAsync(me, frame, world);
        }
        finally { lock (drivers) drivers.Remove(me); }
    }

    private static async Task HandleAsync(Driver me, JsonObject frame, World world)
    {
        var id = (string?)frame["id"];
        switch ((string?)frame["t"])
        {
            case "telemetry":
                me.Telemetry = frame;
                break;
            case "chat.state":
                await SendChatStateAsync(me, world);
                break;
            case "chat.send":
                var channel = (string?)frame["channel"];
                var text = ((string?)frame["text"] ?? "").Trim();
                var reason = me.Account.Muted is not null ? "muted"
                    : text.Length > world.ChatMax ? "too long"
                    : channel == "vtc" && me.Account.Vtc is null ? "not in vtc"
                    : channel is not ("global" or "vtc") || text == "" ? "invalid message" : null;
                if (reason is not null) { await me.SendAsync(new { t = "chat.error", reason }); break; }
                JsonObject message;
                lock (history)
                {
                    message = new JsonObject
                    {
                        ["t"] = "chat", ["id"] = ++lastMessage, ["channel"] = channel, ["at"] = DateTime.UtcNow.ToString("O"),
                        ["name"] = me.Account.Name, ["text"] = text, ["vtc"] = world.VtcOf(me.Account.Vtc), ["tag"] = me.Account.Vtc,
                    };
                    history.Add(message);
                }
                foreach (var d in Drivers.Where(d => channel == "global" || d.Account.Vtc == me.Account.Vtc))
                    await d.SendAsync(Public(message));
                break;
            case "convoy.join" or "convoy.leave" or "contract.join" or "contract.leave":
                var convoy = ((string)frame["t"]!).StartsWith("convoy");
                reason = null;
                lock (world)
                {
                    var row = (convoy ? world.Convoys : world.Contracts).FirstOrDefault(r => (string?)r!["id"] == id);
                    var list = row?[convoy ? "members" : "drivers"]!.AsArray();
                    if (list is null) reason = "not found";
                    else if (((string)frame["t"]!).EndsWith("join"))
                    {
                        if (list.Any(n => (string?)n == me.Account.Name)) reason = "already joined";
                        else list.Add(me.Account.Name);
                    }
                    else if (list.FirstOrDefault(n => (string?)n == me.Account.Name) is { } mine) list.Remove(mine);
                    else reason = "not joined";
                }
                if (reason is not null) { await me.SendAsync(new { t = convoy ? "convoy.error" : "contract.error", reason }); break; }
                foreach (var d in Drivers) await d.SendAsync(convoy ? Convoys(d, world) : Contracts(d, world));
                break;
        }
    }

    private static Task SendChatStateAsync(Driver me, World world) => me.SendAsync(new
    {
        t = "chat.state", vtc = world.VtcOf(me.Account.Vtc), max = world.ChatMax,
        muted = me.Account.Muted is { } why ? new { reason = why } : null,
    });

    /// <summary>The channel's messages that this driver may see: all global ones, its own VTC's.</summary>
    private static JsonObject[] Visible(Driver me, string channel)
    {
        lock (history)
            return history.Where(m => (string?)m["channel"] == channel && (channel == "global" || (string?)m["tag"] == me.Account.Vtc))
                .TakeLast(200).Select(Public).ToArray();
    }

    private static JsonObject Public(JsonObject m)
    {
        var copy = m.DeepClone().AsObject();
        copy.Remove("tag");
        return copy;
    }

    /// <summary>The convoy list as this driver sees it: members with their VTCs, and which are its own.</summary>
    private static object Convoys(Driver me, World world)
    {
        lock (world)
            return new
            {
                t = "convoys",
                convoys = world.Convoys.Select(c =>
                {
                    var o = c!.DeepClone().AsObject();
                    var names = c["members"]!.AsArray().Select(n => (string)n!).ToList();
                    o["vtc"] = world.VtcOf((string?)c["vtc"]);
                    o["members"] = new JsonArray(names.Select(n => (JsonNode)new JsonObject
                        { ["name"] = n, ["vtc"] = world.VtcOf(world.Find(n)?.Vtc) }).ToArray());
                    o["mine"] = names.Contains(me.Account.Name);
                    var organising = (string?)c["organiser"] == me.Account.Name;
                    (o["organising"], o["canManage"]) = (organising, organising);
                    return o;
                }).ToList(),
            };
    }

    private static object Contracts(Driver me, World world)
    {
        lock (world)
            return new
            {
                t = "contracts",
                contracts = world.Contracts.Select(c =>
                {
                    var o = c!.DeepClone().AsObject();
                    o["mine"] = c["drivers"]!.AsArray().Any(n => (string?)n == me.Account.Name);
                    return o;
                }).ToList(),
            };
    }

    /// <summary>One whole text frame as a JSON object; null once the socket closes.</summary>
    private static async Task<JsonObject?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await socket.ReceiveAsync(buffer, default);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                try { if (JsonNode.Parse(text.ToArray()) is JsonObject o) return o; }
                catch (JsonException) { }
                text.SetLength(0);
            }
        }
        catch (WebSocketException) { return null; }
    }
}
