using System.Net;
using System.Net.Sockets;
using Calvovik.Core;

namespace Calvovik.Core.Tests;

public class ChoiceTests
{
    static GameServer Server(string key, int? port, int players = 0, int max = 8) =>
        new(key, key, "EU", "lobby-" + key, port, "127.0.0.1", players, max);

    [Fact]
    public void Choose_KeepsRunningPreference_ElseNearestWithSeat_ElseNearestFull()
    {
        var a = Server("a", 1, players: 3);
        var b = Server("b", 2, players: 8);
        var c = Server("c", 3, players: 1);
        var stopped = Server("s", null);
        var pings = new Dictionary<string, int?> { ["a"] = 20, ["b"] = 5, ["c"] = null, ["s"] = 1 };

        Assert.Same(b, GameServerChoice.Choose([a, b, c, stopped], pings, "b"));
        Assert.Same(a, GameServerChoice.Choose([a, b, c, stopped], pings, "s"));
        Assert.Same(a, GameServerChoice.Choose([a, b, c], pings, null));
        Assert.Same(c, GameServerChoice.Choose([b, c], new Dictionary<string, int?>(), "gone"));
        Assert.Same(b, GameServerChoice.Choose([b, Server("f", 4, players: 9)], pings, null));
        Assert.Null(GameServerChoice.Choose([stopped], pings, "s"));
        Assert.Null(stopped.Session);
        Assert.Equal(new GameSession("lobby-a", 1), a.Session);
    }

    [Theory]
    [InlineData("host", "host", null)]
    [InlineData(" host:8080 ", "host", 8080)]
    [InlineData("[::1]:27015", "::1", 27015)]
    [InlineData("[::1]", "::1", null)]
    [InlineData("fe80::1", "fe80::1", null)]
    public void ParseTarget_Splits(string target, string addr, int? port) =>
        Assert.Equal((addr, port), GameServerChoice.ParseTarget(target));

    [Theory]
    [InlineData("")]
    [InlineData("host:0")]
    [InlineData("host:65536")]
    [InlineData("host:x")]
    [InlineData(":8080")]
    [InlineData("[]:1")]
    [InlineData("[::1]:0")]
    [InlineData("[::1]x")]
    public void ParseTarget_RejectsBadForms(string target) => Assert.Null(GameServerChoice.ParseTarget(target));

    [Fact]
    public async Task Ping_TimesTcpConnect_AndGivesNullForClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var ms = await GameServerChoice.PingAsync($"127.0.0.1:{port}", tries: 2);
        Assert.True(ms >= 1);
        listener.Stop();
        Assert.Null(await GameServerChoice.PingAsync($"127.0.0.1:{port}", tries: 1, TimeSpan.FromSeconds(1)));
        Assert.Null(await GameServerChoice.PingAsync("[bad"));
    }
}
