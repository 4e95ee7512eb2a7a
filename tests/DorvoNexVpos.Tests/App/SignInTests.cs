using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNexVpos.Tests.Support;

namespace DorvoNexVpos.Tests.App;

public class SignInTests : IAsyncLifetime
{
    private readonly VposServerStandIn _server = new();

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await _server.DisposeAsync();

    [Fact]
    public async Task A_first_start_asks_to_sign_in_and_the_seeded_user_gets_the_academy()
    {
        var main = _server.Main();
        Assert.False(main.IsSignedIn);
        // The spaces around the id are trimmed, so " admin " still matches the seeded user.
        main.Login.LoginId = " admin ";
        main.Login.Password = "vpos1234";
        await main.Login.SignInCommand.ExecuteAsync(null);
        Assert.True(main.IsSignedIn);
        Assert.Equal(("도르보 수학학원", "박도르"), (main.AcademyName, main.UserName));
        // A successful sign-in clears the password field.
        Assert.Equal("", main.Login.Password);
    }

    [Fact]
    public async Task A_wrong_password_or_an_empty_id_shows_the_servers_refusal_and_keeps_the_password()
    {
        var main = _server.Main();
        main.Login.LoginId = "admin";
        main.Login.Password = "nope";
        await main.Login.SignInCommand.ExecuteAsync(null);
        Assert.False(main.IsSignedIn);
        Assert.Equal("아이디 또는 비밀번호가 맞지 않습니다.", main.Login.Message);
        // A refused sign-in keeps the typed password.
        Assert.Equal("nope", main.Login.Password);

        main.Login.LoginId = "";
        main.Login.Message = "";
        await main.Login.SignInCommand.ExecuteAsync(null);
        Assert.Equal("아이디 또는 비밀번호가 맞지 않습니다.", main.Login.Message);
    }

    [Fact]
    public async Task A_sign_in_lasts_across_starts_until_logout()
    {
        await _server.SignedInAsync();
        // A new main view model built from the saved settings starts out signed in without asking
        // the server.
        var again = _server.Main();
        Assert.True(again.IsSignedIn);
        await again.RefreshSessionAsync();
        Assert.True(again.IsSignedIn);
        Assert.Equal("도르보 수학학원", again.AcademyName);

        await again.LogoutCommand.ExecuteAsync(null);
        Assert.False(again.IsSignedIn);
        // After logout, a later start no longer finds a sign-in.
        Assert.False(_server.Main().IsSignedIn);
    }

    [Fact]
    public async Task A_sign_in_the_server_does_not_know_goes_back_to_the_sign_in_screen()
    {
        var settings = _server.Settings();
        // A token the server never issued stays in the client's settings until the server is
        // asked.
        settings.AccessToken = "bogus";
        var main = VposServerStandIn.Main(new VposApiClient(settings));
        // The client shows signed in until RefreshSessionAsync gets the server's refusal. The
        // refusal then sends it back to the sign-in screen with a message.
        Assert.True(main.IsSignedIn);
        await main.RefreshSessionAsync();
        Assert.False(main.IsSignedIn);
        Assert.Equal("로그인이 끝났습니다. 다시 로그인해 주세요.", main.Login.Message);
    }
}
