// Stand-in for the network's server: not the real server. It answers the
// client's API from the in-memory state seeded by seed.json, serves the website's sign-in pages,
// and serves updates from the folder given with --updates.
using System.Net;
using System.Text.Json.Nodes;
using Calvovik.StubServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var updates = builder.Configuration["updates"];
var app = builder.Build();
app.UseWebSockets();
var world = World.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
// --steamCheck off|warn|require overrides the seed's, to try the Steam rules.
world.SteamCheck = builder.Configuration["steamCheck"] ?? world.SteamCheck;

IResult Error(string code, int status = 400, string? challenge = null) =>
    Results.Json(challenge is null ? new { error = code } : new { error = code, challenge }, World.Json, statusCode: status);
IResult Signed(Account a) => Results.Json(new { token = world.Issue(a), account = new { id = a.Id, name = a.Name } }, World.Json);
Account? Who(HttpRequest r) =>
    r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && world.Tokens.TryGetValue(h[7..], out var a) ? a : null;
object Link(Link? l) => l is null ? null! : new { id = l.Id, name = l.Name };

app.MapGet("api/account/options", () => new { steam = true, discord = true, registration = world.Registration });

app.MapPost("api/auth/login", (Credentials body) =>
{
    lock (world)
    {
        var account = world.Find(body.Name);
        if (account is { Failures: >= 5 }) return Error("too many attempts", 429);
        if (account is null || account.Password != body.Password)
        {
            if (account is not null) account.Failures++;
            return Error("wrong name or password", 401);
        }
        account.Failures = 0;
        return account.TwoFactor ? Error("two factor required", 401, world.Challenge(account)) : Signed(account);
    }
});

app.MapPost("api/auth/code", (CodeAnswer body) =>
{
    lock (world)
    {
        if (string.IsNullOrWhiteSpace(body.Code)) return Error("invalid code");
        if (body.Challenge is null || !world.Challenges.TryGetValue(body.Challenge, out var c)) return Error("invalid code", 401);
        if (c.Until < DateTime.UtcNow)
        {
            world.Challenges.Remove(body.Challenge);
            return Error("two factor required", 401, world.Challenge(c.Account));
        }
        if (!string.Equals(body.Code.Trim(), c.Code, StringComparison.OrdinalIgnoreCase)) return Error("wrong code", 401);
        world.Challenges.Remove(body.Challenge);
        return Signed(c.Account);
    }
});

app.MapPost("api/auth/browser", (CodeAnswer body) =>
{
    lock (world)
        return body.Code is not null && world.BrowserCodes.Remove(body.Code, out var a) ? Signed(a) : Error("invalid code", 401);
});

app.MapGet("api/auth/me", (HttpRequest r) =>
{
    lock (world)
        return Who(r) is { } a ? Results.Json(new { id = a.Id, name = a.Name }, World.Json) : Error("not logged in", 401);
});

app.MapGet("api/account/me", (HttpRequest r) =>
{
    lock (world)
        return Who(r) is { } a
            ? Results.Json(new
            {
                account = new { id = a.Id, name = a.Name },
                details = new { id = a.Id, name = a.Name, email = a.Email, hasPassword = a.Password != "",
                    steam = Link(a.Steam), discord = Link(a.Discord), createdAt = a.CreatedAt },
            }, World.Json)
            : Error("not logged in", 401);
});

app.MapPost("api/auth/logout", (HttpRequest r) =>
{
    lock (world) world.Tokens.Remove(r.Headers.Authorization.ToString().Replace("Bearer ", ""));
    return Results.NoContent();
});

app.MapGet("api/status", (HttpRequest r) =>
{
    lock (world)
    {
        // Each game server's ping target is this stand-in's own address.
        var games = world.Games.Select(g => { var o = g!.DeepClone(); o["ping"] = r.Host.Value; return o; });
        return Results.Json(new
        {
            name = world.Name, auth = "password", registration = world.Registration,
            driversOnline = Hub.Online, drivers = world.Accounts.Count,
            plugin = world.Plugin is { } p ? new { version = p.Version, sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(p.Bytes)), size = p.Bytes.Length } : null,
            games, support = $"{r.Scheme}://{r.Host}/", steamCheck = world.SteamCheck,
        }, World.Json);
    }
});

app.MapGet("api/news", () => { lock (world) return Results.Json(new { news = world.News }, World.Json); });

app.MapPost("api/map/key", (HttpRequest r) =>
{
    lock (world)
        return Who(r) is null ? Error("not logged in", 401)
            : Results.Json(new { key = World.NewSecret(8), expiresAt = DateTimeOffset.UtcNow.AddDays(7) }, World.Json);
});

app.MapGet("api/plugin/calvovik.dll", () =>
    world.Plugin is { } p ? Results.Bytes(p.Bytes, "application/octet-stream") : Error("no plugin published", 404));

// The update files: manifest.json, manifest.sig and files/<sha256> in the --updates folder.
app.MapGet("api/client/{**path}", (string path) =>
{
    var file = updates is null ? null : Path.GetFullPath(Path.Combine(updates, path));
    return file is not null && file.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(updates!)) + Path.DirectorySeparatorChar) && File.Exists(file)
        ? Results.File(file, "application/octet-stream") : Results.NotFound();
});

// The website's sign-in pages: a form, then back to the client with a one-time code.
app.MapGet("{view:regex(^(login|register)$)}", (string view, HttpRequest r) =>
    Results.Content(Website.Form(view, r.Query["provider"], r.Query["return"], r.Query["state"], null), "text/html"));

