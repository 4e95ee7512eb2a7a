using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNex.Vpos.App.Views;

namespace DorvoNex.Vpos.App;

public partial class App : Application
{
    private bool _quitting;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With the window closed, the tray keeps taking the web's pay and print commands; the tray's quit item
            // ends the app.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var hidden = desktop.Args?.Contains("--tray") == true;
            var splash = new SplashWindow();
            if (!hidden) desktop.MainWindow = splash;
            _ = StartAsync(desktop, hidden ? null : splash);
        }
        base.OnFrameworkInitializationCompleted();
    }

    // The splash shows while the settings load; the services are made once and handed to the main window.
    private async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, SplashWindow? splash)
    {
        var load = Task.Run(() => AppSettings.Load());
        await Task.WhenAll(load, Task.Delay(800));
        var api = new VposApiClient(load.Result);
        var outbox = new Outbox(api);
        var hub = new CommandHub(api, new RemoteCommands(api, outbox));
        var mainViewModel = new MainWindowViewModel(api, outbox, hub);
        var main = new MainWindow { DataContext = mainViewModel };
        main.Closing += (_, closing) =>
        {
            if (_quitting) return;
            closing.Cancel = true;
            main.Hide();
        };
        desktop.MainWindow = main;
        AddTrayIcon(desktop, main);
        _ = UpdateOnScheduleAsync(main, load.Result);
        if (splash is not null)
        {
            main.Show();
            splash.Close();
        }
        await mainViewModel.RefreshSessionAsync();
    }

    /// <summary>
    /// A new version is checked 30 seconds after start and every 6 hours, and downloaded. While the window is hidden
    /// in the tray and no payment is on the terminal, it is applied a few minutes later and the app starts again in
    /// the tray; one downloaded while the window is open is applied by Velopack at the next start. A copy that isn't
    /// installed, or has no feed address, does nothing.
    /// </summary>
    private static async Task UpdateOnScheduleAsync(MainWindow main, AppSettings settings)
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        while (SettingsViewModel.Updates(settings) is { IsInstalled: true } updates
               && !string.IsNullOrWhiteSpace(settings.UpdateFeedUrl))
        {
            try
            {
                if (await updates.CheckForUpdatesAsync() is { } update)
                {
                    await updates.DownloadUpdatesAsync(update);
                    if (!main.IsVisible)
                    {
                        await Task.Delay(TimeSpan.FromMinutes(3));
                        if (!main.IsVisible && !settings.Terminal().IsBusy)
                            updates.ApplyUpdatesAndRestart(update, ["--tray"]);
                    }
                }
            }
            catch (Exception)
            {
                // A feed that can't be reached is tried again at the next check.
            }
            await Task.Delay(TimeSpan.FromHours(6));
        }
    }

    private void AddTrayIcon(IClassicDesktopStyleApplicationLifetime desktop, MainWindow main)
    {
        void Show()
        {
            main.Show();
            main.Activate();
        }
        var open = new NativeMenuItem("열기");
        open.Click += (_, _) => Show();
        var quit = new NativeMenuItem("종료");
        quit.Click += (_, _) =>
        {
            _quitting = true;
            desktop.Shutdown();
        };
        var tray = new TrayIcon
        {
            ToolTipText = "DorvoNex VPOS",
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://DorvoNexVposApp/Assets/vpos-wordmark.png"))),
            Menu = new NativeMenu { Items = { open, quit } },
        };
        tray.Clicked += (_, _) => Show();
        TrayIcon.SetIcons(this, [tray]);
    }
}
