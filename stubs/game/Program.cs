// Stand-in for the game with the CALVOVIK plugin: not the game. It sends a
// telemetry datagram each second to the client on 127.0.0.1:30001, and answers each join request
// it gets on 30002 with "joining", then "joined", for that id and port.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

var client = new IPEndPoint(IPAddress.Loopback, 30001);
using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 30002));
Console.WriteLine("game stand-in: telemetry to 127.0.0.1:30001, join requests on 127.0.0.1:30002");

async Task Send(object datagram) => await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(datagram), client);

_ = Task.Run(async () =>
{
    for (var tick = 0; ; tick++)
    {
        await Send(new { t = "telemetry", speed = 60 + tick % 20, x = 1000.5 + tick, z = -2000.25, truck = "stand-in truck" });
        await Task.Delay(1000);
    }
});

while (true)
{
    UdpReceiveResult r;
    try { r = await udp.ReceiveAsync(); }
    catch (SocketException) { continue; }   // the client not listening yet
    JsonObject? join = null;
    try { join = JsonNode.Parse(r.Buffer) as JsonObject; } catch (JsonException) { }
    if (join is null || (string?)join["t"] != "join") continue;
    var (id, port) = ((string?)join["id"], (int?)join["port"]);
    Console.WriteLine($"joining {id}:{port}");
    await Send(new { t = "join", id, port, state = "joining" });
    await Task.Delay(1500);
    await Send(new { t = "join", id, port, state = "joined" });
}
