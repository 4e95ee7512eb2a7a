using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNex.Vpos.App.Views;

namespace DorvoNex.Vpos.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            _ = StartAsync(desktop, splash).ContinueWith(t => Console.Error.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
        base.OnFrameworkInitializationCompleted();
    }

    // 설정을 읽는 동안 스플래시를 띄우고, 서비스를 한 번 만들어 메인 창에 넘긴다.
    private static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, SplashWindow splash)
    {
        var load = Task.Run(() => AppSettings.Load());
        await Task.WhenAll(load, Task.Delay(800));
        var api = new VposApiClient(load.Result);
        var vm = new MainWindowViewModel(api, new Outbox(api));
        var main = new MainWindow { DataContext = vm };
        desktop.MainWindow = main;
        main.Show();
        splash.Close();
        await vm.RefreshSessionAsync();
    }
}
