using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DorvoNexVpos.Tests.Support;

/// <summary>The server stand-in in this process on a free loopback port, and app settings that point at it.</summary>
public sealed class VposServerStandIn : IAsyncDisposable
{
    private WebApplication _app;

    public VposServerStandIn()
    {
        _app = Start("http://127.0.0.1:0");
        Url = _app.Urls.Single();
        Dir = Directory.CreateTempSubdirectory("vpos-app-").FullName;
    }

    public string Url { get; }
    public string Dir { get; }

    public VposServer.State State => _app.Services.GetRequiredService<VposServer.State>();

    private static WebApplication Start(string url, VposServer.State? state = null)
    {
        var app = VposServer.Server.Build(["--urls", url], state);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>The settings file of one device of this test (a new one with each name), pointing at the server.</summary>
    public AppSettings Settings(string device = "pc1")
    {
        var s = AppSettings.Load(Path.Combine(Dir, device, "settings.json"));
        s.ServerUrl = Url;
        return s;
    }

    public async Task<VposApiClient> SignedInAsync(string device = "pc1", string loginId = "admin", string password = "vpos1234")
    {
        var api = new VposApiClient(Settings(device));
        Assert.True((await api.LoginAsync(loginId, password)).Ok);
        return api;
    }

    /// <summary>The main window's view model over these settings, as the app makes it.</summary>
    public static MainWindowViewModel Main(VposApiClient api) => new(api, new Outbox(api));

    public MainWindowViewModel Main(string device = "pc1") => Main(new VposApiClient(Settings(device)));

    public async Task StopAsync() => await _app.StopAsync();

    /// <summary>Starts the server again on the same address, with its state as it was.</summary>
    public void Restart() => _app = Start(Url, State);

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(Dir, true);
    }
}
