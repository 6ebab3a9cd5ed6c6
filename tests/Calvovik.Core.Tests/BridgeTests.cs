using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calvovik.Core;

namespace Calvovik.Core.Tests;

/// <summary>The bridge against the stand-in server (Steam required), the test acting as the game over UDP.</summary>
public sealed class BridgeTests : IAsyncLifetime
{
    StandIn server = null!;
    readonly List<TelemetryBridge> bridges = [];
    public async Task InitializeAsync() => server = await StandIn.StartAsync("--steamCheck", "require");
    public async Task DisposeAsync()
    {
        foreach (var b in bridges) await b.DisposeAsync();
        await server.DisposeAsync();
    }

    async Task<string> TokenAsync(string name)
    {
        using var api = new ApiClient(server.Base);
        return (await api.LoginAsync(name, name + "-password")).Token;
    }

    /// <summary>A started bridge whose events are written to <paramref name="seen"/> as "kind:value".</summary>
    TelemetryBridge Start(string token, ConcurrentQueue<string> seen, int listen, int game, string? steamId = "76561197960265729")
    {
        var b = new TelemetryBridge(ServerAddress.DriverSocket(server.Base), token, listen, game) { SteamId = () => steamId };
        bridges.Add(b);
        b.StateChanged += s => seen.Enqueue($"state:{s}:{b.RejectReason}");
        b.ChatReceived += j => seen.Enqueue("chat:" + j);
        b.ConvoysReceived += j => seen.Enqueue("convoys:" + j);
        b.EconomyReceived += j => seen.Enqueue("economy:" + j);
        b.GameDataChanged += on => seen.Enqueue("data:" + on);
        b.JoinChanged += j => seen.Enqueue("join:" + j.State);
        b.Start();
        return b;
    }

    static async Task Seen(ConcurrentQueue<string> seen, string start, string contains = "", int seconds = 10)
    {
        for (var i = 0; i < seconds * 20; i++)
        {
            if (seen.Any(s => s.StartsWith(start) && s.Contains(contains))) return;
            await Task.Delay(50);
        }
        Assert.Fail($"no {start}…{contains} in: {string.Join(" | ", seen)}");
    }

    [Fact]
    public async Task Connected_ChatComesBack_ConvoyJoinShows_TelemetryReachesTheMap()
    {
        var seen = new ConcurrentQueue<string>();
        var listen = StandIn.FreePort(udp: true);
        var bridge = Start(await TokenAsync("jan"), seen, listen, StandIn.FreePort(udp: true));
        await Seen(seen, "state:Connected");
        await Seen(seen, "chat:", "chat.state");
        await Seen(seen, "economy:", "125000");
        // An entry booked on the stand-in's economy page reaches the connected driver at once.
        using var http = new HttpClient();
        (await http.PostAsync(new Uri(server.Base, "economy"), new FormUrlEncodedContent(
            new Dictionary<string, string> { ["name"] = "jan", ["amount"] = "-2500", ["kind"] = "toll" }))).EnsureSuccessStatusCode();
        await Seen(seen, "economy:", "economy.entry");
        var economy = new EconomyBook();
        foreach (var frame in seen.Where(s => s.StartsWith("economy:"))) economy.Handle(frame["economy:".Length..]);
        Assert.Equal((122500, "toll", -2500), (economy.Balance, economy.Entries[0].Kind, economy.Entries[0].Amount));
        Assert.True(await bridge.SendChatAsync("chat.send", "vtc", "hello convoy"));
        await Seen(seen, "chat:", "hello convoy");
        Assert.True(await bridge.SendConvoyAsync("convoy.join", "c2"));
        await Seen(seen, "convoys:", "\"id\":\"c2\",\"title\":\"Night run\"");
        Assert.Contains(seen, s => s.StartsWith("convoys:") && s.Contains("\"members\":[{\"name\":\"jan\""));

        using var game = new UdpClient();
        await game.SendAsync(Encoding.UTF8.GetBytes("""{"t":"telemetry","speed":77}"""), new IPEndPoint(IPAddress.Loopback, listen));
        await Seen(seen, "data:True");
        for (var i = 0; i < 50 && !(await http.GetStringAsync(new Uri(server.Base, "map"))).Contains("speed"); i++) await Task.Delay(100);
        Assert.Contains("jan: {&quot;t&quot;:&quot;telemetry&quot;,&quot;speed&quot;:77}", await http.GetStringAsync(new Uri(server.Base, "map")));
        await Seen(seen, "data:False", seconds: 8);
    }

    [Fact]
    public async Task WaitAndReject_CarryTheServersReason()
    {
        var jan = await TokenAsync("jan");
        var waiting = new ConcurrentQueue<string>();
        var noSteam = Start(jan, waiting, StandIn.FreePort(udp: true), StandIn.FreePort(udp: true), steamId: null);
        await Seen(waiting, "state:Waiting", "steam not running");
        // Another Steam account signs in while the bridge waits: the new reason is raised too.
        noSteam.SteamId = () => "76561197960265730";
        await Seen(waiting, "state:Waiting", "steam mismatch");

        var refused = new ConcurrentQueue<string>();
        Start("bogus", refused, StandIn.FreePort(udp: true), StandIn.FreePort(udp: true));
        await Seen(refused, "state:Rejected", "invalid session");

        var first = new ConcurrentQueue<string>();
        Start(jan, first, StandIn.FreePort(udp: true), StandIn.FreePort(udp: true));
        await Seen(first, "state:Connected");
        var second = new ConcurrentQueue<string>();
        Start(jan, second, StandIn.FreePort(udp: true), StandIn.FreePort(udp: true));
        await Seen(first, "state:Rejected", "replaced");
        await Seen(second, "state:Connected");
        // The lost connection empties the books.
        for (var i = 0; i < 100 && first.Last(s => s.StartsWith("chat:")) != "chat:"; i++) await Task.Delay(50);
        Assert.Equal("chat:", first.Last(s => s.StartsWith("chat:")));
    }

    [Fact]
    public async Task JoinRequest_ReachesTheGame_AnswerOrSilenceRaisesJoinChanged()
    {
        var seen = new ConcurrentQueue<string>();
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var listen = StandIn.FreePort(udp: true);
        var bridge = Start(await TokenAsync("jan"), seen, listen, ((IPEndPoint)game.Client.LocalEndPoint!).Port);
        bridge.SetJoinTarget(new GameSession("lobby-1", 27015), auto: false);
        var join = bridge.JoinNowAsync();
        var request = await game.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("""{"t":"join","id":"lobby-1","port":27015}""", Encoding.UTF8.GetString(request.Buffer));
        await game.SendAsync(Encoding.UTF8.GetBytes("""{"t":"join","id":"lobby-1","port":27015,"state":"joining"}"""), request.RemoteEndPoint);
        await Seen(seen, "join:joining");
        await join;

        // Only the second request goes unanswered.
        await bridge.JoinNowAsync();
        await Seen(seen, "join:noanswer", seconds: 15);
        await Task.Delay(1500);
        Assert.Single(seen, "join:noanswer");

        using var busy = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var taken = new TelemetryBridge(ServerAddress.DriverSocket(server.Base), "t", ((IPEndPoint)busy.Client.LocalEndPoint!).Port, 1);
        Assert.Throws<SocketException>(taken.Start);
    }
}
