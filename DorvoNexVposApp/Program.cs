using Avalonia;
using Velopack;

namespace DorvoNex.Vpos.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The installed copy's install and update hooks run first (a copy that isn't installed does nothing here).
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
