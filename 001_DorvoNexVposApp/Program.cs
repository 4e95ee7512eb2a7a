using Avalonia;
using Velopack;

namespace DorvoNex.Vpos.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // 설치본의 설치·업데이트 훅을 먼저 처리한다(설치되지 않은 실행본에서는 아무 일도 하지 않는다).
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
