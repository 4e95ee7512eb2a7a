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
            // 창을 닫아도 트레이에서 웹의 결제·인쇄 명령을 계속 받는다. 끝내기는 트레이의 「종료」.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var hidden = desktop.Args?.Contains("--tray") == true;
            var splash = new SplashWindow();
            if (!hidden) desktop.MainWindow = splash;
            _ = StartAsync(desktop, hidden ? null : splash);
        }
        base.OnFrameworkInitializationCompleted();
    }

    // 설정을 읽는 동안 스플래시를 띄우고, 서비스를 한 번 만들어 메인 창에 넘긴다.
    private async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, SplashWindow? splash)
    {
        var load = Task.Run(() => AppSettings.Load());
        await Task.WhenAll(load, Task.Delay(800));
        var api = new VposApiClient(load.Result);
        var outbox = new Outbox(api);
        var vm = new MainWindowViewModel(api, outbox, new CommandHub(api, new RemoteCommands(api, outbox)));
        var main = new MainWindow { DataContext = vm };
        main.Closing += (_, e) =>
        {
            if (_quitting) return;
            e.Cancel = true;
            main.Hide();
        };
        desktop.MainWindow = main;
        AddTrayIcon(desktop, main);
        if (splash is not null)
        {
            main.Show();
            splash.Close();
        }
        await vm.RefreshSessionAsync();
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
