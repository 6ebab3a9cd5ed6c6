namespace Calvovik.Core;

/// <summary>A game server as advertised by the game lobby directory.</summary>
/// <param name="Key">Lobby directory key.</param>
/// <param name="Name">Server name.</param>
/// <param name="Region">Region code, or null when unknown.</param>
/// <param name="Id">Lobby id — the join target.</param>
/// <param name="Port">Game port, or null when the lobby does not disclose one.</param>
/// <param name="Ping">Where to time the server from: <c>addr[:port]</c> for <see cref="GameServerChoice.PingAsync"/>, or null.</param>
/// <param name="Players">Players currently on the server.</param>
/// <param name="MaxPlayers">Slot capacity.</param>
public sealed partial record GameServer(
    string Key, string Name, string? Region, string Id,
    int? Port, string? Ping, int Players, int MaxPlayers)
{
    /// <summary>
    /// At or over capacity counts as full, so a lobby reporting more players than slots still reads
    /// as full, and a MaxPlayers of 0 is always full.
    /// </summary>
    public bool Full => Players >= MaxPlayers;
    /// <summary>
    /// Port!.Value throws when Port is null, so Online must only be true for servers whose lobby
    /// disclosed a port. Otherwise no session is offered.
    /// </summary>
    public GameSession? Session => Online ? new(Id, Port!.Value) : null;
}

/// <summary>Server status summary. Plugin + Support come from the server, SteamCheck is local.</summary>
public sealed record ServerStatus(
    string Name,
    string Auth,
    string Registration,
    int DriversOnline,
    int Drivers,
    PluginInfo Plugin,
    GameSession? Game = null,
    IReadOnlyList<GameServer>? Games = null,
    string? Support = null,
    string? SteamCheck = null);

/// <summary>Which login methods are allowed, and the registration policy. Null = offline.</summary>
public sealed record AccountOptions(bool Steam, bool Discord, string Registration);

/// <summary>One entry of the server's post list. Url is null until ListNewsAsync fills it.</summary>
public sealed record NewsItem(string Date, string Title, string Text, string? Url);

/// <summary>The latest posts, newest first. Length is the server's limit.</summary>
public sealed record NewsList(IReadOnlyList<NewsItem> News);

/// <summary>The key that opens the live map for this account.</summary>
/// <param name="ExpiresAt">The key works until this moment.</param>
public sealed record MapKey(string Key, DateTimeOffset ExpiresAt);
