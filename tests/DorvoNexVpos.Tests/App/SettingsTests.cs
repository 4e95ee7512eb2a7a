using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNex.Vpos.Core;
using DorvoNexVpos.Tests.Support;

namespace DorvoNexVpos.Tests.App;

public class SettingsTests : IClassFixture<CatTerminalStandIn>, IAsyncLifetime
{
    private readonly CatTerminalStandIn _cat;
    private readonly VposServerStandIn _server = new();

    public SettingsTests(CatTerminalStandIn cat) => _cat = cat;

    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() => await _server.DisposeAsync();

    private async Task<SettingsViewModel> SettingsAsync(string device = "pc1", string loginId = "admin", string password = "vpos1234")
    {
        var api = await _server.SignedInAsync(device, loginId, password);
        api.Settings.PortName = _cat.PortName;
        return new SettingsViewModel(api);
    }

    [Fact]
    public async Task Detection_finds_the_terminal_and_selects_its_port_and_speed()
    {
        var vm = await SettingsAsync();
        vm.SelectedPort = null;
        // Clearing the port and setting 9600 makes detection find both the port and the 115200
        // speed on its own.
        vm.SelectedBaud = 9600;
        await vm.DetectCommand.ExecuteAsync(null);
        Assert.Equal((_cat.PortName, 115200), (vm.SelectedPort, vm.SelectedBaud));
        Assert.True(vm.IsMessageOk);
        Assert.Contains(vm.DetectRows, r => r.PortName == _cat.PortName && r.StateText == "응답함");
        Assert.Contains(vm.Ports, p => p.Name == _cat.PortName);
        Assert.False(vm.IsBusy);
    }

    [Fact]
    public async Task The_connection_test_reports_the_terminals_reply_or_the_failure_in_words()
    {
        var vm = await SettingsAsync();
        await vm.TestConnectionCommand.ExecuteAsync(null);
        Assert.StartsWith("단말기가 응답했어요", vm.Message);
        // A port path that cannot be opened ends in the same words that CatWords gives for
        // PortOpenError.
        vm.SelectedPort = "/nonexistent/tty";
        await vm.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(vm.IsMessageBad);
        Assert.Equal(CatWords.Describe(DorvoNex.Vpos.Core.Cat.CatStatus.PortOpenError), vm.Message);
    }

    [Fact]
    public async Task The_test_print_reaches_the_terminals_printer()
    {
        var before = _cat.Printed(0).Length;
        var vm = await SettingsAsync();
        await vm.TestPrintCommand.ExecuteAsync(null);
        Assert.Equal("테스트 영수증을 보냈어요.", vm.Message);
        Assert.Contains("테스트 인쇄", KoreanText.GetString(_cat.Printed(before + 1)));
    }

    [Fact]
    public async Task A_save_survives_a_restart_and_tells_the_server_this_devices_label()
    {
        var vm = await SettingsAsync();
        (vm.TerminalLabel, vm.AppendLrc, vm.CardAutoPrintCopies, vm.UiScalePercent, vm.TerminalTabGroup, vm.HistoryTabGroup, vm.QuadSplit)
            = (" 1층 데스크 ", false, 2, 125, 1, 1, true);
        await vm.SaveCommand.ExecuteAsync(null);
        // The label is saved with its surrounding spaces trimmed, as the reloaded values show.
        Assert.Equal("저장했어요.", vm.SaveMessage);

        // A new client built from the stored settings stands in for a restart of the app.
        var reloaded = new SettingsViewModel(new VposApiClient(_server.Settings()));
        Assert.Equal(("1층 데스크", false, 2, 125, true), (reloaded.TerminalLabel, reloaded.AppendLrc, reloaded.CardAutoPrintCopies, reloaded.UiScalePercent, reloaded.QuadSplit));
        Assert.Equal(new[] { 0, 1, 1, 0 }, reloaded.TabGroups);
        await reloaded.RefreshDevicesCommand.ExecuteAsync(null);
        // pc1 is the only device signed in, and the server now lists it under the saved label.
        Assert.Equal("1층 데스크", Assert.Single(reloaded.Devices).UserName);
    }

    [Fact]
    public async Task A_manager_logs_another_device_out_after_confirming_and_that_device_is_signed_out()
    {
        var other = VposServerStandIn.Main(await _server.SignedInAsync("pc2", "desk", "desk1234"));
        // The desk user on pc2 is not allowed to manage devices; admin on pc1 is.
        Assert.False(other.Settings!.CanManageDevices);
        var vm = await SettingsAsync();
        await vm.RefreshDevicesCommand.ExecuteAsync(null);
        var row = vm.Devices.Single(d => !d.Info.IsThisDevice);
        vm.LogoutCommand.Execute(row);
        Assert.Contains("로그아웃할까요", vm.LogoutConfirmText);
        vm.CancelLogoutCommand.Execute(null);
        // Cancelling clears the pending logout, so the second LogoutCommand has to ask again
        // before it is confirmed.
        Assert.Null(vm.PendingLogout);
        vm.LogoutCommand.Execute(row);
        await vm.ConfirmLogoutCommand.ExecuteAsync(null);

        await other.RefreshSessionAsync();
        // The server ended pc2's sessions and marked it logged out, so its token is not revived
        // and the refresh returns pc2 to signed out.
        Assert.False(other.IsSignedIn);
    }
}