app.MapPost("{view:regex(^(login|register)$)}", async (string view, HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    string provider = f["provider"].ToString(), back = f["return"].ToString(), state = f["state"].ToString();
    string name = f["name"].ToString().Trim(), password = f["password"].ToString();
    lock (world)
    {
        Account? account;
        string? problem = null;
        if (provider is "steam" or "discord")
        {
            // The provider's own name stands for its sign-in: a linked account signs in, an
            // unknown name gets a new account linked to it.
            account = world.Accounts.FirstOrDefault(a => (provider == "steam" ? a.Steam : a.Discord)?.Name == name);
            if (account is null && name != "")
            {
                var link = new Link { Id = World.NewSecret(8), Name = name };
                account = new Account { Id = World.NewSecret(4), Name = name, CreatedAt = DateTime.UtcNow.ToString("O") };
                if (provider == "steam") account.Steam = link; else account.Discord = link;
                world.Accounts.Add(account);
            }
        }
        else if (view == "register")
        {
            account = null;
            if (name.Length < 3) problem = "invalid name";
            else if (world.Find(name) is not null) problem = "name taken";
            else if (password.Length < 8) problem = "weak password";
            else world.Accounts.Add(account = new Account
                { Id = World.NewSecret(4), Name = name, Password = password, CreatedAt = DateTime.UtcNow.ToString("O") });
        }
        else
        {
            account = world.Find(name) is { } a && a.Password == password && password != "" ? a : null;
            if (account is null) problem = "wrong name or password";
        }
        if (account is null) return Results.Content(Website.Form(view, provider, back, state, problem ?? "invalid name"), "text/html");
        var code = World.NewSecret();
        world.BrowserCodes[code] = account;
        return Results.Redirect($"{back}?code={code}&state={Uri.EscapeDataString(state)}");
    }
});

app.Map("ws/driver", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    await Hub.RunAsync(await c.WebSockets.AcceptWebSocketAsync(), world);
    return Results.Empty;
});

// The live map: the last telemetry of every connected driver.
app.MapGet("map", () => Results.Content(Website.Page("Drivers", "<ul>"
    + string.Concat(Hub.Drivers.Select(d => $"<li>{E(d.Account.Name)}: {E(d.Telemetry?.ToJsonString() ?? "no data")}</li>"))
    + "</ul>"), "text/html"));

// The website's pages behind the client's "On the website" buttons: what the stand-in holds.
string E(object? s) => WebUtility.HtmlEncode(s?.ToString() ?? "");
string Rows(JsonArray rows, Func<JsonNode, string> row) => "<ul>" + string.Concat(rows.Select(r => $"<li>{row(r!)}</li>")) + "</ul>";
string Names(JsonNode? names) => E(string.Join(", ", names!.AsArray().Select(n => (string?)n)));

app.MapGet("convoys", () =>
{
    lock (world)
        return Results.Content(Website.Page("Convoys", Rows(world.Convoys, c =>
            $"<b>{E(c["title"])}</b> {E(c["start"])} → {E(c["destination"])}, {E(c["startsAt"])}; members: {Names(c["members"])}")), "text/html");
});

app.MapGet("contracts", () =>
{
    lock (world)
        return Results.Content(Website.Page("Contracts", Rows(world.Contracts, k =>
            $"<b>{E(k["title"])}</b> {E(k["from"])} → {E(k["to"])}, reward {E(k["reward"])}; drivers: {Names(k["drivers"])}")), "text/html");
});

// The economy page, with the stand-in's one way to move money: a form that books an entry on a driver's account.
IResult Economy(string? problem = null)
{
    lock (world)
        return Results.Content(Website.Page("Economy", $"<p class=\"problem\">{E(problem)}</p>"
            + "<form method=\"post\" action=\"/economy\"><label>Driver <input name=\"name\"></label> <label>Amount <input name=\"amount\"></label>"
            + " <label>Kind <input name=\"kind\"></label> <button type=\"submit\">Book</button></form>"
            + string.Concat(world.Accounts.Select(a => $"<h2>{E(a.Name)}: {a.Balance}</h2>"
                + Rows(a.Ledger, e => $"{E(e["at"])} {E(e["kind"])} {E(e["amount"])}")))), "text/html", statusCode: problem is null ? 200 : 400);
}

app.MapGet("economy", () => Economy());

app.MapPost("economy", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    var kind = f["kind"].ToString().Trim();
    Account? account;
    object pushed;
    lock (world)
    {
        account = world.Find(f["name"]);
        if (account is null) return Economy("unknown driver");
        if (!long.TryParse(f["amount"], out var amount) || kind == "") return Economy("a whole amount and a kind are needed");
        var entry = new JsonObject
        {
            ["id"] = account.Ledger.Select(e => (long)e!["id"]!).DefaultIfEmpty().Max() + 1,
            ["at"] = DateTime.UtcNow.ToString("O"), ["kind"] = kind, ["amount"] = amount,
        };
        account.Ledger.Insert(0, entry);
        account.Balance += amount;
        pushed = new { t = "economy.entry", balance = account.Balance, entry };
    }
    // The driver's client, when connected, gets the entry at once.
    foreach (var d in Hub.Drivers.Where(d => d.Account == account)) await d.SendAsync(pushed);
    return Results.Redirect("/economy");
});

app.Run();

record Credentials(string? Name, string? Password);
record CodeAnswer(string? Challenge, string? Code);
