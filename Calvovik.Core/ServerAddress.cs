/*
 * Turns a typed server address into an http or https base Uri, accepting ws and wss as the same
 * endpoint, and derives the driver WebSocket Uri from that base.
 */
namespace Calvovik.Core;

// ws:// and http://, and their s(ecure) counterparts, are the same endpoint
public static class ServerAddress
{
	public static Uri Normalize(string input)
	{
		var text = (input ?? "").Trim();
		if (text.Length == 0) throw new AddressException("core.address.empty");

		// Without a scheme, "host:8080" would not parse as host and port, so http is assumed.
		if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;

		if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
			throw new AddressException("core.address.invalid");

		var scheme = uri.Scheme switch
		{
			"http" or "ws" => "http",
			"https" or "wss" => "https",
			_ => throw new AddressException("core.address.scheme"),
		};

		return new UriBuilder(scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port).Uri;
	}

	public static Uri DriverSocket(Uri baseUri)
	{
		var ws = new UriBuilder(baseUri)
		{
			Scheme = baseUri.Scheme == "https" ? "wss" : "ws",
			Path = "/ws/driver",
		};
		if (baseUri.IsDefaultPort) ws.Port = -1;
		return ws.Uri;
	}
}

public sealed class AddressException(string key) : FormatException(key), ILocalizedError
{
	public Text Text { get; } = Text.Of(key);
}
