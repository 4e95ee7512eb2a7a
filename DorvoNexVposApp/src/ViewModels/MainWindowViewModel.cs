using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>The main window: the sign-in screen before signing in, the header and tabs after.</summary>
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
        var uiContext = SynchronizationContext.Current;
        api.SignedOut += () =>
        {
            if (uiContext is null)
                SignOut();
            else
                uiContext.Post(_ => SignOut(), null);
        };
        var saved = api.Settings;
        if (saved.IsSignedIn)
        {
            OnSignedIn(new LoginResult(true, "", saved.AccessToken, saved.RefreshToken, saved.AaCode, saved.AaName,
                saved.EeName, saved.Role));
        }
    }

    public LoginViewModel Login { get; }

    [ObservableProperty] private bool isSignedIn;
    [ObservableProperty] private string academyName = "";
    [ObservableProperty] private string userName = "";
    [ObservableProperty] private SettingsViewModel? settings;
    [ObservableProperty] private TerminalViewModel? terminal;
    [ObservableProperty] private BillingViewModel? billing;
    [ObservableProperty] private HistoryViewModel? history;

    private void OnSignedIn(LoginResult login)
    {
        AcademyName = login.AaName ?? "";
        UserName = login.EeName ?? "";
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

    /// <summary>Checks the saved sign-in with the server; when the server has ended it, back to sign-in.</summary>
    public async Task RefreshSessionAsync()
    {
        if (!IsSignedIn) return;
        try
        {
            var academy = await _api.GetAcademyAsync().ConfigureAwait(true);
            AcademyName = academy.AaName;
            UserName = academy.EeName;
            // Each start tells the server this device's label, port and version.
            await _api.UpdateThisDeviceAsync().ConfigureAwait(true);
        }
        catch (HttpRequestException)
        {
            // When the server has ended the sign-in (401), SignedOut has already gone back to sign-in.
            // When the server can't be reached, the saved sign-in carries on.
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        await _api.LogoutAsync().ConfigureAwait(true);
        SignOut("");
    }
}
