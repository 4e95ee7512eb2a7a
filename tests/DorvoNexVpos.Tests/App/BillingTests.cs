using DorvoNex.Vpos.App.ViewModels;
using DorvoNexVpos.Tests.Support;

namespace DorvoNexVpos.Tests.App;

public class BillingTests : IClassFixture<CatTerminalStandIn>, IAsyncLifetime
{
    private readonly CatTerminalStandIn _cat;
    private readonly VposServerStandIn _server = new();
    private BillingViewModel _vm = null!;

    public BillingTests(CatTerminalStandIn cat) => _cat = cat;

    public async Task InitializeAsync()
    {
        var api = await _server.SignedInAsync();
        api.Settings.PortName = _cat.PortName;
        _vm = new BillingViewModel(api);
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Searches, moves the selection with MoveStudent(index), then opens whichever student is
    /// selected. The selection has to move before the open, so a keyword with several matches ("김하"
    /// with index 1) reaches a later result.
    /// </summary>
    private async Task OpenAsync(string keyword, int index = 0)
    {
        _vm.SearchText = keyword;
        await _vm.SearchAsync();
        _vm.MoveStudent(index);
        await _vm.OpenSelectedStudentAsync();
    }

    /// <summary>
    /// Single throws when the key is missing or appears twice, so an absent or duplicated month
    /// fails the test right here.
    /// </summary>
    private BillMonthRow Month(string key) => _vm.Months.Single(m => m.Key == key);

    [Fact]
    public async Task A_student_is_found_and_their_months_show_amounts_and_notices()
    {
        _vm.SearchText = "a";
        await _vm.SearchAsync();
        // A keyword that matches no student leaves the list empty rather than keeping an earlier
        // result.
        Assert.Empty(_vm.Students);
        await OpenAsync("김하", 1);
        Assert.Equal("김하람", _vm.OpenStudent!.Name);
        // The current month is filtered out so the assertion holds on whatever day the test runs.
        // The months that remain are expected newest first.
        Assert.Equal(["2026-11", "2026-10"], _vm.Months.Select(m => m.Key).Where(k => k != DateTime.Now.ToString("yyyy-MM")));
        var nov = Month("2026-11");
        Assert.Equal(("225,000원", "미납 225,000원", true, false), (nov.AmountText, nov.UnpaidText, nov.CanPay, nov.HasPaid));
        Assert.True(Month("2026-10").IsUnsupported);
        // A month marked unsupported cannot be paid, even though it appears in the list.
        Assert.False(Month("2026-10").CanPay);

        await OpenAsync("김하늘");
        Assert.True(Month("2026-10").NoBillingItems);
        await OpenAsync("이도윤");
        // A student with no payment setting gets a single month row, and that row offers no
        // invoice creation.
        Assert.True(_vm.Months.Single().NoPaymentSetting);
        Assert.False(_vm.Months.Single().CanCreateInvoice);
    }

    [Fact]
    public async Task A_month_is_paid_in_part_on_the_terminal_and_then_cancelled()
    {
        await OpenAsync("김하늘");
        _vm.PayCommand.Execute(Month("2026-11"));
        Assert.Equal(BillingPane.Pay, _vm.Pane);
        var tuition = _vm.PayItems[0];
        // Two edits followed by one undo bring tuition back to 100,000. The redo and undo after it
        // cancel each other out. So 100,000 is what gets paid.
        tuition.PayAmountText = "100,000";
        tuition.PayAmountText = "90,000";
        Assert.Same(tuition, _vm.UndoAmount());
        Assert.Equal("100,000", tuition.PayAmountText);
        _vm.RedoAmount();
        _vm.UndoAmount();
        // Three months of installments are stored as the two-digit text "03", which is checked on
        // the payment below.
        _vm.SelectInstallmentMonths(3);
        await _vm.ConfirmPayCommand.ExecuteAsync(null);
        Assert.StartsWith("120,000원 결제됐어요", _vm.Message);
        var nov = Month("2026-11");
        // 120,000 is the 100,000 of tuition plus the other checked item. The month's 320,000 minus
        // 120,000 leaves 200,000 unpaid.
        Assert.Equal(("납부 120,000원", "미납 200,000원"), (nov.PaidText, nov.UnpaidText));
        var paid = Assert.Single(nov.Month.Payments);
        Assert.Equal("03", paid.Installment);

        _vm.ShowHistoryCommand.Execute(nov);
        var row = Assert.Single(_vm.Payments);
        _vm.DetailPaymentCommand.Execute(row);
        Assert.True(row.IsExpanded);
        Assert.Equal(["수강료", "교재비"], row.Lines.Select(l => l.Name));
        await _vm.CancelPaymentCommand.ExecuteAsync(row);
        Assert.Equal("120,000원 결제를 취소했어요.", _vm.Message);
        // After the cancellation the whole 320,000 is unpaid again, and the payment row stays
        // listed, marked cancelled.
        Assert.Equal("미납 320,000원", Month("2026-11").UnpaidText);
        Assert.True(Assert.Single(_vm.Payments).IsCancelled);
    }

    [Fact]
    public async Task The_gate_refuses_a_payment_that_only_sends_the_discount()
    {
        await OpenAsync("김하람");
        _vm.PayCommand.Execute(Month("2026-11"));
        Assert.True(_vm.PayItems[1].IsChecked);
        // Unchecking tuition leaves only the -25,000 discount checked, so the total would drop
        // below 1 won.
        _vm.PayItems[0].IsChecked = false;
        await _vm.ConfirmPayCommand.ExecuteAsync(null);
        Assert.Equal("할인 -25,000원이 반영돼 지금 합계가 -25,000원이에요. 결제금액이 1원 이상이 되게 올려 주세요.", _vm.Message);
        // B2's empty payment list shows that the refused payment never reached the server's bill
        // book.
        Assert.Empty(_server.State.Book.Bills.Single(b => b.Id == "B2").Payments);
    }

    [Fact]
    public async Task An_invoice_is_created_edited_and_deleted()
    {
        await OpenAsync("김하늘");
        var thisMonth = DateTime.Now.ToString("yyyy-MM");
        _vm.CreateInvoiceCommand.Execute(Month(thisMonth));
        Assert.Equal(BillingPane.Create, _vm.Pane);
        await _vm.ConfirmCreateCommand.ExecuteAsync(null);
        // The created invoice copies the month's items, 320,000 in total.
        Assert.Equal("320,000원", Month(thisMonth).AmountText);

        _vm.OpenEditCommand.Execute(Month(thisMonth));
        _vm.RemoveEditItemCommand.Execute(_vm.EditItems[1]);
        _vm.AddEditItemCommand.Execute(null);
        (_vm.EditItems[1].Name, _vm.EditItems[1].AmountText) = ("모의고사비", "15000");
        await _vm.SaveEditCommand.ExecuteAsync(null);
        Assert.Equal("항목을 저장했어요.", _vm.Message);
        Assert.Equal(["수강료", "모의고사비"], Month(thisMonth).Month.Items.Select(i => i.Name));
        // 315,000 minus the new 15,000 leaves 300,000 for tuition, so the removed item was 20,000
        // (320,000 − 300,000).
        Assert.Equal("315,000원", Month(thisMonth).AmountText);

        await _vm.DeleteBillCommand.ExecuteAsync(Month(thisMonth));
        Assert.True(Month(thisMonth).CanCreateInvoice);
    }

    [Fact]
    public async Task Paid_items_stay_locked()
    {
        await OpenAsync("김하늘");
        _vm.PayCommand.Execute(Month("2026-11"));
        // Only tuition stays checked, so only that item becomes paid.
        _vm.PayItems[1].IsChecked = false;
        await _vm.ConfirmPayCommand.ExecuteAsync(null);
        _vm.OpenEditCommand.Execute(Month("2026-11"));
        Assert.True(_vm.EditItems[0].IsPaid);
        _vm.RemoveEditItemCommand.Execute(_vm.EditItems[0]);
        // Removing a paid item is refused, so the list keeps both items.
        Assert.Equal(2, _vm.EditItems.Count);
    }
}
