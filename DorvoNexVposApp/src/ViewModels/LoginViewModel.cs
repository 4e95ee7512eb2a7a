/*
 * Handles a sign-in form: the command sends the trimmed login id and password to the API client,
 * shows the returned message on failure, and on success clears the password and hands the result
 * to the constructor's callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;

namespace DorvoNex.Vpos.App.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly Action<LoginResult> _onSuccess;

    public LoginViewModel(VposApiClient api, Action<LoginResult> onSuccess)
    {
        _api = api;
        _onSuccess = onSuccess;
    }

    [ObservableProperty] private string loginId = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Blocks overlapping attempts; finally resets the flag even when the call throws.
        if (IsBusy) return;
        Message = "";
        IsBusy = true;
        try
        {
            var r = await _api.LoginAsync(LoginId.Trim(), Password).ConfigureAwait(true);
            if (!r.Ok)
            {
                Message = r.Message;
                return;
            }

            // Password is kept on failure so the user can retry.
            Password = "";
            _onSuccess(r);
        }
        catch (Exception ex)
        {
            Message = $"로그인 중 오류가 났습니다: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
