using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;

namespace Calvovik.Core;

/// Picking a server from the list, and timing one.
public static class GameServerChoice
{
	/// A running server, preferably one with a seat to spare, otherwise the
	/// nearest running one; null when none is running.
	///
	/// <c>preferred</c> is the key the player picked last time; while that server is
	/// still running it is kept. A server that has stopped isn't one anyone can
	/// join, so that drops the preference.
	public static GameServer? Choose(
		IReadOnlyList<GameServer> servers,
		IReadOnlyDictionary<string, int?> pings,
		string? preferred)
	{
		if (preferred is not null)
		{
			var kept = servers.FirstOrDefault(s => s.Key == preferred);
			if (kept is not null && kept.Online) return kept;
		}

		var running = servers.Where(s => s.Online).ToList();

		// With nobody running there's nothing to pick.

		int ping(GameServer s) => pings.TryGetValue(s.Key, out var t) && t is { } v ? v : int.MaxValue;
		// Servers with no ping entry, or a null one, sort last, and ties go to the emptier server.
		// When every running server is full, the nearest running one is picked anyway.
		return running.Where(s => !s.Full).OrderBy(ping).ThenBy(s => s.Players).FirstOrDefault()
			?? running.OrderBy(ping).FirstOrDefault();
	}

	/// Split <c>addr:port</c> into host and port. The port is optional, and an IPv6
	/// address needs brackets to carry one.
	public static (string Addr, int? Port)? ParseTarget(string target)
	{
		target = target.Trim();
		if (target.Length == 0) return null;

		if (target.StartsWith('['))
		{
			var end = target.IndexOf(']');
			// Rejects a missing ']' (IndexOf gives -1) and an empty "[]" (end is 1).
			if (end < 2) return null;
			var addr = target[1..end];
			var rest = target[(end + 1)..];
			if (rest.Length == 0) return (addr, null);
			// Anything after ']' must be ':' followed by a port from 1 to 65535, so "[::1]x" and
			// "[::1]:0" both give null.
			if (!rest.StartsWith(':') ||
				!int.TryParse(rest[1..], out var bracketed) || bracketed is <= 0 or > 65535)
				return null;
			return (addr, bracketed);
		}

		var colons = target.Count(c => c == ':');
		if (colons == 0) return (target, null);
		if (colons > 1) return (target, null); // unbracketed IPv6, tcp port unknown

		var split = target.IndexOf(':');
		// split <= 0 rejects an empty host such as ":8080".
		if (!int.TryParse(target[(split + 1)..], out var port) || port <= 0 || port > 65535 || split <= 0)
			return null;
		return (target[..split], port);
	}

	/// Best round-trip time we can see, or null when <c>target</c> is unreachable at
	/// all. With a port it times a TCP connect, without one an ICMP ping.
	public static async Task<int?> PingAsync(
		string target, int tries = 3, TimeSpan? timeout = null, CancellationToken ct = default)
	{
		var parsed = ParseTarget(target);
		if (parsed is not { } parts) return null;
		var (host, tcpPort) = parts;

		var limit = timeout ?? TimeSpan.FromSeconds(2);
		int? best = null;
		// Cancelling stops further tries but keeps the best time so far. For example, samples of
		// 40, null and 35 give 35.
		for (var i = 0; i < tries && !ct.IsCancellationRequested; i++)
		{
			var sample = tcpPort is { } p ? await TcpOnce(host, p, limit, ct) : await IcmpOnce(host, limit);
			if (sample is { } rtt && (best is null || rtt < best.Value)) best = rtt;
		}
		return best;
	}

	static async Task<int?> TcpOnce(string host, int port, TimeSpan limit, CancellationToken ct)
	{
		// The linked source makes one time limit cover the DNS lookup and the connect together.
		using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		cts.CancelAfter(limit);

		IPAddress[] addresses;
		try
		{
			addresses = IPAddress.TryParse(host, out var literal)
				? [literal]
				: await Dns.GetHostAddressesAsync(host, cts.Token);
		}
		catch (Exception e) when(e is SocketException or OperationCanceledException or ArgumentException)
		{
			return null;
		}
		if (addresses.Length == 0) return null;

		// Only the first resolved address is timed.
		using var socket = new Socket(addresses[0].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
		var sw = Stopwatch.StartNew();
		try
		{
			await socket.ConnectAsync(new IPEndPoint(addresses[0], port), cts.Token);
			// A connect that finished in under a millisecond is still a real
			// round trip; reporting 0 would claim it wasn't.
			return (int)Math.Max(1, sw.ElapsedMilliseconds);
		}
		catch (Exception e) when(e is SocketException or OperationCanceledException)
		{
			// Refused, timed out and unreachable are all the same answer here.
			return null;
		}
	}

	static async Task<int?> IcmpOnce(string host, TimeSpan limit)
	{
		try
		{
			using var ping = new Ping();
			// The limit is truncated to whole milliseconds, so 2 s becomes 2000.
			var reply = await ping.SendPingAsync(host, (int)limit.TotalMilliseconds);
			// A round trip under 1 ms reports 1, the same as the TCP path.
			return reply.Status == IPStatus.Success ? (int)Math.Max(1, reply.RoundtripTime) : null;
		}
		catch (Exception e) when(
			e is PingException or SocketException or ArgumentException or InvalidOperationException)
		{
			// Name resolution and raw-socket permission failures count as
			// unreachable rather than as an error.
			return null;
		}
	}
}
