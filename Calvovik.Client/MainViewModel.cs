/*
 * Holds the state of the client's main window and runs its workflow. At start it loads the
 * settings, then either resumes a saved session or signs the driver in by password, two-factor
 * code or browser. After login it enters a dashboard: it starts a TelemetryBridge, polls the
 * server status every ten seconds, and keeps the game server choice, join session, plugin and
 * self-update state in step. Bridge events arrive off the UI thread and are posted to the
 * dispatcher, and each handler first checks that its bridge is still the current one. Texts are
 * kept as Text keys and translated when read, so a language change only needs a rebuild of the log
 * and a notify-all.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Calvovik.Core;
using ClientSettings = Calvovik.Core.ClientSettings;

namespace Calvovik.Client;

/// <summary>Holds the view state. No UI code in here.</summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Upper bound for both logEntries and the visible Log; AddLog trims the oldest entries beyond
    /// it.
    /// </summary>
    private const int MaxLogLines = 200;
    private readonly Dispatcher ui;
    /// <summary>
    /// Untranslated log entries, newest first, kept in step with Log so RebuildLog can render every
    /// line again in a new language.
    /// </summary>
    private readonly List<(DateTime At, Text Text)> logEntries = [];
    private readonly ClientSettings settings;
    private readonly DispatcherTimer statusTimer;
    private readonly DispatcherTimer updateTimer;

    /// <summary>
    /// Null until StartAsync or a login has normalized a server address; each login attempt
    /// disposes it and creates a new one, and ShutdownAsync disposes it.
    /// </summary>
    private ApiClient? api;
    /// <summary>
    /// The live bridge; every dispatched bridge handler compares its sender against this field, so
    /// callbacks from a stopped or replaced bridge are dropped.
    /// </summary>
    private TelemetryBridge? bridge;
    private string? token;

    // --- live map key: fetched after login, then again every few days ---
    private string? mapKey;
    /// <summary>
    /// False until a key request has completed, even one that returned no key; LiveMapUrl stays
    /// null until then.
    /// </summary>
    private bool mapKeyChecked;
    private DateTime mapKeyAt;

    /// <summary>The last status from the server; the plugin check comes from here.</summary>
    private ServerStatus? lastStatus;
    /// <summary>
    /// Incremented on every RefreshStatusAsync call; a reply is applied only if no newer call has
    /// started in the meantime.
    /// </summary>
    private int statusRequest;

    /// <summary>
    /// Reads the saved settings straight into the backing fields, so no change notifications fire,
    /// and seeds GameServers with the empty-key Auto entry, which stays at index 0 from then on.
    /// </summary>
    public MainViewModel(Dispatcher ui)
    {
        this.ui = ui;
        settings = ClientSettings.Load(AppPaths.Settings);
        serverUrl = settings.ServerUrl;
        driverName = settings.DriverName;
        autoJoin = settings.AutoJoin;
        selectedServerKey = settings.GameServer ?? "";
        GameServers.Add(new ServerOption(""));

        statusTimer = new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Background,
            async (_, _) => await RefreshStatusAsync(), ui);
        // The DispatcherTimer constructor that takes a callback starts the timer at once; status
        // polling must wait for login, so EnterDashboardAsync starts it and LogoutAsync stops it.
        statusTimer.Stop();

        // Left running from construction: its ticks count toward the periodic update check and
        // retry an update that waits for the game to stop.
        updateTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
            async (_, _) => await UpdateTickAsync(), ui);

        // The language changed: rebuild every text.
        L.PropertyChanged += (_, e) =>
        {
            // Only a change of the localizer's Version means a new language; other property
            // changes are ignored.
            if (e.PropertyName != nameof(Loc.Version)) return;
            RebuildLog();
            UpdateServerTexts();
            // An empty property name tells WPF that every property changed, so all translated text
            // properties are read again.
            Notify(string.Empty);
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<Language> Languages => L.Languages;

    public Language SelectedLanguage
    {
        get => L.Current;
        set
        {
            // Ignores a null from the combo box and re-selecting the current language, so the
            // settings file is not rewritten needlessly.
            if (value is null || value.Code == L.Current.Code) return;
            L.Set(value.Code);
            settings.Language = value.Code;
            settings.Save(AppPaths.Settings);
        }
    }

    public bool IsLoggedIn { get => isLoggedIn; private set => Set(ref isLoggedIn, value); }
    private bool isLoggedIn;

    public bool IsBusy { get => isBusy; private set => Set(ref isBusy, value); }
    private bool isBusy;

    public string ServerUrl { get => serverUrl; set => Set(ref serverUrl, value); }
    private string serverUrl;

    public string DriverName { get => driverName; set => Set(ref driverName, value); }
    private string driverName;

    public bool HasWebsite => loginOptions is not null;
    public bool HasDiscord => loginOptions?.Discord == true;
    private AccountOptions? loginOptions;
    private CancellationTokenSource? browserLogin;
    public bool IsWaitingForBrowser => browserLogin is not null;
    private string? twoFactorChallenge;
    public bool NeedsCode => twoFactorChallenge is not null;

    /// <summary>Wrong codes entered against the current challenge.</summary>
    private int wrongCodes;
    private const int MaxWrongCodes = 5;

    private Text? loginError;

    /// <summary>
    /// Binds as an empty string rather than null when there is no error.
    /// </summary>
    public string? LoginErrorText => loginError is null ? "" : L.T(loginError);
    private Text? LoginError
    {
        get => loginError;
        // Notifies LoginErrorText rather than this property, since only the translated text is
        // bound.
        set { loginError = value; Notify(nameof(LoginErrorText)); }
    }

    public string AccountName { get => accountName; private set => Set(ref accountName, value); }
    private string accountName = "";

    public AccountDetails? AccountDetails { get => accountDetails; private set => Set(ref accountDetails, value); }
    private AccountDetails? accountDetails;
    private string? localSteamId;
    private Health serverHealth;
    private (int connected, int known)? driverCounts;
    public string? LocalSteamId { get => localSteamId; private set => Set(ref localSteamId, value); }
    private DateTime newsAt;
    public string SteamCheck { get => steamCheck; private set => Set(ref steamCheck, value); }
    private string steamCheck = "off";
    private string serverName = "";
    private Text serverText = Text.Of("client.server.stopped");
    private Health gameHealth;
    private Health pluginHealth;
    private IReadOnlyList<NewsItem> news = [];
    /// <summary>The values the details page expects: ok, mismatch, notRunning, notLinked.</summary>
    public string? SteamStatus
    {
        get
        {
            // Checked in order: no details yet gives null, no linked Steam account gives
            // notLinked, no local Steam id gives notRunning, and only then are the two ids
            // compared; linked id A with local id B gives mismatch.
            var details = AccountDetails;
            if (details is null) return null;
            if (details.Steam is null) return "notLinked";
            if (LocalSteamId is null) return "notRunning";
            return LocalSteamId == details.Steam.Id ? "ok" : "mismatch";
        }
    }

    public string ServerName { get => serverName; private set => Set(ref serverName, value); }
    public string ServerText => L.T(serverText);
    public Health ServerHealth { get => serverHealth; private set => Set(ref serverHealth, value); }

    /// <summary>
    /// Deconstructs the nullable tuple; after a failed status request driverCounts is null and a
    /// dash is shown. With (3, 12) the summary gets the connected phrase for 3 and n = 12.
    /// </summary>
    public string DriversText => driverCounts is var (connected, drivers)
        ? L.T("client.drivers.summary",
            ("connected", L.T("client.drivers.connected", ("n", connected))),
            ("n", drivers))
        : "–";
    public int? DriversConnected => driverCounts?.connected;

    public IReadOnlyList<NewsItem> News { get => news; private set => Set(ref news, value); }

    // --- chat ---
    public ChatBook Chat { get; } = new();
    private string? supportUrl;
    public event Action? ChatChanged;

    /// <summary>
    /// Resolves to false without sending when there is no bridge or the chat book reports it is not
    /// available.
    /// </summary>
    public Task<bool> SendChatAsync(string channel, string text)
        => bridge is { } b && Chat.Available
            ? b.SendChatAsync("chat.send", channel, text)
            : Task.FromResult(false);

    // --- convoys ---
    public ConvoyBook Convoys { get; } = new();
    public event Action? ConvoysChanged;
    /// <summary>
    /// The join flag picks the convoy.join or convoy.leave command; false without sending when
    /// there is no bridge or the convoy book is unavailable.
    /// </summary>
    public Task<bool> SendConvoyAsync(string id, bool join)
        => bridge is { } b && Convoys.Available
            ? b.SendConvoyAsync(join ? "convoy.join" : "convoy.leave", id)
            : Task.FromResult(false);

    // --- contracts ---
    public ContractBook Contracts { get; } = new();
    public event Action? ContractsChanged;
    /// <summary>
    /// Same pattern as convoys, with the contract.join and contract.leave commands.
    /// </summary>
    public Task<bool> SendContractAsync(string id, bool join)
        => bridge is { } b && Contracts.Available
            ? b.SendContractAsync(join ? "contract.join" : "contract.leave", id)
            : Task.FromResult(false);

    // --- economy ---
    public EconomyBook Economy { get; } = new();
    public event Action? EconomyChanged;

    /// <summary>Opens a page of the website in the browser, in the current language.</summary>
    public void OpenWebsitePage(string path)
    {
        // Nothing to open before a server address has been set through StartAsync or a login.
        if (api is null) return;
        // The path is resolved against the server's base address, and the current language code is
        // appended as the lang query parameter.
        OpenExternal(new Uri(api.BaseUri, path + "?lang=" + Uri.EscapeDataString(L.Current.Code)).ToString());
    }
    private void ResetChat()
    {
        // Each book is handed a null message, which StopBridgeAsync relies on to clear them when
        // the bridge goes away; an event fires only when Handle reports true.
        if (Convoys.Handle(null)) ConvoysChanged?.Invoke();
        if (Contracts.Handle(null)) ContractsChanged?.Invoke();
        if (Economy.Handle(null)) EconomyChanged?.Invoke();
        if (Chat.Handle(null)) ChatChanged?.Invoke();
    }

    public string? SupportUrl { get => supportUrl; private set => Set(ref supportUrl, value); }
    /// <summary>
    /// Three-part version of this assembly, or ? when it has none; CurrentVersion parses this same
    /// string.
    /// </summary>
    public static string ClientVersion { get; } = typeof(MainViewModel).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "?";
    public string DataFolder => AppPaths.Folder;
    private string? gameFolder;
    private Health sessionHealth;

    /// <summary>Set when the driver cancels the browser login, so no timeout is shown.</summary>
    private bool cancelledByDriver;

    public string GameText => L.T(gameText);
    private Text gameText = Text.Of("client.game.waiting");
    public Health GameHealth { get => gameHealth; private set => Set(ref gameHealth, value); }
    public string PluginText => L.T(pluginText);
    private Text pluginText = Text.Of("client.plugin.noFolder");
    public Health PluginHealth { get => pluginHealth; private set => Set(ref pluginHealth, value); }
    public string PluginButtonText => L.T(pluginButton);
    private Text pluginButton = Text.Of("client.plugin.install");
    public bool CanInstallPlugin { get => canInstallPlugin; private set => Set(ref canInstallPlugin, value); }
    private bool canInstallPlugin;
    /// <summary>
    /// Falls back to a translated not-found text when neither the saved setting nor the Steam
    /// search produced a folder.
    /// </summary>
    public string GameFolderText => gameFolder ?? L.T("client.folder.notFound");

    // --- multiplayer session: follows the convoy, by itself ---
    public string SessionText => L.T(sessionText);
    private Text sessionText = Text.Of("client.session.none");
    public Health SessionHealth { get => sessionHealth; private set => Set(ref sessionHealth, value); }

    /// <summary>Stay on it by itself, or meet it when the driver says so.</summary>
    public bool AutoJoin
    {
        get => autoJoin;
        set
        {
            // Set returns false for an unchanged value, so nothing is saved or sent to the bridge
            // then.
            if (!Set(ref autoJoin, value)) return;
            settings.AutoJoin = value;
            settings.Save(AppPaths.Settings);
            // The bridge is told at once, so a running game starts or stops following the join
            // target without a reconnect.
            bridge?.SetJoinTarget(joinTarget, value);
            UpdateSession();
        }
    }
    private bool autoJoin;

    /// <summary>The server was found and the game is running: the button can help right now.</summary>
    public bool CanJoinNow { get => canJoinNow; private set => Set(ref canJoinNow, value); }
    private bool canJoinNow;
    private bool gameRunning;
    private JoinStatus? joinStatus;

    /// <summary>
    /// Which game server: empty lets the client choose one itself.
    /// The list itself comes from the server.
    /// </summary>
    public string SelectedServerKey
    {
        get => selectedServerKey;
        set
        {
            // Empty means Auto and is stored as null in the settings.
            if (value is null || !Set(ref selectedServerKey, value)) return;
            settings.GameServer = value == "" ? null : value;
            settings.Save(AppPaths.Settings);
            ApplyServerChoice();
        }
    }
    private string selectedServerKey;

    /// <summary>One entry per game server, plus the default "Auto" at the top.</summary>
    public ObservableCollection<ServerOption> GameServers { get; } = [];
    public bool HasGameServers => servers.Count > 0;

    /// <summary>The game servers as cards: a ping of -1 is still being measured.</summary>
    public IEnumerable<object> GameServerCards => servers.Select(s => new
    {
        s.Key,
        s.Name,
        s.Region,
        s.Online,
        s.Full,
        s.Players,
        s.MaxPlayers,
        Ping = pings.TryGetValue(s.Key, out var ms) ? ms : -1,
        Chosen = chosenServer?.Key == s.Key
    });

    /// <summary>
    /// Replaced as a whole by SetServers on every status refresh; the choice, ping and text methods
    /// all read this list.
    /// </summary>
    private IReadOnlyList<GameServer> servers = [];

    /// <summary>Ping per game server in ms: null when it could not be measured.</summary>
    private readonly Dictionary<string, int?> pings = [];

    /// <summary>
    /// The key=ping-address string of the last completed ping run; a different string starts a new
    /// run before the one-minute interval is up.
    /// </summary>
    private string pingedTargets = "";
    private DateTime pingedAt;
    /// <summary>
    /// Guards against overlapping ping runs.
    /// </summary>
    private bool pinging;
    private GameServer? chosenServer;
    /// <summary>
    /// The session of chosenServer; handed to the bridge whenever it changes and matched against
    /// join reports in UpdateSession.
    /// </summary>
    private GameSession? joinTarget;

    /// <summary>The bridge could not start or was turned away: a retry without a new login.</summary>
    public bool CanReconnect { get => canReconnect; private set => Set(ref canReconnect, value); }
    private bool canReconnect;

    /// <summary>
    /// Unlike Set, no equality check: the property is notified on every call, which also refreshes
    /// its translation.
    /// </summary>
    private void SetText(ref Text field, Text value, string property)
    {
        field = value;
        Notify(property);
    }

    /// <summary>
    /// Entry point at window start: clears a finished update marker, starts an update check without
    /// awaiting it, then resumes a saved session or loads the login options.
    /// </summary>
    public async Task StartAsync()
    {
        // Must run before the update check, so the UpdatedTo marker of a successful update is
        // already cleared when CheckUpdateAsync compares against it.
        NoteFinishedUpdate();
        _ = CheckUpdateAsync(manual: false);
        var saved = SessionStore.Load();
        if (saved is null)
        {
            await LoadLoginOptionsAsync();
            return;
        }
        if (!TryServer(out var baseUri)) return;

        IsBusy = true;
        try
        {
            api = new ApiClient(baseUri);
            // A null answer means the saved token is no longer accepted; it is deleted so the next
            // start goes to the login form.
            var me = await api.MeAsync(saved);
            if (me is null)
            {
                SessionStore.Clear();
                LoginError = Text.Of("client.login.expired");
                return;
            }
            await EnterDashboardAsync(saved, me.Name);
        }
        catch (ApiException e) when (e.Code is "unreachable" or "timeout")
        {
            // The server is not answering: still go in, so the plugin works. The status page
            // shows that the server is off, and the token is checked again once it is back.
            await EnterDashboardAsync(saved, string.IsNullOrEmpty(DriverName) ? "?" : DriverName);
            // The dashboard is entered with the typed driver name, or ? when none, and the
            // connection error is added to the feed.
            AddLog(e.Text);
        }
        catch (ApiException e)
        {
            LoginError = e.Text;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Password login. A two-factor answer stores the challenge, which switches the view to code
    /// entry; any other API error becomes the login error.
    /// </summary>
    public async Task SubmitAsync(string password)
    {
        LoginError = null;
        if (!TryServer(out var baseUri)) return;
        if (string.IsNullOrWhiteSpace(DriverName) || string.IsNullOrEmpty(password))
        {
            LoginError = Text.Of("client.login.missing");
            return;
        }

        IsBusy = true;
        try
        {
            // Each attempt gets a new client for the address currently typed; the previous one is
            // disposed first.
            api?.Dispose();
            api = new ApiClient(baseUri);
            var result = await api.LoginAsync(DriverName.Trim(), password);
            await LoggedInAsync(baseUri, result);
        }
        catch (ApiException e) when (e.Code == "two factor required" && e.Challenge is not null)
        {
            SetChallenge(e.Challenge);
        }
        catch (ApiException e)
        {
            LoginError = e.Text;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The code for a login that asked for one.</summary>
    public async Task SubmitCodeAsync(string code)
    {
        // Does nothing without a pending challenge; a challenge is only set after SubmitAsync or
        // this method has created api, which the ! below relies on.
        if (twoFactorChallenge is null || !TryServer(out var baseUri)) return;
        // The code is trimmed and upper-cased before sending, so " ab12 " goes out as AB12.
        code = code.Trim().ToUpperInvariant();
        IsBusy = true;
        LoginError = null;
        try
        {
            api!.Dispose();
            api = new ApiClient(baseUri);
            var result = await api.CompleteLoginAsync(twoFactorChallenge, code);
            await LoggedInAsync(baseUri, result);
        }
        catch (ApiException e) when (e.Code == "two factor required" && e.Challenge is not null)
        {
            // A new challenge from the server resets wrongCodes to zero through SetChallenge, so
            // the message shows all five attempts left.
            SetChallenge(e.Challenge);
            LoginError = Text.Of("client.numbers.wrongCode", ("count", 0),
                ("left", Numbers.Word("client.numbers.left", MaxWrongCodes - wrongCodes)));
        }
        catch (ApiException e) when (e.Code == "wrong code" && ++wrongCodes < MaxWrongCodes)
        {
            // The catch filter itself counts the attempt. From zero, the first wrong code makes
            // wrongCodes 1 and shows 4 left; the fifth makes it 5, the filter fails, and the next
            // handler shows the server's own error text instead.
            LoginError = Text.Of("client.numbers.wrongCode", ("count", wrongCodes),
                ("left", Numbers.Word("client.numbers.left", MaxWrongCodes - wrongCodes)));
        }
        catch (ApiException e)
        {
            LoginError = e.Text;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void CancelCode()
    {
        SetChallenge(null);
        LoginError = null;
    }
    /// <summary>
    /// Every new or cleared challenge restarts the wrong code count.
    /// </summary>
    private void SetChallenge(string? challenge)
    {
        twoFactorChallenge = challenge;
        wrongCodes = 0;
        Notify(nameof(NeedsCode));
    }

    /// <summary>
    /// Sign in through the website: a link that the browser opens, then this client is
    /// told. The link is the same one the site shows, so what lands on screen is the
    /// real secure page, not a copy of it here.
    /// </summary>
    public async Task BrowserLoginAsync(string? provider, string? view)
    {
        LoginError = null;
        // Returns early while a browser login is already waiting, so only one runs at a time.
        if (IsWaitingForBrowser || !TryServer(out var baseUri)) return;

        // The whole browser round trip is limited to ten minutes; both the timeout and a driver's
        // cancel surface as OperationCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        // Stored so CancelBrowserLogin can reach it and IsWaitingForBrowser turns true.
        browserLogin = cts;
        Notify(nameof(IsWaitingForBrowser));
        try
        {
            api?.Dispose();
            api = new ApiClient(baseUri);
            // The sign-in link is opened through OpenExternal, so only an http or https address
            // reaches the shell.
            var result = await BrowserLogin.RunAsync(api, uri => OpenExternal(uri.ToString()),
                provider, view, L.Current.Code, cts.Token);
            await LoggedInAsync(baseUri, result);
        }
        catch (OperationCanceledException)
        {
            // Only the timeout reports an error; a cancel by the driver ends quietly.
            if (!cancelledByDriver) LoginError = Text.Of("client.login.browserTimeout");
        }
        catch (ApiException e)
        {
            LoginError = e.Text;
        }
        catch (System.Net.Sockets.SocketException)
        {
            LoginError = Text.Of("client.login.browserFailed");
        }
        finally
        {
            // Cleared before the using block disposes the source, and the cancel flag is reset for
            // the next attempt.
            browserLogin = null;
            cancelledByDriver = false;
            Notify(nameof(IsWaitingForBrowser));
        }
    }

    /// <summary>
    /// Marks the cancel as the driver's before cancelling, so BrowserLoginAsync can tell it apart
    /// from the timeout.
    /// </summary>
    public void CancelBrowserLogin() { if (browserLogin is not null) { cancelledByDriver = true; browserLogin.Cancel(); } }

    /// <summary>Before login: which server to talk to. It remembers the choice.</summary>
    public async Task SetServerAsync(string url)
    {
        // A blank entry falls back to the default server address.
        ServerUrl = string.IsNullOrWhiteSpace(url) ? ClientSettings.DefaultServerUrl : url.Trim();
        LoginError = null;
        await LoadLoginOptionsAsync();
    }

    /// <summary>Which sign in options the chosen server has, so the window can offer the same ones the site shows.</summary>
    private async Task LoadLoginOptionsAsync()
    {
        // A probe client is used only for this call; an unreachable server or a bad address leaves
        // options null, which hides both sign-in buttons.
        AccountOptions? options = null;
        try
        {
            using var probe = new ApiClient(ServerAddress.Normalize(ServerUrl));
            options = await probe.AccountOptionsAsync();
        }
        catch (Exception e) when (e is ApiException or AddressException) { }
        loginOptions = options;
        Notify(nameof(HasWebsite));
        Notify(nameof(HasDiscord));
    }

    private async Task LoggedInAsync(Uri baseUri, AuthResult result)
    {
        // The token is persisted before entering the dashboard so the next StartAsync can resume
        // it; the stored address drops the normalized trailing slash.
        SessionStore.Save(result.Token);
        settings.ServerUrl = baseUri.ToString().TrimEnd('/');
        settings.DriverName = result.Account.Name;
        settings.Save(AppPaths.Settings);
        await EnterDashboardAsync(result.Token, result.Account.Name);
    }

    /// <summary>
    /// Normalizes ServerUrl. On a bad address its error becomes the login error and baseUri is left
    /// null, and every caller returns when this gives false.
    /// </summary>
    private bool TryServer(out Uri baseUri)
    {
        try
        {
            baseUri = ServerAddress.Normalize(ServerUrl);
            return true;
        }
        catch (AddressException e)
        {
            LoginError = e.Text;
            baseUri = null!;
            return false;
        }
    }

    /// <summary>
    /// Resets the per-session state, then starts things in order: the bridge first, then one status
    /// refresh, and only then the polling timer.
    /// </summary>
    private async Task EnterDashboardAsync(string session, string name)
    {
        IsBusy = false;
        token = session;
        AccountName = name;
        DriverName = name;
        // Requires api set by the caller; the authority is shown until a status reply supplies the
        // server's name.
        ServerName = api!.BaseUri.Authority;
        AccountDetails = null;
        // The default time forces LoadAccountAsync on the first status refresh, since any current
        // time is more than a minute after it.
        accountAt = default;
        // The previous account's map key is dropped so the first refresh fetches a new one.
        mapKey = null;
        mapKeyChecked = false;
        IsLoggedIn = true;
        // The feed starts empty for this session; the note of a finished update from startup is
        // added back.
        logEntries.Clear();
        Log.Clear();
        if (updatedNote is not null) AddLog(updatedNote);
        FindGameFolder();
        await StartBridgeAsync();
        await RefreshStatusAsync();
        statusTimer.Start();
        _ = CheckUpdateAsync(manual: false);
    }

    public async Task LogoutAsync()
    {
        // Polling stops before the bridge so no refresh starts against a session being torn down.
        statusTimer.Stop();
        await StopBridgeAsync();
        if (api is not null && token is not null)
        {
            // A failed server-side logout is ignored; the local token is removed either way.
            try { await api.LogoutAsync(token); }
            catch (ApiException) { }
        }
        SessionStore.Clear();
        token = null;
        lastStatus = null;
        IsLoggedIn = false;
        await LoadLoginOptionsAsync();
    }

    /// <summary>
    /// Any previous bridge is stopped first, so at most one bridge feeds this view model.
    /// </summary>
    private async Task StartBridgeAsync()
    {
        await StopBridgeAsync();
        CanReconnect = false;
        // Connects to the driver socket of the current server with the session token, listening on
        // the configured UDP port.
        var b = new TelemetryBridge(ServerAddress.DriverSocket(api!.BaseUri),
            token!, settings.UdpPort, 30002)
        {
            SteamId = Steam.ActiveSteamId
        };
        // Bridge events are raised off the UI thread; each is posted to the dispatcher before it
        // touches view state.
        b.Log += text => ui.BeginInvoke(() => AddLog(text));
        b.StateChanged += state => ui.BeginInvoke(() => OnBridgeState(b, state));
        b.GameDataChanged += on =>
            ui.BeginInvoke(() =>
            {
                // Drops events of a bridge that has since been replaced or stopped.
                if (b != bridge) return;
                SetText(ref gameText, Text.Of(on ? "client.game.receiving" : "client.game.silent"), nameof(GameText));
                GameHealth = on ? Health.Good : Health.Bad;
                gameRunning = on;
                UpdateSession();
            });
        b.JoinChanged += status => ui.BeginInvoke(() =>
        {
            if (b == bridge) OnJoinStatus(status);
        });
        b.ChatReceived += json => ui.BeginInvoke(() =>
        {
            if (b != bridge || !Chat.Handle(json)) return;
            // When the chat book asks for a full state, the bridge is asked for it with the
            // chat.state command.
            if (Chat.NeedsState) _ = b.SendChatAsync("chat.state", null, null);
            ChatChanged?.Invoke();
        });
        b.ConvoysReceived += json => ui.BeginInvoke(() =>
        {
            if (b == bridge && Convoys.Handle(json)) ConvoysChanged?.Invoke();
        });
        b.ContractsReceived += json => ui.BeginInvoke(() =>
        {
            if (b == bridge && Contracts.Handle(json)) ContractsChanged?.Invoke();
        });
        b.EconomyReceived += json => ui.BeginInvoke(() =>
        {
            if (b == bridge && Economy.Handle(json)) EconomyChanged?.Invoke();
        });
        // The join target is applied before Start so the bridge has it from its first connection.
        b.SetJoinTarget(joinTarget, AutoJoin);
        try
        {
            b.Start();
            // bridge is assigned only after Start succeeds, so a failed start leaves no bridge and
            // the handlers of b ignore whatever it raised.
            bridge = b;
        }
        catch (System.Net.Sockets.SocketException)
        {
            // A socket error at start is reported as the UDP port being busy, and CanReconnect
            // offers a retry without a new login.
            await b.DisposeAsync();
            SetText(ref serverText, Text.Of("client.server.notStarted"), nameof(ServerText));
            ServerHealth = Health.Bad;
            AddLog(Text.Of("client.log.portBusy", ("port", settings.UdpPort)));
            CanReconnect = true;
        }
    }

    private async Task StopBridgeAsync()
    {
        if (bridge is null) return;
        var old = bridge;
        // Cleared before disposal so callbacks still queued from the old bridge fail their b ==
        // bridge check.
        bridge = null;
        ResetChat();
        await old.DisposeAsync();
        // Game and session state go back to waiting, since no telemetry arrives without a bridge.
        SetText(ref gameText, Text.Of("client.game.waiting"), nameof(GameText));
        GameHealth = Health.Idle;
        gameRunning = false;
        joinStatus = null;
        UpdateSession();
    }

    public Task ReconnectAsync() => StartBridgeAsync();

    private async void OnBridgeState(TelemetryBridge source, BridgeState state)
    {
        // async void because it runs as a dispatched event handler; states of an old bridge are
        // ignored.
        if (source != bridge) return;

        // Maps the state to a text key and health. Three Steam reject reasons get keys of their
        // own by turning spaces into dots: steam not linked becomes
        // client.server.steam.not.linked.
        var (key, health) = state switch
        {
            BridgeState.Connected => ("client.server.connected", Health.Good),
            BridgeState.Connecting => ("client.server.connecting", Health.Warn),
            BridgeState.Waiting when source.RejectReason is "steam not linked"
                or "steam not running" or "steam mismatch"
                => ("client.server." + source.RejectReason.Replace(' ', '.'), Health.Bad),
            BridgeState.Waiting => ("client.server.waiting", Health.Bad),
            BridgeState.Rejected when source.RejectReason == "replaced"
                => ("client.server.replaced", Health.Bad),
            BridgeState.Rejected => ("client.server.rejected", Health.Bad),
            _ => ("client.server.stopped", Health.Idle)
        };
        SetText(ref serverText, Text.Of(key), nameof(ServerText));
        ServerHealth = health;

        // A fresh connection refreshes the status at once instead of waiting up to ten seconds for
        // the timer.
        if (state == BridgeState.Connected) await RefreshStatusAsync();
        if (state != BridgeState.Rejected) return;

        // A session the server no longer accepts ends in a full logout; the error is set
        // afterwards so the login form shows why.
        if (source.RejectReason is "invalid session" or "login required")
        {
            await LogoutAsync();
            LoginError = Text.Of("client.login.invalid");
        }
        else
        {
            // Other rejections, such as replaced, keep the login and only offer a reconnect.
            CanReconnect = true;
        }
    }

    private async Task RefreshStatusAsync()
    {
        // Does nothing before login or after logout.
        if (api is null || !IsLoggedIn) return;
        var request = ++statusRequest;
        try
        {
            var status = await api.StatusAsync();
            // A newer refresh has started meanwhile: this reply is dropped, together with the
            // notifications at the end.
            if (request != statusRequest) return;
            lastStatus = status;
            // The game servers: a list, or the single session of an older server.
            SetServers(status);
            ServerName = status.Name;
            driverCounts = (status.DriversOnline, status.Drivers);
            // What the website shows, so a wrong SteamID64 can be told apart from a client off.
            SteamCheck = status.SteamCheck ?? "off";
            // Only an absolute http or https address is kept as the support link; anything else,
            // relative paths included, gives null.
            SupportUrl = status.Support is { } support
                && Uri.TryCreate(support, UriKind.Absolute, out var u)
                && u.Scheme is "http" or "https" ? support : null;
            // News is fetched at most once a minute although the status is polled every ten
            // seconds.
            if (DateTime.UtcNow - newsAt > TimeSpan.FromMinutes(1))
            {
                newsAt = DateTime.UtcNow;
                News = await api.NewsAsync();
            }
            // Account details follow the same one-minute pace; LoadAccountAsync stamps accountAt
            // itself before its request.
            if (token is not null && DateTime.UtcNow - accountAt > TimeSpan.FromMinutes(1))
                await LoadAccountAsync();
            await RefreshMapKeyAsync();
        }
        catch (ApiException)
        {
            // A failure of an outdated request changes nothing; a current one clears the driver
            // counts so the dash is shown.
            if (request != statusRequest) return;
            driverCounts = null;
        }
        // Reached on success and on failure, so the local Steam id, plugin and session texts are
        // updated even while the server is down.
        LocalSteamId = Steam.ActiveSteamId();
        Notify(nameof(SteamStatus));
        Notify(nameof(DriversText));
        Notify(nameof(DriversConnected));
        UpdatePluginState();
        UpdateSession();
    }

    /// <summary>Fetches the live map key after login, then again after six days.</summary>
    private async Task RefreshMapKeyAsync()
    {
        if (api is null || token is null) return;
        // After a completed request the next waits six days; a failure leaves mapKeyChecked as it
        // was, so the next status refresh tries again.
        if (mapKeyChecked && DateTime.UtcNow - mapKeyAt < TimeSpan.FromDays(6)) return;
        try
        {
            var key = await api.MapKeyAsync(token);
            // A reply without a key still counts as checked; the map link is then built without
            // one.
            mapKey = key?.Key;
            (mapKeyChecked, mapKeyAt) = (true, DateTime.UtcNow);
            Notify(nameof(LiveMapUrl));
        }
        catch (ApiException) { }
    }

    private DateTime accountAt;

    private async Task LoadAccountAsync()
    {
        if (api is null || token is null) return;
        // Stamped before the request so a failing server is retried at the one-minute pace, not on
        // every refresh.
        accountAt = DateTime.UtcNow;
        try
        {
            var me = await api.MeDetailsAsync(token);
            // A null reply clears the details, which makes SteamStatus null.
            AccountDetails = me?.Details;
            if (me is not null) AccountName = me.Account.Name;
        }
        catch (ApiException) { }
        Notify(nameof(SteamStatus));
    }

    public void OpenAccountPage()
    {
        // Opens the site root with the current language as its lang parameter.
        if (api is not null) OpenExternal(new Uri(api.BaseUri, "?lang=" + Uri.EscapeDataString(L.Current.Code)).ToString());
    }

    // --- servers and the join session ---------------------------------------------

    private void SetServers(ServerStatus status)
    {
        // An old server had one session per network and said nothing about ping.
        servers = status.Games ?? (status.Game is { } old
            ? [new GameServer("main", status.Name, null, old.Id, old.Port, null, 0, 8)]
            : []);
        // servers now holds the server's list, or one entry with key main built from an older
        // server's single session, or nothing; HasGameServers follows it.
        Notify(nameof(HasGameServers));

        // The ping run is keyed on each server's key and ping address, for example eu=a,us=b. A
        // change to this string, or more than a minute since the last run, starts a new run
        // without awaiting it.
        var targets = string.Join(",", servers.Select(s => s.Key + "=" + s.Ping));
        if (targets != pingedTargets || DateTime.UtcNow - pingedAt > TimeSpan.FromMinutes(1))
            _ = PingServersAsync(targets);
        // The choice is applied now with the pings measured so far; PingServersAsync applies it
        // again once its results are in.
        ApplyServerChoice();
    }

    /// <summary>Measures every game once: that decides both the list and the auto choice.</summary>
    private async Task PingServersAsync(string targets)
    {
        // A run already in progress wins; this one is skipped without updating pingedTargets, so a
        // later refresh asks again.
        if (pinging) return;
        pinging = true;
        try
        {
            // All servers are pinged concurrently; a server without a ping address is not pinged
            // and gets null, shown as a dash.
            var results = await Task.WhenAll(servers.Select(async s =>
                (s.Key, s.Ping is null ? null : await GameServerChoice.PingAsync(s.Ping, 3))));
            // The old results are replaced as a whole so a removed server leaves no stale entry.
            pings.Clear();
            foreach (var (key, ms) in results) pings[key] = ms;
            (pingedTargets, pingedAt) = (targets, DateTime.UtcNow);
        }
        finally
        {
            pinging = false;
        }
        // With the new pings the automatic choice may move to another server.
        ApplyServerChoice();
    }

    private void ApplyServerChoice()
    {
        var previous = chosenServer;
        // An empty selection passes null, leaving the pick to GameServerChoice.Choose and the
        // measured pings.
        chosenServer = GameServerChoice.Choose(servers, pings,
            selectedServerKey == "" ? null : selectedServerKey);
        joinTarget = chosenServer?.Session;
        bridge?.SetJoinTarget(joinTarget, AutoJoin);
        // Logs only when the chosen key actually changes, not on every status refresh.
        if (chosenServer is not null && chosenServer.Key != previous?.Key)
            AddLog(Text.Of("client.log.serverChosen", ("name", chosenServer.Name)));

        UpdateServerTexts();
        UpdateSession();
        Notify(nameof(GameServerCards));
    }

    private void UpdateServerTexts()
    {
        // The backend list: one row per game, plus "Auto" on top.
        foreach (var stale in GameServers.Where(o => o.Key != "" && servers.All(s => s.Key != o.Key)).ToList())
            GameServers.Remove(stale);
        // Keeps GameServers in server order behind Auto: server i belongs at index i + 1, clamped
        // to the end. With Auto and one server, a new second server at i = 1 is inserted at index
        // 2.
        for (var i = 0; i < servers.Count; i++)
        {
            var s = servers[i];
            var option = GameServers.FirstOrDefault(o => o.Key == s.Key);
            if (option is null) GameServers.Insert(Math.Min(i + 1, GameServers.Count), option = new ServerOption(s.Key));
            // Existing options are updated in place so the combo box keeps its selection.
            option.Text = ServerLine(s);
        }
        // Index 0 is always the Auto entry from the constructor, since the stale filter never
        // removes the empty key.
        GameServers[0].Text = selectedServerKey == "" && chosenServer is not null
            ? L.T("client.servers.autoPicked", ("name", chosenServer.Name))
            : L.T("client.servers.auto");

        // A choice the server no longer has falls back to Auto. The combo box does not
        // notice a string change on its own, so say so.
        if (selectedServerKey != "" && GameServers.All(o => o.Key != selectedServerKey))
            Notify(nameof(SelectedServerKey));
    }

    private string ServerLine(GameServer s)
    {
        // Builds a line such as Name (EU)  ·  42 ms  ·  3/8. A missing ping entry shows …, a
        // failed one shows –, and an offline server shows only its name and the offline word.
        var name = s.Region is null ? s.Name : $"{s.Name} ({s.Region})";
        if (!s.Online) return $"{name}  ·  {L.T("client.servers.offline")}";
        var ping = pings.TryGetValue(s.Key, out var ms)
            ? ms is null ? "–" : $"{ms} ms"
            : "…";
        var load = $"{s.Players}/{s.MaxPlayers}";
        return s.Full
            ? $"{name}  ·  {ping}  ·  {load} {L.T("client.servers.full")}"
            : $"{name}  ·  {ping}  ·  {load}";
    }

    private void OnJoinStatus(JoinStatus status)
    {
        var previous = joinStatus;
        joinStatus = status;
        // Logs joined and failed only on a change of state, so repeated reports of the same state
        // stay out of the feed.
        if (status is not null && status.State != previous?.State)
        {
            if (status.State == "joined")
                AddLog(Text.Of("client.log.joined"));
            else if (status.State == "failed")
                AddLog(Text.Of("client.log.joinFailed", ("reason", status.Reason)));
        }
        UpdateSession();
    }

    private void UpdateSession()
    {
        // Decides the session text from the join target, whether the game sends data, and the
        // bridge's last join report.
        var target = joinTarget;
        // A join report counts only if it names the current target's id and port; a report about a
        // server no longer chosen is ignored.
        var status = joinStatus is not null && target is not null
                     && joinStatus.Id == target.Id && joinStatus.Port == target.Port
            ? joinStatus
            : null;

        Text text;
        Health health;
        var canJoin = false;
        // Checked in order: no target, no game data, no matching report, then the report's state.
        if (target is null)
        {
            text = Text.Of("client.session.none");
            health = Health.Idle;
        }
        else if (!gameRunning)
        {
            text = Text.Of("client.session.noGame");
            health = Health.Idle;
        }
        else if (status is null)
        {
            text = AutoJoin
                ? Text.Of("client.session.asking")
                : Text.Of("client.session.off");
            // Without auto join the button is the way in.
            health = AutoJoin ? Health.Warn : Health.Idle;
            // Without auto join the button is the only way in, so it is enabled here.
            canJoin = !AutoJoin;
        }
        else
        {
            (text, health) = status.State switch
            {
                "waiting" => (Text.Of("client.session.waiting"), Health.Warn),
                "searching" => (Text.Of("client.session.searching"), Health.Warn),
                "joining" => (Text.Of("client.session.joining"), Health.Warn),
                "joined" => (Text.Of("client.session.joined"), Health.Good),
                "left" => (Text.Of("client.session.left"), Health.Idle),
                "busy" => (Text.Of("client.session.busy"), Health.Warn),
                "failed" when status.Reason == "mods" =>
                    (Text.Of("client.session.mods"), Health.Bad),
                "failed" when status.Reason == "password" =>
                    (Text.Of("client.session.password"), Health.Bad),
                "failed" =>
                    (Text.Of("client.session.failed", ("reason", status.Reason)), Health.Bad),
                "unsupported" => (Text.Of("client.session.unsupported"), Health.Bad),
                "noanswer" => (Text.Of("client.session.noAnswer"), Health.Bad),
                _ => (Text.Of("client.session.asking"), Health.Warn)
            };
            // Failed: the driver can try the button once more, nothing happens on its own.
            canJoin = status.State is "left" or "failed" or "busy" or "noanswer" or "idle";
        }

        SetText(ref sessionText, text, nameof(SessionText));
        SessionHealth = health;
        CanJoinNow = canJoin;
    }

    /// <summary>Asks the client to try again right now.</summary>
    public async Task JoinNowAsync()
    {
        // The target and auto-join flag are sent again before asking, so the bridge acts on the
        // current choice.
        if (bridge is null) return;
        bridge.SetJoinTarget(joinTarget, AutoJoin);
        await bridge.JoinNowAsync();
    }

    // --- game folder and plugin ---

    private void FindGameFolder()
    {
        // A saved folder that still normalizes wins; otherwise the Steam search result is used,
        // which may be null.
        gameFolder = SteamLibrary.NormalizeGameFolder(settings.GameFolder) ?? Steam.FindEts2();
        Notify(nameof(GameFolderText));
        Notify(nameof(GameFolder));
        UpdatePluginState();
    }

    public void SetGameFolder(string picked)
    {
        // A folder that does not normalize is logged and not saved.
        var normalized = SteamLibrary.NormalizeGameFolder(picked);
        if (normalized is null)
        {
            AddLog(Text.Of("client.folder.invalid", ("folder", picked)));
            return;
        }
        settings.GameFolder = normalized;
        settings.Save(AppPaths.Settings);
        FindGameFolder();
        AddLog(Text.Of("client.folder.set", ("folder", normalized)));
    }

    public string? GameFolder => gameFolder;

    /// <summary>What the server offers: the full build, else the one shipped with the client.</summary>
    private (string Sha256, string? Version)? AvailablePlugin()
    {
        // Prefers the plugin described by the last status; the bundled file is hashed on every
        // call and carries no version.
        if (lastStatus?.Plugin is { } plugin) return (plugin.Sha256, plugin.Version);
        if (File.Exists(AppPaths.BundledPlugin))
            return (PluginInstaller.Sha256(File.ReadAllBytes(AppPaths.BundledPlugin)), null);
        return null;
    }

    /// <summary>No version means the build shipped with the client.</summary>
    private static string VersionText(string? version) => version ?? L.T("client.plugin.bundled");

    private bool PluginUpToDate()
    {
        if (gameFolder is null) return false;
        var installed = PluginInstaller.InstalledSha256(gameFolder);
        // Not installed, or no folder, always counts as out of date.
        if (installed is null) return false;
        // Nothing to install from anywhere: the folder's own copy is as fine as it gets.
        return AvailablePlugin() is not { } offered || offered.Sha256 == installed;
    }

    private void UpdatePluginState()
    {
        if (gameFolder is null)
        {
            SetText(ref pluginText, Text.Of("client.plugin.noFolder"), nameof(PluginText));
            PluginHealth = Health.Bad;
            CanInstallPlugin = false;
            return;
        }

        var installed = PluginInstaller.InstalledSha256(gameFolder);
        var offered = AvailablePlugin();
        Text text;
        Text button;
        // Three cases: nothing installed; an installed hash that differs from the offered one;
        // otherwise installed, which also covers an installed plugin with nothing offered.
        if (installed is null)
        {
            text = Text.Of(offered is null ? "client.plugin.notInstalledNone" : "client.plugin.notInstalled");
            PluginHealth = Health.Bad;
            button = Text.Of("client.plugin.install");
        }
        else if (offered is { } current && current.Sha256 != installed)
        {
            text = Text.Of("client.plugin.update", ("version", VersionText(current.Version)));
            PluginHealth = Health.Warn;
            button = Text.Of("client.plugin.updateButton");
        }
        else
        {
            text = offered is { } same
                ? Text.Of("client.plugin.installedVersion", ("version", VersionText(same.Version)))
                : Text.Of("client.plugin.installed");
            PluginHealth = Health.Good;
            button = Text.Of("client.plugin.reinstall");
        }
        SetText(ref pluginText, text, nameof(PluginText));
        SetText(ref pluginButton, button, nameof(PluginButtonText));
        // The button needs something to install; with nothing offered it stays disabled.
        CanInstallPlugin = offered is not null;
    }

    /// <summary>Installs the plugin the server offers, else the one shipped with the client.</summary>
    public async Task<bool> InstallPluginAsync()
    {
        if (gameFolder is null)
        {
            AddLog(Text.Of("client.log.pickFolderFirst"));
            return false;
        }
        IsBusy = true;
        try
        {
            byte[] data;
            string? expectedSha;
            // The server's plugin is downloaded and checked against its published hash; the
            // bundled file is installed with no expected hash.
            if (lastStatus?.Plugin is { } plugin && api is not null)
            {
                AddLog(Text.Of("client.log.downloading", ("version", plugin.Version)));
                data = await api.DownloadPluginAsync();
                expectedSha = plugin.Sha256;
            }
            else if (File.Exists(AppPaths.BundledPlugin))
            {
                data = await File.ReadAllBytesAsync(AppPaths.BundledPlugin);
                expectedSha = null;
            }
            else
            {
                AddLog(Text.Of("client.log.noPlugin"));
                return false;
            }

            try { PluginInstaller.Install(gameFolder, data, expectedSha); }
            catch (PluginInstallException e) when (
                e.Error == PluginInstallError.NeedsAdmin)
            {
                AddLog(Text.Of("client.log.needsAdmin"));
                // When the folder needs admin rights the same bytes are handed to an elevated
                // install; a non-null result is its error text.
                var elevationError = await ElevatedInstall.RunAsync(data, gameFolder);
                if (elevationError is not null) { AddLog(elevationError); return false; }
            }
            AddLog(Text.Of("client.log.installed", ("folder", PluginInstaller.PluginFolder(gameFolder))));
            return true;
        }
        catch (Exception e) when (e is PluginInstallException or ApiException)
        {
            // Both exception types carry a translated text through ILocalizedError.
            AddLog(((ILocalizedError)e).Text);
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AddLog(Text.Of("client.app.error", ("message", e.Message), ("file", gameFolder)));
            return false;
        }
        finally
        {
            // Runs on every exit so the plugin texts reflect what is on disk now.
            UpdatePluginState();
            IsBusy = false;
        }
    }

    /// <summary>Installs the plugin if needed and starts the game through Steam.</summary>
    public async Task LaunchGameAsync()
    {
        // A required update blocks the launch.
        if (UpdateRequired)
        {
            AddLog(Text.Of("client.log.updateRequired", ("version", UpdateVersion)));
            return;
        }
        if (SteamLibrary.IsGameRunning())
        {
            AddLog(Text.Of("client.log.gameRunning"));
            return;
        }
        // Without a folder the plugin cannot be checked, but the game is still launched.
        if (gameFolder is null)
        {
            AddLog(Text.Of("client.log.noFolderLaunch"));
        }
        else if (!PluginUpToDate() && AvailablePlugin() is not null && !await InstallPluginAsync())
        {
            // Installs only when the plugin is not up to date and something is offered; a failed
            // install stops the launch.
            return;
        }
        try
        {
            Steam.LaunchEts2();
            AddLog(Text.Of(AutoJoin && joinTarget is not null
                ? "client.log.launchingJoin"
                : "client.log.launching"));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception from the launch is reported as Steam not being found.
            AddLog(Text.Of("client.log.noSteam"));
        }
    }

    /// <summary>The live map with its key; null until the key has been asked for.</summary>
    public string? LiveMapUrl => api is not null && mapKeyChecked
        ? new Uri(api.BaseUri, "map?lang=" + Uri.EscapeDataString(L.Current.Code)
            + (mapKey is null ? "" : "&key=" + Uri.EscapeDataString(mapKey))).ToString()
        : null;

    /// <summary>Only web addresses; anything else stays shut.</summary>
    public static void OpenExternal(string url)
    {
        // Only absolute http and https addresses reach the shell; anything else is ignored without
        // a message.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https")
            Steam.OpenShell(uri.ToString());
    }

    public void OpenDataFolder()
    {
        // Created first so the shell has a folder to open even before anything was written to it.
        Directory.CreateDirectory(AppPaths.Folder);
        Steam.OpenShell(AppPaths.Folder);
    }

    public void OpenLiveMap()
    {
        // Opens the map page without the live map key that LiveMapUrl adds.
        if (api is not null) Steam.OpenShell(new Uri(api.BaseUri, "map?lang=" + Uri.EscapeDataString(L.Current.Code)).ToString());
    }

    public async Task ShutdownAsync()
    {
        // Timers stop first so no tick starts work during teardown; the bridge is stopped before
        // api is disposed.
        statusTimer.Stop();
        updateTimer.Stop();
        updater?.Dispose();
        await StopBridgeAsync();
        api?.Dispose();
    }

    // --- the feed lives here, so the language does not lose it ---
    public ObservableCollection<string> Log { get; } = [];

    private void AddLog(Text text)
    {
        // The newest entry goes to the top of both lists; both are then trimmed from the end to
        // MaxLogLines.
        var entry = (DateTime.Now, text);
        logEntries.Insert(0, entry);
        Log.Insert(0, LogLine(entry));
        while (logEntries.Count > MaxLogLines) logEntries.RemoveAt(logEntries.Count - 1);
        while (Log.Count > MaxLogLines) Log.RemoveAt(Log.Count - 1);
    }

    private void RebuildLog()
    {
        // Renders every stored entry again in the current language, keeping the newest-first
        // order.
        Log.Clear();
        foreach (var entry in logEntries) Log.Add(LogLine(entry));
    }

    /// <summary>
    /// The time stays as recorded; only the text is translated again.
    /// </summary>
    private static string LogLine((DateTime At, Text Text) entry) =>
        $"{entry.At:HH:mm:ss}  {L.T(entry.Text)}";

    private static Loc L => Loc.Instance;

    // --- plumbing -------------------------------------------------------------------

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns whether the value changed; AutoJoin and SelectedServerKey use that to skip
        // saving when nothing changed.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name);
        return true;
    }

    private void Notify(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // --- self-update ----------------------------------------------------------------

    /// <summary>Raised once an update is applied: the app restarts into it.</summary>
    public event Action? RestartRequested;

    /// <summary>
    /// A version string that does not parse gives 0.0.0, so any offered version counts as newer.
    /// </summary>
    public static Version CurrentVersion { get; } = Updater.ParseVersion(ClientVersion) ?? new Version(0, 0, 0);

    /// <summary>
    /// Bound to one server address; CheckUpdateAsync recreates it when ServerUrl normalizes to
    /// another.
    /// </summary>
    private Updater? updater;
    private Uri? updaterServer;
    /// <summary>
    /// A downloaded update not yet applied; cleared when applied or when the server offers none.
    /// </summary>
    private UpdateInfo? pendingUpdate;
    /// <summary>
    /// Set for the whole check and download, so a timer tick or a manual request cannot start a
    /// second one.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Counts update timer ticks toward the next background check.
    /// </summary>
    private int updateTicks;

    /// <summary>
    /// An in-place update needs the folder the installer wrote the app into. A loose
    /// bin folder downloads and checks the same way, but never replaces its own files.
    /// EH_UPDATE=0/1 overrides it, for testing.
    /// </summary>
    public static bool UpdatesEnabled => Environment.GetEnvironmentVariable("EH_UPDATE") switch
    {
        "0" => false,
        "1" => true,
        _ => Updater.IsInstalled(AppContext.BaseDirectory)
    };

    public string UpdateState { get => updateState; private set => Set(ref updateState, value); }
    /// <summary>none, checking, downloading, ready, waiting, failed or disabled.</summary>
    private string updateState = "none";

    public string? UpdateVersion { get => updateVersion; private set => Set(ref updateVersion, value); }
    public string? UpdateNotes { get => updateNotes; private set => Set(ref updateNotes, value); }
    public int UpdatePercent { get => updatePercent; private set => Set(ref updatePercent, value); }
    private string? updateVersion, updateNotes;
    private int updatePercent;

    /// <summary>No driving without it: the driver is offered nothing else.</summary>
    public bool UpdateRequired { get => updateRequired; private set => Set(ref updateRequired, value); }
    private bool updateRequired;

    public string? UpdateErrorText => updateError is null ? null : L.T(updateError);
    private Text? updateError;

    /// <summary>A background check every 60 ticks of the update timer; the driver can ask at once.</summary>
    private const int CheckEveryTicks = 60;

    /// <summary>Asks the server what is current. Manual checks always tell: a refusal would look broken.</summary>
    public async Task CheckUpdateAsync(bool manual)
    {
        // Disabled setups never check; the state says so, and the feed only for a manual check.
        if (!UpdatesEnabled)
        {
            UpdateState = "disabled";
            if (manual) AddLog(Text.Of("client.log.updateDisabled"));
            return;
        }
        // A check already running is not started twice; a manual request then returns without a
        // message.
        if (updating) return;
        Uri server;
        try
        {
            server = ServerAddress.Normalize(ServerUrl);
        }
        catch (AddressException)
        {
            // An unusable address skips the check without an error.
            return;
        }

        updating = true;
        // Keeps the tick timer running; its ticks retry an update that waits for the game to stop.
        updateTimer.Start();
        try
        {
            if (updater is null || updaterServer != server)
            {
                updater?.Dispose();
                updater = new Updater(server, AppContext.BaseDirectory, UpdateKey.PublicKey, CurrentVersion);
                updaterServer = server;
            }
            // A download that is already running says what it is doing; a new check would not.
            if (pendingUpdate is null) UpdateState = "checking";
            // A null answer means the running version is current: any pending update and the
            // required flag are dropped.
            var info = await updater.CheckAsync();
            if (info is null)
            {
                pendingUpdate = null;
                UpdateRequired = false;
                UpdateState = "none";
                if (manual) AddLog(Text.Of("client.log.updateNone", ("version", ClientVersion)));
                return;
            }

            // The app that came in says it is this version and still walks away: the update
            // cannot be applied here, and trying again would give the same answer. Stop the
            // loop, and say so once.
            if (settings.UpdatedTo == info.Manifest.Version)
            {
                // After applying 1.4.0 the marker reads 1.4.0; if the restarted app reports an
                // older version, NoteFinishedUpdate keeps the marker and a server offering 1.4.0
                // again ends here.
                SetUpdateError(Text.Of("core.update.loop"));
                return;
            }

            UpdateVersion = info.Manifest.Version;
            UpdateNotes = string.IsNullOrWhiteSpace(info.Manifest.Notes) ? null : info.Manifest.Notes;
            UpdateRequired = info.Required;
            // Already fetched on an earlier check (also after cancelling the restart)? Use it.
            if (pendingUpdate?.Manifest.Version != info.Manifest.Version || !updater.IsDownloaded(info))
            {
                // Downloads only when this version is not already pending and on disk; progress
                // from 0 to 1 is scaled to a whole percent, 0.456 giving 46.
                AddLog(Text.Of("client.log.updateFound", ("version", info.Manifest.Version)));
                UpdatePercent = 0;
                UpdateState = "downloading";
                await updater.DownloadAsync(info, new Progress<double>(p => UpdatePercent = (int)Math.Round(p * 100)));
            }
            pendingUpdate = info;
            updateError = null;
            Notify(nameof(UpdateErrorText));
            UpdateState = "ready";
            // Applies at once unless the game is running, in which case the state becomes waiting.
            TryApplyUpdate(now: false);
        }
        catch (UpdateException e)
        {
            SetUpdateError(e.Text);
        }
        finally
        {
            updating = false;
        }
    }

    /// <summary>
    /// Applies a downloaded update and restarts into it. With the game running, waits
    /// until it stops: a client that restarts mid-trip loses its place in the convoy.
    /// </summary>
    public bool TryApplyUpdate(bool now)
    {
        if (pendingUpdate is null || updater is null)
            return false;
        // now skips the running-game check.
        if (!now && SteamLibrary.IsGameRunning())
        {
            UpdateState = "waiting";
            return false;
        }
        try
        {
            updater.Apply(pendingUpdate);
        }
        catch (UpdateException e)
        {
            SetUpdateError(e.Text);
            return false;
        }
        // The app starts again in a moment: remember where it is going, so a version that
        // does not take does not restart into the same update forever.
        settings.UpdatedTo = pendingUpdate.Manifest.Version;
        settings.Save(AppPaths.Settings);
        AddLog(Text.Of("client.log.updateRestart", ("version", pendingUpdate.Manifest.Version)));
        // Cleared before the restart event so a second call cannot apply it again.
        pendingUpdate = null;
        RestartRequested?.Invoke();
        return true;
    }

    /// <summary>Every 30 seconds: so a pending restart notices the game stopped.</summary>
    private async Task UpdateTickAsync()
    {
        // Every 30-second tick retries a waiting update; every 60th tick, about every 30 minutes,
        // runs a background check.
        if (UpdateState == "waiting") TryApplyUpdate(now: false);
        if (++updateTicks >= CheckEveryTicks)
        {
            updateTicks = 0;
            await CheckUpdateAsync(manual: false);
        }
    }

    /// <summary>A first start after an update: the status page and the feed say which version it is running.</summary>
    private void NoteFinishedUpdate()
    {
        // The marker counts as done when the running version is at least the one applied: 1.4.0
        // running against a marker of 1.4.0 logs the note and clears the marker.
        if (settings.UpdatedTo is { } to && Updater.ParseVersion(to) is { } target
            && CurrentVersion >= target)
        {
            updatedNote = Text.Of("client.log.updated", ("version", ClientVersion));
            AddLog(updatedNote);
            settings.UpdatedTo = null;
            settings.Save(AppPaths.Settings);
        }
        // Cleanup runs only where updates are enabled.
        if (UpdatesEnabled) Updater.CleanUp(AppContext.BaseDirectory);
    }

    /// <summary>Shown again in the feed after login.</summary>
    private Text? updatedNote;

    private void SetUpdateError(Text text)
    {
        // The failed state and the feed entry are set together, and the bound error text is
        // notified after the field changes.
        updateError = text;
        UpdateState = "failed";
        AddLog(text);
        Notify(nameof(UpdateErrorText));
    }
}
