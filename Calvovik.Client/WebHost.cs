using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Calvovik.Client;

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

/// The WebView2 UI host. The page speaks with the window only through one
/// object, `window.app`. All state travels over it too: a "state" message
/// every time the model changes.
public sealed class WebHost(Window window, WebView2 web, MainViewModel vm)
{
    /// The virtual host for WebFolder. Everything the page needs — scripts,
    /// styles, fonts, icons — lives in WebFolder as real files on a real host.
    public const string Host = "launcher.calvovik";
    private static readonly string Origin = "http://" + Host;

    /// Page state → window, always JSON strings both ways.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// True from QueuePush until Push starts. While it is set, further changes ride on the push
    /// already queued.
    /// </summary>
    private bool pushQueued;

    /// Whether chat/news/convoys have reached the page — they arrive over the
    /// network a while after login, and a reload would lose them.
    private bool textsSent;
    /// <summary>
    /// Each flag false means the next Push re-sends that whole message. The model events clear one
    /// flag, and a navigation or "ready" clears all of them.
    /// </summary>
    private bool chatSent;
    private bool convoysSent;
    private bool contractsSent;
    private bool economySent;
    /// ── The page ──────────────────────────────────────────────────────
    /// WebFolder is *the* UI — the running app is pointed at a directory, never
    /// at code. The client refuses to start without index.html next to it.
    public static string WebFolder => Path.Combine(AppContext.BaseDirectory, "web");

