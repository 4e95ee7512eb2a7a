/*
 * Runs SerialCatTerminal over the pty pair against the terminal process for approval, cancel,
 * abort, timeouts and raw printing. It then checks CatAutoDetector sweeps, both real ones and ones
 * where ProbeOverride replaces the probe. Short timeouts keep the failure cases quick.
 */
using DorvoNex.Vpos.Core;
using DorvoNex.Vpos.Core.Cat;
using DorvoNex.Vpos.Core.Serial;
using DorvoNexVpos.Tests.Support;

namespace DorvoNexVpos.Tests.Core;

public class SerialTests : IClassFixture<CatTerminalStandIn>
{
    private readonly CatTerminalStandIn _cat;

    public SerialTests(CatTerminalStandIn cat) => _cat = cat;

    /// <summary>
    /// The one-second AckTimeout bounds how long the silent-line case waits.
    /// </summary>
    private static SerialCatTerminal Terminal(string port) => new(new SerialCatOptions
    {
        PortName = port, AckTimeout = TimeSpan.FromSeconds(1), PortCloseDelay = TimeSpan.FromMilliseconds(50),
        AbortGrace = TimeSpan.FromMilliseconds(500),
    });

    [Fact]
    public async Task The_terminal_approves_then_cancels_a_card_payment()
    {
        var t = Terminal(_cat.PortName);
        var ok = await t.SendAsync(CatRequest.CreditApproval("15000", tax: TaxRules.Split(15000, 10)), TimeSpan.FromSeconds(5));
        Assert.True(ok.IsApproved(CatService.ResponsesFor(CatService.CreditApproval)), ok.Detail);
        Assert.Equal("15000", ok.Response!.TotalAmount);

        // The cancel carries the approval number and the first six characters of ApprovedAt from
        // the approval reply.
        var cancel = await t.SendAsync(CatRequest.CreditCancel("15000", ok.Response.ApprovalNo, ok.Response.ApprovedAt[..6], appendLrc: false),
            TimeSpan.FromSeconds(5));
        Assert.True(cancel.IsApproved(CatService.ResponsesFor(CatService.CreditCancel)));
    }

    [Fact]
    public async Task A_caller_cancel_sends_eot_and_ends_pos_aborted()
    {
        // The token fires after 500 ms, well inside the five-second wait, so the send ends as
        // PosAborted.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var r = await Terminal(_cat.PortName).SendAsync(CatRequest.CashApproval("7000"), TimeSpan.FromSeconds(5), cts.Token);
        Assert.Equal(CatStatus.PosAborted, r.Status);
    }

    [Fact]
    public async Task A_silent_line_ends_ack_timeout_and_a_missing_port_port_open_error()
    {
        using var silent = CatTerminalStandIn.SilentLine();
        Assert.Equal(CatStatus.AckTimeout, (await Terminal(silent.PortName).SendAsync(CatRequest.StatusCheck(), TimeSpan.FromSeconds(1))).Status);
        // A path that doesn't exist fails at open, for framed sends and raw writes alike.
        var missing = Terminal("/nonexistent/tty");
        Assert.Equal(CatStatus.PortOpenError, (await missing.SendAsync(CatRequest.StatusCheck(), TimeSpan.FromSeconds(1))).Status);
        Assert.Equal(CatStatus.PortOpenError, await missing.WriteRawAsync([1]));
    }

    [Fact]
    public async Task Raw_writes_reach_the_printer()
    {
        var bytes = KoreanText.GetBytes("\u001b영수증\n");
        Assert.Equal(CatStatus.Ok, await Terminal(_cat.PortName).WriteRawAsync(bytes));
        // The print file must match the bytes sent exactly.
        Assert.Equal(bytes, _cat.Printed(bytes.Length));
    }

    [Fact]
    public async Task The_sweep_finds_the_terminal_at_its_speed_and_marks_a_wrong_path()
    {
        var cells = new List<CatSweepCell>();
        var detector = new CatAutoDetector { SettleDelay = TimeSpan.Zero, ProbeTimeout = TimeSpan.FromSeconds(1) };
        // Progress reports each probed port and speed as a cell. The missing path is recorded as
        // an open error and the pty as the first find.
        var result = await detector.SweepAsync(["/nonexistent/tty", _cat.PortName], [9600], new Progress<CatSweepCell>(cells.Add));
        Assert.Equal((_cat.PortName, 9600), (result.First!.PortName, result.First.BaudRate));
        Assert.Single(result.Found);
        Assert.Contains(result.Cells, c => c.PortName == "/nonexistent/tty" && c.State == CatProbeState.PortOpenError);
        Assert.Contains(result.Cells, c => c.PortName == _cat.PortName && c.State == CatProbeState.Responded && c.IsFirstFound);
    }

    [Fact]
    public async Task The_sweep_stops_other_ports_after_the_first_find_and_ends_on_its_budget()
    {
        // With one port at a time and ProbeOverride answering only port A at speed 2, cells come
        // out port by port in speed order.
        var detector = new CatAutoDetector
        {
            SettleDelay = TimeSpan.Zero, MaxParallelPorts = 1,
            ProbeOverride = (p, b, _) => Task.FromResult(new CatDetectionAttempt(p, b, p == "A" && b == 2 ? CatStatus.Ok : CatStatus.AckTimeout, null)),
        };
        var r = await detector.SweepAsync(["A", "B"], [1, 2, 3]);
        // A at 1 gets no answer and A at 2 responds. The rest, A at 3 and all of B, are skipped
        // after that first find.
        Assert.Equal(new[] { CatProbeState.NoResponse, CatProbeState.Responded, CatProbeState.Skipped, CatProbeState.Skipped, CatProbeState.Skipped, CatProbeState.Skipped },
            r.Cells.Select(c => c.State));

        // The probe waits five seconds but honours the token, so the 100 ms budget ends the sweep
        // as TimedOut with nothing found.
        var slow = new CatAutoDetector
        {
            SweepBudget = TimeSpan.FromMilliseconds(100),
            ProbeOverride = async (p, b, ct) => { await Task.Delay(5000, ct); return new CatDetectionAttempt(p, b, CatStatus.Ok, null); },
        };
        var timed = await slow.SweepAsync(["A"], [1]);
        Assert.True(timed.TimedOut);
        Assert.Null(timed.First);
    }
}
