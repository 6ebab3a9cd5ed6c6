using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;
using Calvovik.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Calvovik.Client;

/// <summary>The start: one window without the system frame, filled by the page.</summary>
public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The elevated half of ElevatedInstall: install and exit, no window.
        if (args is ["--install-plugin", var file, var gameFolder])
        {
            try
            {
                PluginInstaller.Install(gameFolder, File.ReadAllBytes(file), null);
                return 0;
            }
            catch (Exception e) when (e is PluginInstallException or IOException or UnauthorizedAccessException) { return 1; }
        }

        // The saved language first, so nothing is ever drawn in another one.
        if (ClientSettings.Load(AppPaths.Settings).Language is { } language) Loc.Instance.Set(language);
        return new App().Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The WebView2 takes the mouse wherever it lies, so it leaves the resize border free.
        var web = new WebView2 { Margin = new Thickness(6) };
        var window = new Window
        {
            Title = "CALVOVIK", Width = 1200, Height = 780, MinWidth = 900, MinHeight = 600,
            WindowStyle = WindowStyle.None, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = web,
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x19, 0x1d)),
        };
        // No caption of the system's: the page draws its own title bar, and the edges still resize.
        WindowChrome.SetWindowChrome(window, new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(6) });
        MainWindow = window;

        var vm = new MainViewModel(Dispatcher);
        var host = new WebHost(window, web, vm);
        // WebView2 initialises only once the control sits in a window on screen, so the window
        // is shown first, in the page's own background colour, and the page is then put in it.
        window.Show();
        if (!await host.StartAsync())
        {
            window.Hide();
            MessageBox.Show(Loc.Instance.T("client.app.noPage", ("folder", WebHost.WebFolder)), "CALVOVIK");
            Shutdown(1);
            return;
        }

        var restart = false;
        var closing = false;
        vm.RestartRequested += () => { restart = true; window.Close(); };
        window.Closing += async (_, ce) =>
        {
            if (closing) return;
            // The close waits for the model to let go of the server, the game's port and the updater.
            ce.Cancel = closing = true;
            await vm.ShutdownAsync();
            // WPF refuses a Close while this Closing event still runs, as it does when the
            // shutdown had nothing to wait for; the close runs once the event has returned.
            await Task.Yield();
            // The new instance starts only once this one has let go of the game's port.
            if (restart) Process.Start(Environment.ProcessPath!)?.Dispose();
            window.Close();
        };
        await vm.StartAsync();
    }
}
