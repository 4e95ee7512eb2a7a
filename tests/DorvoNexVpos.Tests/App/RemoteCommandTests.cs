using System.Net.Http.Json;
using System.Text.Json;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNex.Vpos.Core;
using DorvoNexVpos.Tests.Support;

namespace DorvoNexVpos.Tests.App;

public class RemoteCommandTests : IClassFixture<CatTerminalStandIn>, IAsyncLifetime
{
    private readonly CatTerminalStandIn _cat;
    private readonly VposServerStandIn _server = new();
    private Outbox _outbox = null!;
    private CommandHub _hub = null!;
    private VposApiClient _api = null!;
    private HttpClient _web = null!;

    public RemoteCommandTests(CatTerminalStandIn cat) => _cat = cat;

    public async Task InitializeAsync()
    {
        _api = await _server.SignedInAsync();
        _api.Settings.PortName = _cat.PortName;
        _outbox = new Outbox(_api);
        _hub = new CommandHub(_api, new RemoteCommands(_api, _outbox));
        await _hub.StartAsync();
        _web = new HttpClient { BaseAddress = new Uri(_server.Url) };
    }

    public async Task DisposeAsync()
    {
        await _hub.StopAsync();
        await _server.DisposeAsync();
    }

    // The web's command to this PC, through the server stand-in's call; returns the PC's answer.
    private async Task<JsonElement> SendAsync(string action, object payload)
    {
        using var res = await _web.PostAsJsonAsync($"api/devices/{_api.Settings.DeviceId}/command", new { action, payload });
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task A_print_command_prints_its_receipt_once_and_answers()
    {
        var before = _cat.Printed(0).Length;
        // The answer comes back only after the print, so the printout can be checked right after
        // it.
        var answer = await SendAsync("print", new { studentName = "김하늘", payInfo = "30000^1^수강료@5000^2^교재비", totalAmount = 35000, approvalNo = "30000009" });
        Assert.Equal((true, "정상"), (answer.GetProperty("ok").GetBoolean(), answer.GetProperty("message").GetString()));
        var text = KoreanText.GetString(_cat.Printed(before + 1)[before..]);
        Assert.Contains("교재비 : ", text);
        // Splitting at the student line gives two parts exactly when that line appears once, so
        // the receipt was printed once.
        Assert.Equal(2, text.Split("학생명 : 김하늘").Length);
    }

    [Fact]
    public async Task A_pay_command_is_approved_recorded_and_answered()
    {
        var answer = await SendAsync("pay", new { amount = 15000, installment = "03" });
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        var record = Assert.Single(_server.State.DirectPays);
        // The recorded payment keeps the amount and the "03" installment that the command sent.
        Assert.Equal((15000m, "03"), (record.Amount, record.Installment));
        Assert.Equal(record.ApprovalNo, answer.GetProperty("approvalNo").GetString());
    }

    [Fact]
    public async Task A_pay_command_without_an_amount_is_answered_with_the_terminal_message()
    {
        var answer = await SendAsync("pay", new { amount = 0 });
        Assert.Equal("결제할 금액을 입력해 주세요.", answer.GetProperty("message").GetString());
        // An amount of 0 is refused with the terminal's own message, and nothing is recorded.
        Assert.Empty(_server.State.DirectPays);
    }

    [Fact]
    public async Task A_second_pay_while_one_is_out_is_answered_busy()
    {
        // Both commands are sent at once. One is approved and recorded, and the other is answered
        // busy rather than queued.
        var answers = await Task.WhenAll(SendAsync("pay", new { amount = 1000 }), SendAsync("pay", new { amount = 2000 }));
        Assert.Single(answers, a => a.GetProperty("ok").GetBoolean());
        Assert.Single(answers, a => a.TryGetProperty("busy", out var b) && b.GetBoolean());
        Assert.Single(_server.State.DirectPays);
    }

    [Fact]
    public async Task A_print_sent_while_a_keypad_payment_waits_for_the_card_is_printed_after_its_receipt()
    {
        var before = _cat.Printed(0).Length;
        var keypad = new TerminalViewModel(_api, _outbox);
        await keypad.LoadAsync();
        keypad.Lines[0].Amount = 9000;
        // The keypad payment is started but not awaited. The 300 ms delay lets it reach the wait
        // for the card before the web print arrives.
        var pay = keypad.PayCommand.ExecuteAsync(null);
        await Task.Delay(300);
        var answer = await SendAsync("print", new { studentName = "웹인쇄", totalAmount = 7000 });
        await pay;
        Assert.True(keypad.Lines[0].IsOk, keypad.Lines[0].StatusText);
        var record = Assert.Single(_server.State.DirectPays);
        Assert.True(answer.GetProperty("ok").GetBoolean());
        var text = KoreanText.GetString(_cat.Printed(before + 1)[before..]);
        // The keypad receipt's approval number has to come before the web print's student name in
        // the printed text.
        Assert.True(text.IndexOf("승인번호 : " + record.ApprovalNo) is >= 0 and var paid && paid < text.IndexOf("웹인쇄"), text);
    }
}
