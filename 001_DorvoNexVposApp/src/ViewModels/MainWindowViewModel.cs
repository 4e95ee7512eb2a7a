using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>메인 창: 로그인 전에는 로그인 화면, 로그인 뒤에는 머리글과 탭.</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly Outbox _outbox;
    private readonly CommandHub? _hub;

    public MainWindowViewModel(VposApiClient api, Outbox outbox, CommandHub? hub = null)
    {
        _api = api;
        _outbox = outbox;
        _hub = hub;
        Login = new LoginViewModel(api, OnSignedIn);
        var ui = SynchronizationContext.Current;
        api.SignedOut += () =>
        {
            if (ui is null) SignOut(); else ui.Post(_ => SignOut(), null);
        };
        var s = api.Settings;
        if (s.IsSignedIn) OnSignedIn(new LoginResult(true, "", s.AccessToken, s.RefreshToken, s.AaCode, s.AaName, s.EeName, s.Role));
    }

    public LoginViewModel Login { get; }

    [ObservableProperty] private bool isSignedIn;
    [ObservableProperty] private string academyName = "";
    [ObservableProperty] private string userName = "";
    [ObservableProperty] private SettingsViewModel? settings;
    [ObservableProperty] private TerminalViewModel? terminal;
    [ObservableProperty] private BillingViewModel? billing;
    [ObservableProperty] private HistoryViewModel? history;

    private void OnSignedIn(LoginResult r)
    {
        AcademyName = r.AaName ?? "";
        UserName = r.EeName ?? "";
        Billing = new BillingViewModel(_api);
        Terminal = new TerminalViewModel(_api, _outbox);
        History = new HistoryViewModel(_api, _outbox);
        Settings = new SettingsViewModel(_api);
        IsSignedIn = true;
        _ = _outbox.FlushAsync();
        _ = _hub?.StartAsync();
    }

    private void SignOut(string message = "로그인이 끝났습니다. 다시 로그인해 주세요.")
    {
        IsSignedIn = false;
        _ = _hub?.StopAsync();
        Billing = null;
        Terminal = null;
        History = null;
        Settings = null;
        Login.Message = message;
    }

    /// <summary>저장된 로그인을 서버에 확인한다 — 서버가 로그인을 끝냈으면 로그인 화면으로.</summary>
    public async Task RefreshSessionAsync()
    {
        if (!IsSignedIn) return;
        try
        {
            var a = await _api.GetAcademyAsync().ConfigureAwait(true);
            AcademyName = a.AaName;
            UserName = a.EeName;
            // 시작할 때마다 이 기기의 이름·포트·버전을 서버에 알린다.
            await _api.UpdateThisDeviceAsync().ConfigureAwait(true);
        }
        catch (HttpRequestException)
        {
            // 서버가 로그인을 끝냈으면(401) SignedOut 이 이미 로그인 화면으로 돌렸다.
            // 서버에 닿지 않으면 저장된 로그인으로 계속한다.
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        await _api.LogoutAsync().ConfigureAwait(true);
        SignOut("");
    }
}
