/*
 * Drives TerminalViewModel end to end. Typed digits become payment lines, and PayCommand sends
 * them to the terminal process over the pty. Each approval is then recorded on VposServerStandIn
 * or queued in the Outbox. xUnit builds a new server, outbox and view model for every test through
 * InitializeAsync. The CatTerminalStandIn fixture is shared by the whole class, so its print file
 * keeps growing from test to test.
 */
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNex.Vpos.Core;
using DorvoNexVpos.Tests.Support;

namespace DorvoNexVpos.Tests.App;

public class TerminalTests : IClassFixture<CatTerminalStandIn>, IAsyncLifetime
{
    private readonly CatTerminalStandIn _cat;
    private readonly VposServerStandIn _server = new();
    private Outbox _outbox = null!;
    private TerminalViewModel _vm = null!;

    public TerminalTests(CatTerminalStandIn cat) => _cat = cat;

    public async Task InitializeAsync()
    {
        var api = await _server.SignedInAsync();
        // Pointing the API settings at the pty sends the view model's payments to the terminal
        // process.
        api.Settings.PortName = _cat.PortName;
        _outbox = new Outbox(api);
        _vm = new TerminalViewModel(api, _outbox);
        await _vm.LoadAsync();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private void Type(string digits)
    {
        foreach (var d in digits) _vm.TypeDigit(d - '0');
    }

    [Fact]
    public async Task One_line_is_approved_recorded_and_its_receipt_printed()
    {
        // Earlier tests may already have printed, so the current length marks where this test's
        // receipt starts.
        var printed = _cat.Printed(0).Length;
        Type("150009");
        // Backspace drops the trailing 9 and leaves 15000, which is shown with a thousands comma.
        _vm.Backspace();
        Assert.Equal("15,000", _vm.Lines[0].AmountText);
        await _vm.PayCommand.ExecuteAsync(null);
        Assert.True(_vm.Lines[0].IsOk, _vm.Lines[0].StatusText);
        Assert.Equal("1건 승인됐어요.", _vm.Message);
        var record = Assert.Single(_server.State.DirectPays);
        Assert.Equal((15000m, "card", "D1", "1000000001"), (record.Amount, record.Kind, record.ServiceCode, record.ApprovalCatId));
        // Waits until at least one byte past the old length exists, then decodes only the new
        // bytes.
        var receipt = KoreanText.GetString(_cat.Printed(printed + 1)[printed..]);
        Assert.Contains("상호명 : 도르보 수학학원 본원", receipt);
        Assert.Contains("승인번호 : " + record.ApprovalNo, receipt);
    }

    [Fact]
    public async Task A_two_business_batch_stops_at_a_refusal()
    {
        Type("10000");
        // Later digits go to the second line. The terminal refuses its large amount, and the
        // message names that line and the refusal.
        _vm.MoveTarget(1);
        Type("9000000");
        await _vm.PayCommand.ExecuteAsync(null);
        Assert.True(_vm.Lines[0].IsOk);
        Assert.True(_vm.Lines[1].IsBad);
        Assert.Equal("교재에서 멈췄어요: 거절: 한도 초과", _vm.Message);
        Assert.Equal("1000000001", Assert.Single(_server.State.DirectPays).ApprovalCatId);
    }

    [Fact]
    public async Task A_cash_receipt_is_approved_for_the_customer_number_and_recorded()
    {
        _vm.IsCash = true;
        _vm.CustomerNo = "010-1234-5678";
        Type("7000");
        await _vm.PayCommand.ExecuteAsync(null);
        Assert.True(_vm.Lines[0].IsOk, _vm.Lines[0].StatusText);
        var record = Assert.Single(_server.State.DirectPays);
        Assert.Equal(("cash", "D3", "010****5678"), (record.Kind, record.ServiceCode, record.MaskedCardNo));
    }

    [Fact]
    public async Task An_invalid_cash_number_shows_its_message_and_sends_nothing()
    {
        _vm.IsCash = true;
        _vm.CustomerNo = "010-123";
        Type("7000");
        await _vm.PayCommand.ExecuteAsync(null);
        // Validation fails before anything reaches the terminal, so the line gets no status and
        // nothing is recorded.
        Assert.Equal("휴대폰 번호는 010 포함 10~11자리여야 해요.", _vm.Message);
        Assert.False(_vm.Lines[0].HasStatus);
        Assert.Empty(_server.State.DirectPays);
    }

    [Fact]
    public async Task An_approval_made_while_the_server_is_down_is_kept_and_sent_when_it_is_back()
    {
        await _server.StopAsync();
        Type("5000");
        await _vm.PayCommand.ExecuteAsync(null);
        // The terminal still approves, but the record can't be sent, so the status ends with a
        // pending-record mark.
        Assert.EndsWith("· 기록 대기", _vm.Lines[0].StatusText);
        Assert.Single(_outbox.PendingDirectPays());
        // A separately built Outbox over a new client sees the same pending item, so the queue is
        // not held only by the instance that filled it.
        Assert.Single(new Outbox(new VposApiClient(_server.Settings())).PendingDirectPays());

        _server.Restart();
        await _outbox.FlushAsync();
        Assert.Empty(_outbox.PendingDirectPays());
        Assert.Equal(5000m, Assert.Single(_server.State.DirectPays).Amount);
    }
}
