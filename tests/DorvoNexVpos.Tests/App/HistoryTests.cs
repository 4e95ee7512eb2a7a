using Avalonia.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;
using DorvoNex.Vpos.Core;
using DorvoNexVpos.Tests.Support;

namespace DorvoNexVpos.Tests.App;

public class HistoryTests : IClassFixture<CatTerminalStandIn>, IAsyncLifetime
{
    private readonly CatTerminalStandIn _cat;
    private readonly VposServerStandIn _server = new();
    private VposApiClient _api = null!;
    private Outbox _outbox = null!;
    private HistoryViewModel _vm = null!;

    public HistoryTests(CatTerminalStandIn cat) => _cat = cat;

    public async Task InitializeAsync()
    {
        _api = await _server.SignedInAsync();
        _api.Settings.PortName = _cat.PortName;
        _outbox = new Outbox(_api);
        _vm = new HistoryViewModel(_api, _outbox) { Confirm = _ => Task.FromResult(true) };
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    // A card payment on the first business and a cash receipt, made on the terminal tab.
    private async Task PayOnTerminalAsync()
    {
        var terminal = new TerminalViewModel(_api, _outbox);
        await terminal.LoadAsync();
        // The first payment is a 12,000 card payment. The second reuses the same line as a 7,000
        // cash receipt for customer number 01012345678.
        terminal.Lines[0].Amount = 12000;
        await terminal.PayCommand.ExecuteAsync(null);
        (terminal.IsCash, terminal.CustomerNo, terminal.Lines[0].Amount) = (true, "01012345678", 7000);
        await terminal.PayCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Keypad_and_invoice_payments_show_by_day_and_keypad_ones_stay_when_invoices_fail()
    {
        await PayOnTerminalAsync();
        var bills = new BillingViewModel(_api) { SearchText = "김하늘" };
        await bills.SearchAsync();
        await bills.OpenSelectedStudentAsync();
        bills.PayCommand.Execute(bills.Months.Single(m => m.Key == "2026-11"));
        await bills.ConfirmPayCommand.ExecuteAsync(null);

        await _vm.LoadAsync();
        var today = Assert.Single(_vm.Sections);
        // Three rows in one day: the 320,000 invoice payment plus the two keypad payments, none of
        // them failed.
        Assert.Equal((3, 3, 0), (today.TotalCount, today.OkCount, today.FailCount));
        Assert.Equal(["320,000원", "7,000원", "12,000원"], today.Items.Select(r => r.AmountText));
        Assert.Equal("김하늘 · 2026-11 청구서", today.Items[0].InvoiceText);
        Assert.Equal(("현금영수증", "본원"), (today.Items[1].KindText, today.Items[1].BusinessName));
        Assert.False(_vm.BillingLoadFailed);

        // A payment with an empty ApprovedAt makes the invoice side fail to load. The view flags
        // that and still shows the two keypad rows, 3 − 1 = 2.
        _server.State.Book.Bills[0].Payments.Add(new VposServer.BillPayment { Id = "bad", ApprovedAt = "" });
        await _vm.LoadAsync();
        Assert.True(_vm.BillingLoadFailed);
        Assert.Equal(2, _vm.Sections.Single().TotalCount);
    }

    [Fact]
    public async Task An_approval_waiting_in_the_outbox_shows_as_pending_until_the_server_has_it()
    {
        var terminal = new TerminalViewModel(_api, _outbox);
        await terminal.LoadAsync();
        // With the server stopped, the terminal still approves, but the record cannot be sent, so
        // it stays in the outbox.
        await _server.StopAsync();
        terminal.Lines[0].Amount = 8000;
        await terminal.PayCommand.ExecuteAsync(null);

        await _vm.LoadAsync();
        var pending = Assert.Single(Assert.Single(_vm.Sections).Items);
        // A pending row carries a warning and cannot be cancelled until the server has it.
        Assert.Equal(("기록 대기", 8000m, true, false), (pending.StatusText, pending.Amount, pending.HasWarning, pending.CanCancel));

        _server.Restart();
        await _outbox.FlushAsync();
        await _vm.LoadAsync();
        var recorded = Assert.Single(Assert.Single(_vm.Sections).Items);
        // Once the flush delivers the record, the same single row turns into an approved row that
        // can be cancelled.
        Assert.Equal(("승인", false, true), (recorded.StatusText, recorded.HasWarning, recorded.CanCancel));
    }

    [Fact]
    public async Task Months_the_picker_recent_list_and_row_keys_move_as_they_say()
    {
        await PayOnTerminalAsync();
        await _vm.LoadAsync();
        Assert.Equal($"{DateTime.Now.Year}년 {DateTime.Now.Month}월", _vm.MonthLabel);
        // The current month is the newest, so there is nothing to move forward to.
        Assert.False(_vm.CanGoNext);
        // The selection starts on the newest row, the 7,000 cash receipt. Down moves it to the
        // 12,000 card row, and PageUp brings it back to the top.
        Assert.True(_vm.OnKeyDown(Key.Down, 1));
        Assert.Equal(12000m, _vm.SelectedRow!.Amount);
        Assert.True(_vm.OnKeyDown(Key.PageUp, -6));
        Assert.Equal(7000m, _vm.SelectedRow!.Amount);
        // A key the view does not handle returns false.
        Assert.False(_vm.OnKeyDown(Key.A, -1));

        Assert.True(_vm.OnKeyDown(Key.Left, -1));
        while (_vm.PrevMonthCommand.IsRunning) await Task.Delay(20);
        Assert.False(_vm.HasRows);
        _vm.PickerPrevYearCommand.Execute(null);
        _vm.PickerNextYearCommand.Execute(null);
        // Going back a year and forward again returns to this year, and picking this month brings
        // its rows back.
        await _vm.PickMonthAsync(_vm.PickerMonths[DateTime.Now.Month - 1]);
        Assert.True(_vm.HasRows);
        await _vm.ShowRecentCommand.ExecuteAsync(null);
        Assert.Equal(("최근 30건", 2), (_vm.MonthLabel, _vm.Sections.Sum(s => s.TotalCount)));
    }

    [Fact]
    public async Task Receipts_are_reprinted_marked_in_pairs_or_plain_and_as_cash_receipts()
    {
        await PayOnTerminalAsync();
        await _vm.LoadAsync();
        var cash = _vm.SelectedRow!;
        Assert.True(_vm.SelectedHasCashReceipt);
        // The printed length taken before each print lets the slice [before..] keep only the bytes
        // printed after it.
        var before = _cat.Printed(0).Length;
        await _vm.ReprintCommand.ExecuteAsync(null);
        var text = KoreanText.GetString(_cat.Printed(before + 1)[before..]);
        Assert.Contains("** 재발행 **", text);
        // The reprint of the selected cash receipt carries the reprint mark and the customer
        // number masked as 010****5678.
        Assert.Contains("현금영수증 : 국세청 010****5678", text);

        _vm.SelectApprovalCommand.Execute(null);
        before = _cat.Printed(0).Length;
        await _vm.ReprintRawCommand.ExecuteAsync(null);
        text = KoreanText.GetString(_cat.Printed(before + 1)[before..]);
        Assert.DoesNotContain("재발행", text);
        Assert.Contains("카드 : 국세청", text);

        before = _cat.Printed(0).Length;
        await _vm.PrintPairCommand.ExecuteAsync(_vm.Sections[0].Items[1]);
        // The pair keeps printing after the command returns, so the loop polls up to 100 times at
        // 50 ms, about 5 seconds, until the second copy's mark appears.
        for (var i = 0; i < 100 && !text.Contains("[학원용]"); i++, await Task.Delay(50))
            text = KoreanText.GetString(_cat.Printed(before + 1)[before..]);
        Assert.Contains("[고객용]", text);
        Assert.Contains("[학원용]", text);
    }

    [Fact]
    public async Task A_card_payment_and_a_confirmed_cash_receipt_are_cancelled_on_the_terminal_and_the_server()
    {
        await PayOnTerminalAsync();
        await _vm.LoadAsync();
        _vm.Confirm = _ => Task.FromResult(false);
        // With Confirm answering no, the quick cancel leaves the server's cash record uncancelled.
        await _vm.QuickCancelAsync();
        Assert.Null(_server.State.DirectPays.Single(d => d.Kind == "cash").CancelledAt);

        _vm.Confirm = _ => Task.FromResult(true);
        await _vm.QuickCancelAsync();
        await _vm.CancelCommand.ExecuteAsync(_vm.Sections[0].Items.Single(r => !r.IsCash));
        Assert.All(_server.State.DirectPays, d => Assert.NotNull(d.CancelApprovalNo));
        // Both cancelled rows count as failures in the day's section.
        Assert.Equal(2, _vm.Sections[0].FailCount);
        // A cancelled row cannot be cancelled a second time.
        Assert.False(_vm.Sections[0].Items[0].CanCancel);
    }

    [Fact]
    public async Task A_memo_is_saved_on_the_server_through_the_outbox_and_shown_on_the_row()
    {
        await PayOnTerminalAsync();
        await _vm.LoadAsync();
        _vm.ShowMemo = memo =>
        {
            // The memo dialog opens with the phone number prefilled as 010.
            Assert.Equal("010", memo.Phone);
            (memo.Name, memo.Phone, memo.Comment) = ("  김하늘  ", "01098765432", "3월분 선납");
            // An 11-digit number is shown with dashes as soon as it is set.
            Assert.Equal("010-9876-5432", memo.Phone);
            memo.Name = new string('가', 11);
            // An 11-character name raises a warning, so the name is set back to a valid one before
            // the dialog returns.
            Assert.NotEmpty(memo.NameWarning);
            memo.Name = "김하늘";
            return Task.FromResult(true);
        };
        await _vm.QuickMemoCommand.ExecuteAsync(null);
        Assert.Equal("김하늘 · 010-9876-5432 — 3월분 선납", _vm.SelectedRow!.MemoText);
        var saved = _server.State.DirectPays.Single(d => d.Kind == "cash");
        // The server holds the memo's three fields, trimmed name and dashed phone number included,
        // after it went through the outbox.
        Assert.Equal(("김하늘", "010-9876-5432", "3월분 선납"), (saved.StudentName, saved.PhoneNumber, saved.PayComment));
    }
}