    /// True if it got as far as making the window — without a page it would sit
    /// there with a black panel and never ask anything. Awaited before the
    /// window is shown, so the first paint is the app.
    public async Task<bool> StartAsync()
    {
        // When set, this replaces the folder page with the given address and lets its pages count
        // as our own.
        string? dev = Environment.GetEnvironmentVariable("EH_WEB_DEV");

        // Only the dev channel is allowed without the directory — the page then
        // loads from a Vite server instead of the disk. The directory is the
        // release; an install that lost it must fail loudly, not fall back.
        if (string.IsNullOrEmpty(dev) && !File.Exists(Path.Combine(WebFolder, "index.html"))) return false;

        // The profile lives next to the app and survives its updates.
        var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.Folder, "WebView2"));
        // The environment must be passed here, before CoreWebView2 exists. It fixes the profile
        // folder for this control.
        await web.EnsureCoreWebView2Async(environment);

        var core = web.CoreWebView2!;
        core.Settings.AreDefaultContextMenusEnabled = false; // the only thing a browser gives away for free is the Reload/Inspect menu
        core.Settings.IsStatusBarEnabled = false;            // the little URL box at the bottom-left
        core.Settings.IsZoomControlEnabled = false;          // ctrl + wheel would scale the UI
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // Dev tools would re-inflate the app into a browser; keep them off.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false; // no F5/Ctrl+R/Ctrl+P

        // The UI is *ours*, addressed by the virtual host below and by nothing
        // else. Everything else — anything the page loads, anything it links —
        // goes to the user's browser and never of itself becomes more of this
        // program.
        core.SetVirtualHostNameToFolderMapping(Host, WebFolder, CoreWebView2HostResourceAccessKind.DenyCors);

        // window.open targets and anything a page links — outside, always.
        core.NewWindowRequested += (_, e) =>
        {
            // Handled stops WebView2 from opening its own popup window; the target goes to the
            // system browser instead.
            e.Handled = true;
            MainViewModel.OpenExternal(e.Uri);
        };

        core.NavigationStarting += (_, e) =>
        {
            // Navigations to our own pages proceed. Everything else is cancelled and handed to the
            // system browser.
            if (IsOwnPage(e.Uri, dev)) return;
            e.Cancel = true;
            MainViewModel.OpenExternal(e.Uri);
        };
        core.WebMessageReceived += OnMessage;
        core.NavigationCompleted += (_, _) =>
        {
            // A freshly loaded page holds none of the one-off messages, so every flag, texts
            // included, is reset before the push.
            textsSent = chatSent = convoysSent = contractsSent = economySent = false;
            QueuePush();
        };

        // Every change in the model pushes the page: its properties, the books'
        // events, the feed and the server list.
        vm.PropertyChanged += (_, _) => QueuePush();
        vm.ChatChanged += () =>
        {
            chatSent = false;
            QueuePush();
        };
        vm.ConvoysChanged += () =>
        {
            convoysSent = false;
            QueuePush();
        };
        vm.ContractsChanged += () =>
        {
            contractsSent = false;
            QueuePush();
        };
        vm.EconomyChanged += () =>
        {
            economySent = false;
            QueuePush();
        };
        vm.Log.CollectionChanged += (_, _) => QueuePush();
        // The server list is an ObservableCollection whose rows are added and
        // removed as the server's list changes, but each status refresh and ping
        // rewrites a row's Text in place, which CollectionChanged does not report
        // — so pushing only on that event would freeze the rows on their first
        // text. Subscribe to each row's PropertyChanged as it comes in, so the
        // rows stay current.
        vm.GameServers.CollectionChanged += OnServersChanged;
        // Existing servers are hooked here, and later ones through OnServersChanged. The
        // collection handler is attached first, so an item added in between is still caught.
        foreach (var o in vm.GameServers) o.PropertyChanged += OnOptionChanged;

        // The dev value is used as the start address exactly as given.
        core.Navigate(string.IsNullOrEmpty(dev)
            ? Origin + "/index.html"
            : dev);
        return true;
    }

    /// Ours is the folder page, and — only when asked — the dev server. Anything
    /// else on the way there is treated as the outside world.
    private static bool IsOwnPage(string uri, string? dev)
    {
        // The comparison ignores case, so scheme and host case differences still count as ours.
        if (uri.StartsWith(Origin + "/", StringComparison.OrdinalIgnoreCase)) return true;
        return !string.IsNullOrEmpty(dev) && uri.StartsWith(dev, StringComparison.OrdinalIgnoreCase);
    }

    /// Subscribe to item PropertyChanged on collection changes (new servers added).
    private void OnServersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // NewItems and OldItems are null for some actions, hence the empty fallback. Only
        // ServerOption items are hooked.
        foreach (var o in (e.NewItems ?? Array.Empty<object>()).OfType<ServerOption>())
            o.PropertyChanged += OnOptionChanged;
        foreach (var o in (e.OldItems ?? Array.Empty<object>()).OfType<ServerOption>())
            o.PropertyChanged -= OnOptionChanged;
        QueuePush();
    }

    /// Any change to a server row's text pushes the page.
    private void OnOptionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        QueuePush();
    }

    /// Coalesce — model changes come one after another: on the UI thread,
    /// and one snapshot is enough for all of them, not one per change.
    private void QueuePush()
    {
        if (pushQueued) return;
        pushQueued = true;
        // Background priority runs after pending input and render work. A burst of property
        // changes on the UI thread therefore collapses into one Push.
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(Push));
    }

    private void Push()
    {
        // Cleared before the snapshot is built, so a model change raised during Push queues a
        // fresh push instead of being lost.
        pushQueued = false;
        // Pushes queued before initialization finishes find no core and do nothing.
        if (web.CoreWebView2 is not { } core) return;

        // Strings are a whole set in the active language, once for the
        // session and again only when the language changes.
        var loc = Loc.Instance;
        // textsVersion starts at -1 and textsSent starts false, so the first push always sends
        // texts. After that, only a change in loc.Version triggers a resend.
        if (!textsSent || textsVersion != loc.Version)
        {
            textsSent = true;
            textsVersion = loc.Version;
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "texts",
                lang = loc.Current.Code,
                strings = loc.Texts("client."),
            }, Json));
        }

        // State goes out on every push. Chat, convoys, contracts and economy go out only when
        // their flag was cleared.
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "state", state = Snapshot() }, Json));

        if (!chatSent)
        {
            chatSent = true;
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "chat", chat = ChatSnapshot() }, Json));
        }
        if (!convoysSent)
        {
            convoysSent = true;
            var c = vm.Convoys;
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "convoys",
                convoys = c.Available ? new { items = c.Convoys, error = c.Error, errors = c.ErrorCount } : null,
            }, Json));
        }
        if (!contractsSent)
        {
            contractsSent = true;
            var k = vm.Contracts;
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "contracts",
                contracts = k.Available ? new { items = k.Contracts, error = k.Error, errors = k.ErrorCount } : null,
            }, Json));
        }
        if (!economySent)
        {
            economySent = true;
            var e = vm.Economy;
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                type = "economy",
                economy = e.Available ? new { balance = e.Balance, entries = e.Entries } : null,
            }, Json));
        }
    }

    private object? ChatSnapshot()
    {
        var c = vm.Chat;
        if (!c.Available) return null; // still signing in or registering — the page shows "loading"
        return new
        {
            vtc = c.Vtc,                                       // null → no VTC, just global chat
            muted = c.Muted ? new { reason = c.MutedReason } : null,
            maxLength = c.MaxLength,
            global = c.Global,
            vtcMessages = c.VtcMessages,
            error = c.Error,
            errors = c.ErrorCount,
        };
    }

    /// <summary>
    /// The tone is the enum member's name in lower case, so renaming a Health member changes the
    /// string the page receives.
    /// </summary>
    private static string HealthName(Health h) => h.ToString().ToLowerInvariant();

    // One object as the page sees the window. The words are already in the
    // active language (MainViewModel writes them so); the page keeps only
    // what its own fields and pickers hold.
    private object Snapshot()
    {
        var a = vm.AccountDetails;
        object? account = a is null ? null : new
        {
            email = a.Email,
            steam = a.Steam?.Name ?? a.Steam?.Id,
            discord = a.Discord?.Name ?? a.Discord?.Id,
            createdAt = a.CreatedAt,
        };
        var health = new
        {
            server = new { text = vm.ServerText, tone = HealthName(vm.ServerHealth) },
            drivers = new { text = vm.DriversText },
            game = new { text = vm.GameText, tone = HealthName(vm.GameHealth) },
            plugin = new { text = vm.PluginText, tone = HealthName(vm.PluginHealth) },
            session = new { text = vm.SessionText, tone = HealthName(vm.SessionHealth) },
        };
        return new
        {
            version = MainViewModel.ClientVersion,
            loggedIn = vm.IsLoggedIn,
            busy = vm.IsBusy,
            serverUrl = vm.ServerUrl,
            driverName = vm.DriverName,
            loginError = vm.LoginErrorText,
            needsCode = vm.NeedsCode,
            website = "https://calvovik.eu", // the base the mockup builds profile/register/reset from
            hasWebsite = vm.HasWebsite,
            hasDiscord = vm.HasDiscord,
            waiting = vm.IsWaitingForBrowser,
            accountName = vm.AccountName,
            account,
            steamStatus = vm.SteamStatus,
            // This is an exact, case-sensitive match. Any other SteamCheck value, including null,
            // means Steam is not required.
            requireSteam = vm.SteamCheck == "require",
            // Server info can be null. Fields guard against that instead of
            // inventing a value the game did not give.
            serverName = vm.ServerName,
            drivers = vm.DriversConnected,
            health,
            plugin = new { text = vm.PluginButtonText, canInstall = vm.CanInstallPlugin },
            gameFolder = vm.GameFolderText,
            canReconnect = vm.CanReconnect,
            canJoinNow = vm.CanJoinNow,
            autoJoin = vm.AutoJoin,
            servers = vm.GameServers.Select(o => new { key = o.Key, text = o.Text }),
            serverCards = vm.GameServerCards,
            selectedServer = vm.SelectedServerKey,
            languages = vm.Languages.Select(l => new { code = l.Code, name = l.Name }),
            language = vm.SelectedLanguage.Code,
            log = vm.Log.Take(100),             // the page keeps a window anyway
            news = vm.News,
            supportUrl = vm.SupportUrl,
            liveMapUrl = vm.LiveMapUrl,
            dataFolder = vm.DataFolder,
            maximized = window.WindowState == WindowState.Maximized,
            update = new { state = vm.UpdateState, version = vm.UpdateVersion, percent = vm.UpdatePercent, notes = vm.UpdateNotes, required = vm.UpdateRequired, error = vm.UpdateErrorText },
        };
    }

    /// <summary>
    /// This holds the loc.Version last sent. It is compared in Push together with textsSent.
    /// </summary>
    private int textsVersion = -1;

    // ── Dispatch ──
    // Everything the page asks for comes here; failures are already messages.
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages whose source is not the folder page or the dev server are dropped. The dev
        // variable is read again on each message.
        if (!IsOwnPage(e.Source, Environment.GetEnvironmentVariable("EH_WEB_DEV"))) return;

        JsonElement msg;
        try
        {
            // Clone is needed because the document is disposed at the end of this block, while msg
            // is read again after the await in Run.
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            msg = doc.RootElement.Clone();
        }
        catch (JsonException) { return; }

        // Any message that parses but is not a command is ignored without an answer.
        if (Str(msg, "type") != "command") return;
        try
        {
            // The finally runs even when Run throws, so the page still gets a state push. The
            // exception then leaves this async void handler on the dispatcher.
            await Run(Str(msg, "name") ?? "", msg);
        }
        finally
        {
            // One answer per command — and not only to cancel. A form the user
            // walked away from stays blocked until the page hears something.
            QueuePush();
        }
    }

    private async Task Run(string name, JsonElement msg)
    {
        switch (name)
        {
            case "close":
                window.Close();
                break;
            case "submitCode":
                await vm.SubmitCodeAsync(Str(msg, "code") ?? "");
                break;
            case "cancelCode":
                vm.CancelCode();
                break;
            case "pickFolder":
                var dlg = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = Loc.Instance.T("client.dash.pickFolder"),
                    InitialDirectory = vm.GameFolder ?? "",
                };
                if (dlg.ShowDialog(window) == true) vm.SetGameFolder(dlg.FolderName);
                break;
            case "dragWindow":
                DragWindow();
                break;
            case "openConvoys":
                vm.OpenWebsitePage("convoys");
                break;
            case "openEconomy":
                vm.OpenWebsitePage("economy");
                break;
            case "openContracts":
                vm.OpenWebsitePage("contracts");
                break;
            case "contractJoin":
            case "contractLeave":
                // A missing or non-string id sends nothing and posts no notice. The "NotSent"
                // reply goes out only when the send itself returns false.
                if (Str(msg, "id") is { } contractId && !await vm.SendContractAsync(contractId, name == "contractJoin")
                    && web.CoreWebView2 is { } contractCore)
                    contractCore.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "contractNotSent" }, Json));
                break;
            case "convoyJoin":
            case "convoyLeave":
                if (Str(msg, "id") is { } convoyId && !await vm.SendConvoyAsync(convoyId, name == "convoyJoin")
                    && web.CoreWebView2 is { } convoyCore)
                    convoyCore.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "convoyNotSent" }, Json));
                break;
            case "chatSend":
                if (Str(msg, "channel") is { } channel && Str(msg, "text") is { } text
                    && !await vm.SendChatAsync(channel, text)
                    && web.CoreWebView2 is { } chatCore)
                    chatCore.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "chatNotSent" }, Json));
                break;
            case "submit":
                // A field the page leaves out or sends as null keeps the model's current value.
                vm.ServerUrl = Str(msg, "server") ?? vm.ServerUrl;
                vm.DriverName = Str(msg, "driver") ?? vm.DriverName;
                await vm.SubmitAsync(Str(msg, "password") ?? "");
                break;
            case "cancelBrowserLogin":
                vm.CancelBrowserLogin();
                break;
            case "browserLogin":
                await vm.BrowserLoginAsync(Str(msg, "provider"), Str(msg, "view"));
                break;
            case "setServerUrl":
                await vm.SetServerAsync(Str(msg, "url") ?? "");
                break;
            case "logout":
                await vm.LogoutAsync();
                break;
            case "launch":
                await vm.LaunchGameAsync();
                break;
            case "joinNow":
                await vm.JoinNowAsync();
                break;
            case "reconnect":
                await vm.ReconnectAsync();
                break;
            case "installPlugin":
                await vm.InstallPluginAsync();
                break;
            case "setAutoJoin":
                // Only a JSON true turns auto-join on. A missing value, false, or anything else
                // turns it off.
                vm.AutoJoin = Bool(msg, "value");
                break;
            case "setServer":
                // The key is passed through as given. Whether it names a listed server is left to
                // the model.
                if (Str(msg, "key") is { } key) vm.SelectedServerKey = key;
                break;
            case "setLanguage":
                // An unknown language code is ignored, and the selection stays as it was.
                if (Str(msg, "code") is { } code
                    && vm.Languages.FirstOrDefault(l => l.Code == code) is { } language)
                    vm.SelectedLanguage = language;
                break;
            case "openUrl":
                if (Str(msg, "url") is { } url) MainViewModel.OpenExternal(url);
                break;
            case "openAccountPage":
                vm.OpenAccountPage();
                break;
            case "openMapInBrowser":
                vm.OpenLiveMap();
                break;
            case "openDataFolder":
                vm.OpenDataFolder();
                break;
            case "checkUpdate":
                await vm.CheckUpdateAsync(manual: true);
                break;
            case "applyUpdate":
                vm.TryApplyUpdate(now: true);
                break;
            case "minimize":
                window.WindowState = WindowState.Minimized;
                break;
            case "toggleMaximize":
                // Only the caption button — the titlebar itself never toggles on
                // its own (the title sits where maximizing is rarely wanted).
                window.WindowState = window.WindowState == WindowState.Maximized
                    ? WindowState.Normal : WindowState.Maximized;
                break;
            case "ready":                 // the page finished drawing — reset marks
                // This only clears the marks. The push that re-sends everything comes from the
                // finally in OnMessage.
                textsSent = chatSent = convoysSent = contractsSent = economySent = false;
                break;
        }
    }

    /// <summary>
    /// These are the non-client left-button-down message and the caption hit-test code, which are
    /// passed together in DragWindow.
    /// </summary>
    private const int WmNcLButtonDown = 0x00A1;
    private static readonly IntPtr HtCaption = 2;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// Let Windows run a move with the mouse — snap, undocking, shake-to-minimize.
    /// Hand-rolled dragging every pixel can't come close.
    private void DragWindow()
    {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window's source exists; with no handle there is nothing to
        // move.
        if (handle == IntPtr.Zero) return;
        // The press that started the drag holds mouse capture. It has to be released first, or
        // Windows will not begin its own move loop.
        ReleaseCapture();
        // This fakes a left press on the caption, so Windows runs its system move loop. The call
        // returns only when the user lets go.
        SendMessage(handle, WmNcLButtonDown, HtCaption, IntPtr.Zero);
    }

    // Strict about the type — TryGetProperty alone happily treats "server":null
    // as a string, and a null then reads like the user asked for it.
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Anything other than JSON true reads as false, including a missing property.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
