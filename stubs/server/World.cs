// Stand-in for the network's server: its in-memory state, seeded from seed.json. Not the real server.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calvovik.StubServer;

public sealed class Link
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class Account
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
    public bool TwoFactor { get; set; }
    public Link? Steam { get; set; }
    public Link? Discord { get; set; }
    public string? Vtc { get; set; }
    public string? Muted { get; set; }
    public string CreatedAt { get; set; } = "";
    public long Balance { get; set; }
    public JsonArray Ledger { get; set; } = [];
    public int Failures { get; set; }
}

/// <summary>Everything the stand-in knows. Callers hold the lock on it while they read or change it.</summary>
public sealed class World
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public required string Name { get; init; }
    public required string Registration { get; init; }
    public required string SteamCheck { get; set; }
    public required int ChatMax { get; init; }
    public required List<Account> Accounts { get; init; }
    public required JsonArray Vtcs { get; init; }
    public required JsonArray News { get; init; }
    public required JsonArray Games { get; init; }
    public required JsonArray Convoys { get; init; }
    public required JsonArray Contracts { get; init; }
    public (string Version, byte[] Bytes)? Plugin { get; init; }

    public readonly Dictionary<string, Account> Tokens = [];
    public readonly Dictionary<string, (Account Account, string Code, DateTime Until)> Challenges = [];
    public readonly Dictionary<string, Account> BrowserCodes = [];

    public static World Load(string file)
    {
        var seed = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        var plugin = seed["plugin"];
        return new World
        {
            Name = (string)seed["name"]!,
            Registration = (string)seed["registration"]!,
            SteamCheck = (string)seed["steamCheck"]!,
            ChatMax = (int)seed["chatMax"]!,
            Accounts = seed["accounts"].Deserialize<List<Account>>(Json)!,
            Vtcs = seed["vtcs"]!.AsArray(),
            News = seed["news"]!.AsArray(),
            Games = seed["games"]!.AsArray(),
            Convoys = seed["convoys"]!.AsArray(),
            Contracts = seed["contracts"]!.AsArray(),
            Plugin = plugin is null ? null : ((string)plugin["version"]!, System.Text.Encoding.UTF8.GetBytes((string)plugin["text"]!)),
        };
    }

    public static string NewSecret(int bytes = 16) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    public Account? Find(string? name) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public string Issue(Account account)
    {
        var token = NewSecret();
        Tokens[token] = account;
        return token;
    }

    /// <summary>A new second-factor ticket; the code goes to the console in place of the mail.</summary>
    public string Challenge(Account account)
    {
        var ticket = NewSecret();
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        Challenges[ticket] = (account, code, DateTime.UtcNow.AddMinutes(10));
        Console.WriteLine($"[mail to {account.Email}] login code for {account.Name}: {code}");
        return ticket;
    }

    public JsonNode? VtcOf(string? tag) => tag is null ? null : Vtcs.FirstOrDefault(v => (string?)v!["tag"] == tag)?.DeepClone();
}
