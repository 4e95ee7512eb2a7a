/*
 * Drives the billing tab. A delayed search finds students, and opening one loads their months from
 * the server. Commands on a month open one right-hand pane at a time: create an invoice, pay
 * remaining items on the card terminal, edit items, or list and cancel payments. Row classes wrap
 * the server records with display text and flags; pay rows report check and amount changes back to
 * the view model, which keeps the total and an undo and redo history. Every server change is
 * followed by a reload that rebuilds the months and closes the pane, and IsBusy keeps a second
 * call from starting.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.Core.Billing;
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>The billing tab's right pane: none, create an invoice, pay, edit items, payments.</summary>
public enum BillingPane { None, Create, Pay, Edit, History }

internal static class Won
{
    /// <summary>
    /// Whole won with thousands separators in the invariant culture, so 1234567 shows as
    /// 1,234,567원; any fraction is rounded by the format.
    /// </summary>
    public static string Text(decimal amount) => amount.ToString("#,0", CultureInfo.InvariantCulture) + "원";

    /// <summary>Recorded installment months as a single payment or a number of months.</summary>
    public static string Installment(string? recorded) =>
        InstallmentRules.ToField(recorded) is var field && field == "00"
            ? "일시불"
            : $"{int.Parse(field, CultureInfo.InvariantCulture)}개월";

    /// <summary>
    /// Keeps only digits and minus signs and parses what is left, so 1,500원 gives 1500. Text that
    /// still doesn't parse, such as empty input, 1-2, or a number too large for a long, gives 0.
    /// </summary>
    public static long Parse(string? text)
    {
        var digits = new string((text ?? "").Where(character => char.IsDigit(character) || character == '-').ToArray());
        return long.TryParse(digits, out var amount) ? amount : 0;
    }
}

/// <summary>One month of a student: billed, paid, unpaid, and what can be done in that month.</summary>
public partial class BillMonthRow(BillMonth month) : ObservableObject
{
    public BillMonth Month { get; } = month;
    public string Key => Month.Month;
    /// <summary>
    /// A yyyy-MM key shows as the year with 년 and the month with 월, without a leading zero. A key
    /// in any other form is shown unchanged.
    /// </summary>
    public string MonthLabel =>
        DateTime.TryParseExact(Key, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var firstDay)
            ? $"{firstDay.Year}년 {firstDay.Month}월"
            : Key;
    /// <summary>
    /// A month without a bill says so instead of showing a zero amount.
    /// </summary>
    public string AmountText => Month.BillId is null ? "청구서 없음" : Won.Text(Month.Billed);
    public string Note => Month.Note;
    public string PaidText => "납부 " + Won.Text(Month.Paid);
    /// <summary>
    /// Paid is tested for non-zero rather than for positive, so a negative paid total still shows.
    /// </summary>
    public bool HasPaid => Month.Paid != 0;
    public string UnpaidText => "미납 " + Won.Text(Month.Unpaid);
    public bool HasUnpaid => Month.Unpaid > 0;
    /// <summary>
    /// The missing-setting notice applies only while the month has no bill; once a bill exists, the
    /// flag is ignored.
    /// </summary>
    public bool NoPaymentSetting => Month.BillId is null && Month.NoPaymentSetting;
    public bool NoBillingItems => Month.BillId is not null && Month.Items.Count == 0;
    public bool IsUnsupported => Month.Unsupported;
    /// <summary>
    /// A bill can be created only for a month with no bill whose payment setting exists.
    /// ConfirmCreateAsync checks this again before it calls the server.
    /// </summary>
    public bool CanCreateInvoice => Month.BillId is null && !Month.NoPaymentSetting;
    /// <summary>
    /// Paying needs a bill, a supported month, and something left according to Remains.
    /// </summary>
    public bool CanPay => Month.BillId is not null && !IsUnsupported && Remains > 0;
    public bool HasHistory => Month.Payments.Count > 0;
    /// <summary>
    /// The amount left is worked out by PayRules.BillRemains from every item's billed and unpaid
    /// amounts, not taken from the month's Unpaid total.
    /// </summary>
    public long Remains =>
        PayRules.BillRemains(Month.Items.Select(item => new PayRules.PayRowInput(item.Amount, item.Unpaid)));
    public string DisplayUnpaidRemaining => $"{MonthLabel} 남은 미납 {Won.Text(Remains)}";

    /// <summary>
    /// SelectMonth sets this so that exactly one month row is marked at a time.
    /// </summary>
    [ObservableProperty] private bool isSelected;
}

/// <summary>One billed item in the pay pane.</summary>
public partial class PayItemRow : ObservableObject
{
    /// <summary>
    /// Receives the row's check and amount changes, from which it keeps the pay total and the undo
    /// history.
    /// </summary>
    private readonly BillingViewModel _owner;

    public PayItemRow(BillingViewModel owner, BillItemInfo item, bool discountPayable)
    {
        _owner = owner;
        Item = item;
        DiscountPayable = discountPayable;
        // The state is classified once, from the billed and unpaid amounts, when the pay pane
        // opens.
        State = PayRules.Classify(item.Amount, item.Unpaid);
        // The backing fields are set directly, so building a row raises no change: it neither
        // touches the owner's total nor pushes an undo step. A row starts checked when it is
        // normal, or when it is a discount and discounts are payable.
        isChecked = State == PayItemState.Normal || State == PayItemState.Discount && discountPayable;
        // Only normal rows get an amount to type, prefilled with the unpaid amount truncated to
        // whole won; 30000.9 unpaid becomes 30,000.
        payAmountText = IsPayable ? ((long)item.Unpaid).ToString("#,0", CultureInfo.InvariantCulture) : "";
    }

    public BillItemInfo Item { get; }
    public bool DiscountPayable { get; }
    public PayItemState State { get; }
    public string Title => Item.Name;
    public string BilledText => Won.Text(Item.Amount);
    public string PaidText => Won.Text(Item.Paid);
    public string UnpaidText => Won.Text(Item.Unpaid);
    /// <summary>
    /// Mirrors the rule that decides whether the row starts checked, so a row the user can't tick
    /// is never ticked at the start.
    /// </summary>
    public bool IsCheckEnabled => State == PayItemState.Normal || State == PayItemState.Discount && DiscountPayable;
    public bool IsPayable => State == PayItemState.Normal;
    public bool HasBadge => State != PayItemState.Normal;
    public string BadgeText => State switch
    {
        PayItemState.Paid => "완납",
        PayItemState.Discount => "할인",
        _ => "미납 없음",
    };
    /// <summary>
    /// Discount rows have no amount box; when discounts are payable they show the unpaid amount,
    /// otherwise a dash.
    /// </summary>
    public string PayInfoText => State == PayItemState.Discount && DiscountPayable ? Won.Text(Item.Unpaid) : "—";
    public string PayInfoTooltip => PayRules.LockReason(State, true, DiscountPayable);
    /// <summary>
    /// An unchecked row adds nothing. For a checked row, PayRules.PayableAmount decides the amount
    /// from the state, the unpaid amount and the typed text as read by Won.Parse.
    /// </summary>
    public long Payable =>
        IsChecked ? PayRules.PayableAmount(State, Item.Unpaid, Won.Parse(PayAmountText), DiscountPayable) : 0;

    [ObservableProperty] private bool isChecked;
    [ObservableProperty] private string payAmountText;

    /// <summary>
    /// Every check change recomputes the pay total.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _owner.OnPayRowsChanged();

    /// <summary>
    /// The text from before the edit goes to the owner so an undo can put it back; a null old value
    /// is passed as empty text.
    /// </summary>
    partial void OnPayAmountTextChanged(string? oldValue, string newValue) =>
        _owner.OnAmountEdited(this, oldValue ?? "");
}

/// <summary>One line of the edit pane. An item with a payment can't be changed.</summary>
public partial class EditItemRow : ObservableObject
{
    /// <summary>
    /// A null item makes a blank new line with no Id, which stays editable because nothing has been
    /// paid on it.
    /// </summary>
    public EditItemRow(BillItemInfo? item)
    {
        Id = item?.Id;
        // Any non-zero paid amount locks the line against editing and removal.
        IsPaid = item is not null && item.Paid != 0;
        name = item?.Name ?? "";
        // The amount is shown as a plain whole number without separators, with the fraction
        // truncated.
        amountText = item is null ? "" : ((long)item.Amount).ToString(CultureInfo.InvariantCulture);
    }

    public string? Id { get; }
    public bool IsPaid { get; }
    public bool IsEditable => !IsPaid;
    /// <summary>
    /// Shows the typed text as money; anything unreadable shows as 0원.
    /// </summary>
    public string AmountDisplay => Won.Text(Won.Parse(AmountText));

    [ObservableProperty] private string name;
    [ObservableProperty] private string amountText;
}

/// <summary>The amount of one item in an invoice payment.</summary>
public sealed record BillPaymentLine(string Name, decimal Amount)
{
    public string AmountText => Won.Text(Amount);
}

/// <summary>One payment of an invoice.</summary>
public partial class BillPaymentRow(BillPaymentInfo payment) : ObservableObject
{
    public BillPaymentInfo Payment { get; } = payment;
    /// <summary>
    /// Falls back to a generic card title when the issuer is unknown.
    /// </summary>
    public string Title => string.IsNullOrEmpty(Payment.IssuerName) ? "카드 결제" : Payment.IssuerName;
    public bool HasApprovalNo => Payment.ApprovalNo.Length > 0;
    public string ApprovalNo => Payment.ApprovalNo;
    /// <summary>
    /// ApprovedAt is stored as yyMMddHHmmss and shown with a four-digit year down to the minute, or
    /// as stored when it doesn't parse.
    /// </summary>
    public string PaidAtText =>
        DateTime.TryParseExact(Payment.ApprovedAt, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out var paidAt)
            ? paidAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : Payment.ApprovedAt;
    public bool HasPaidAt => Payment.ApprovedAt.Length > 0;
    public string CardNumber => Payment.MaskedCardNo ?? "";
    public bool HasCardNumber => CardNumber.Length > 0;
    public string InstallmentText => Won.Installment(Payment.Installment);
    public bool HasInstallment => !string.IsNullOrEmpty(Payment.Installment);
    public bool HasMeta => HasApprovalNo || HasPaidAt || HasCardNumber;
    public bool IsCancelled => Payment.CancelledAt is not null;
    public string StatusText => IsCancelled ? "취소됨" : "승인";
    public string AmountText => Won.Text(Payment.Amount);
    public string MethodText =>
        "신용카드" + (string.IsNullOrEmpty(Payment.IssuerName) ? "" : " · " + Payment.IssuerName);
    /// <summary>
    /// A new list of display lines is built on every read.
    /// </summary>
    public List<BillPaymentLine> Lines =>
        Payment.Lines.Select(line => new BillPaymentLine(line.Name, line.Amount)).ToList();
    /// <summary>
    /// Cancelling needs the server's permission and a payment that is not already cancelled.
    /// </summary>
    public bool CanCancel => Payment.CanCancel && !IsCancelled;

    [ObservableProperty] private bool isExpanded;
}

public partial class BillingViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    /// <summary>
    /// Amount edits of the pay pane, each kept as the row and the text it held before the edit. Pay
    /// clears both stacks because it replaces the rows they point to.
    /// </summary>
    private readonly Stack<(PayItemRow Row, string Text)> _undo = new();
    private readonly Stack<(PayItemRow Row, string Text)> _redo = new();
    /// <summary>
    /// True while Replay writes a text back, so that write is not recorded as a new edit.
    /// </summary>
    private bool _replaying;
    /// <summary>
    /// The pending search delay; each new change of the search text cancels it.
    /// </summary>
    private CancellationTokenSource? _search;

    public BillingViewModel(VposApiClient api) => _api = api;

    public ObservableCollection<StudentInfo> Students { get; } = new();
    public ObservableCollection<BillMonthRow> Months { get; } = new();
    public ObservableCollection<PayItemRow> PayItems { get; } = new();
    public ObservableCollection<EditItemRow> EditItems { get; } = new();
    public ObservableCollection<BillPaymentRow> Payments { get; } = new();

    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private StudentInfo? selectedStudent;
    [ObservableProperty] private StudentInfo? openStudent;
    [ObservableProperty] private BillMonthRow? selectedBill;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPayPane), nameof(IsCreatePane), nameof(IsEditPane), nameof(IsHistoryPane))]
    private BillingPane pane;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))] private bool isBusy;
    [ObservableProperty] private bool isLoadingBills;
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool isMessageBad;
    /// <summary>
    /// Starts at one, which InstallmentText shows as a single payment, as it does any value of one
    /// or less.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InstallmentText))] private int installmentMonths = 1;
    [ObservableProperty] private string payTotalText = "";
    [ObservableProperty] private bool discountPayable = true;

    public bool IsLoggedIn => _api.Settings.IsSignedIn;
    public bool IsIdle => !IsBusy;
    /// <summary>
    /// A key the view reads to decide which control gets focus, in forms such as month:key, pay,
    /// create or payment:id.
    /// </summary>
    public string? LastFocusKey { get; set; }
    public int UnpaidCount => Months.Count(month => month.NoPaymentSetting);
    public string InstallmentText => InstallmentMonths <= 1 ? "일시불" : $"{InstallmentMonths}개월";
    public bool IsPayPane => Pane == BillingPane.Pay;
    public bool IsCreatePane => Pane == BillingPane.Create;
    public bool IsEditPane => Pane == BillingPane.Edit;
    public bool IsHistoryPane => Pane == BillingPane.History;

    private void Say(string text, bool bad = false)
    {
        Message = text;
        IsMessageBad = bad;
    }

    // A changed search text waits a moment before it searches.
    partial void OnSearchTextChanged(string value)
    {
        // Cancelling the previous delay drops its search, so only text left unchanged for 250 ms
        // gets searched.
        _search?.Cancel();
        var search = new CancellationTokenSource();
        _search = search;
        // The search is continued on the UI context when there is one, because it fills the bound
        // Students collection.
        var scheduler = SynchronizationContext.Current is null
            ? TaskScheduler.Default
            : TaskScheduler.FromCurrentSynchronizationContext();
        // OnlyOnRanToCompletion together with the token means a cancelled delay never starts a
        // search.
        _ = Task.Delay(250, search.Token).ContinueWith(_ => SearchAsync(), search.Token,
            TaskContinuationOptions.OnlyOnRanToCompletion, scheduler);
    }

    /// <summary>Searches for students when the text has two characters or more, or any Hangul.</summary>
    public async Task SearchAsync()
    {
        // The keyword is captured so a reply that arrives after the text has changed can be
        // recognised.
        var keyword = SearchText;
        if (!StudentSearchRules.IsSearchable(keyword))
        {
            // Text that can't be searched empties the list, so old matches don't stay on screen.
            Students.Clear();
            return;
        }
        try
        {
            var found = await _api.SearchStudentsAsync(keyword).ConfigureAwait(true);
            // A reply for older text is thrown away rather than overwriting newer results.
            if (keyword != SearchText) return;
            Students.Clear();
            foreach (var student in found) Students.Add(student);
            // The first match is preselected so it can be opened straight away.
            SelectedStudent = Students.FirstOrDefault();
        }
        catch (HttpRequestException ex) { Say($"학생을 찾지 못했어요: {ex.Message}", true); }
    }

    public void MoveStudent(int delta)
    {
        if (Students.Count == 0) return;
        // With nothing selected, the index starts at -1, so a move of +1 picks the first student.
        // The clamp holds at both ends, so -1 from the first student stays on the first.
        var index = SelectedStudent is null ? -1 : Students.IndexOf(SelectedStudent);
        SelectedStudent = Students[Math.Clamp(index + delta, 0, Students.Count - 1)];
    }

    /// <summary>Opens the chosen student's months.</summary>
    public async Task OpenSelectedStudentAsync()
    {
        if (SelectedStudent is not { } student) return;
        // The pane is closed before loading so that no pane from the previous student stays open.
        OpenStudent = student;
        Pane = BillingPane.None;
        await ReloadAsync().ConfigureAwait(true);
        // Selecting the first month replaces whatever selection the reload kept.
        if (Months.FirstOrDefault() is { } first) SelectMonth(first.Key);
    }

    private async Task ReloadAsync()
    {
        if (OpenStudent is not { } student) return;
        IsLoadingBills = true;
        try
        {
            var bills = await _api.GetBillsAsync(student.Id).ConfigureAwait(true);
            // The discount flag arrives with the bills and is handed to every new pay row.
            DiscountPayable = bills.DiscountPayable;
            // The selected month's key is kept because the rows are rebuilt as new objects.
            var selected = SelectedBill?.Key;
            Months.Clear();
            foreach (var month in bills.Months) Months.Add(new BillMonthRow(month));
            // UnpaidCount is computed from Months, so its change has to be raised by hand.
            OnPropertyChanged(nameof(UnpaidCount));
            // Clearing the selection first means SelectMonth sees a different month and closes any
            // pane, so every reload ends with no pane open. When the key no longer exists, nothing
            // is selected.
            SelectedBill = null;
            if (selected is not null) SelectMonth(selected);
        }
        catch (HttpRequestException ex) { Say($"청구서를 불러오지 못했어요: {ex.Message}", true); }
        finally { IsLoadingBills = false; }
    }

    public void SelectMonth(string key)
    {
        // An unknown key changes nothing.
        if (Months.FirstOrDefault(candidate => candidate.Key == key) is not { } month) return;
        foreach (var other in Months) other.IsSelected = other == month;
        // Moving to another month closes the pane; selecting the same month again keeps it open.
        if (SelectedBill != month) Pane = BillingPane.None;
        SelectedBill = month;
        LastFocusKey = "month:" + key;
    }

    /// <summary>
    /// A command gets a month from a row button, or null from a shortcut. A given month becomes the
    /// selection, and in both cases the command acts on the current selection.
    /// </summary>
    private BillMonthRow? Pick(BillMonthRow? month)
    {
        if (month is not null) SelectMonth(month.Key);
        return SelectedBill;
    }

    // Opens the pane that creates an invoice.
    [RelayCommand]
    private void CreateInvoice(BillMonthRow? month)
    {
        if (Pick(month) is not { CanCreateInvoice: true }) return;
        Pane = BillingPane.Create;
        LastFocusKey = "create";
    }

    [RelayCommand]
    private async Task ConfirmCreateAsync()
    {
        // The checks are repeated because the selection or the busy state may have changed since
        // the pane opened.
        if (OpenStudent is not { } student || SelectedBill is not { CanCreateInvoice: true } month || IsBusy) return;
        IsBusy = true;
        try
        {
            // The months are reloaded whether or not the creation worked.
            var result = await _api.CreateBillAsync(student.Id, month.Key).ConfigureAwait(true);
            Say(result.Ok ? $"{month.MonthLabel} 청구서를 만들었어요." : result.Message, !result.Ok);
            if (result.Ok) Pane = BillingPane.None;
            await ReloadAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    // Opens the pay pane: the remaining items are chosen and their amounts set.
    [RelayCommand]
    private void Pay(BillMonthRow? month)
    {
        if (Pick(month) is not { CanPay: true } payable) return;
        PayItems.Clear();
        // The rows are rebuilt from the month's items using the current discount flag.
        foreach (var item in payable.Month.Items) PayItems.Add(new PayItemRow(this, item, DiscountPayable));
        _undo.Clear();
        _redo.Clear();
        // Each pay pane starts at a single payment.
        InstallmentMonths = 1;
        Pane = BillingPane.Pay;
        LastFocusKey = "pay";
        // Rows don't notify while they are built, so the total is computed here once all rows
        // exist.
        OnPayRowsChanged();
    }

    /// <summary>
    /// The sum of each row's Payable; unchecked rows add zero.
    /// </summary>
    public long PayTotal => PayItems.Sum(row => row.Payable);

    internal void OnPayRowsChanged() => PayTotalText = "결제 " + Won.Text(PayTotal);

    internal void OnAmountEdited(PayItemRow row, string old)
    {
        if (!_replaying)
        {
            // The text from before the edit is saved so it can be restored. A new edit empties the
            // redo stack, because redo only follows an undo.
            _undo.Push((row, old));
            _redo.Clear();
        }
        OnPayRowsChanged();
    }

    /// <summary>Undoes an amount (Ctrl+Z) and gives back the line that changed.</summary>
    public PayItemRow? UndoAmount() => Replay(_undo, _redo);

    /// <summary>Redoes an amount (Ctrl+Y).</summary>
    public PayItemRow? RedoAmount() => Replay(_redo, _undo);

    /// <summary>
    /// Moves one step between the stacks: the row's current text goes onto the other stack, then
    /// the saved text is written back. For example, typing 10,000 over 5,000 pushes (row, 5,000)
    /// onto undo; UndoAmount pops it, pushes (row, 10,000) onto redo and sets 5,000 again.
    /// </summary>
    private PayItemRow? Replay(Stack<(PayItemRow Row, string Text)> from, Stack<(PayItemRow Row, string Text)> to)
    {
        if (!from.TryPop(out var step)) return null;
        to.Push((step.Row, step.Row.PayAmountText));
        // The flag stops OnAmountEdited from recording the replayed text, while the total is still
        // refreshed.
        _replaying = true;
        step.Row.PayAmountText = step.Text;
        _replaying = false;
        // The changed row is returned so the caller can bring it into view or focus.
        return step.Row;
    }

    /// <summary>F1 to F12: installment months (F1 is a single payment).</summary>
    public void SelectInstallmentMonths(int months) => InstallmentMonths = months;

    /// <summary>
    /// When the rules allow it, has the payment approved on the terminal and records it on the invoice (no automatic
    /// print).
    /// </summary>
    [RelayCommand]
    private async Task ConfirmPayAsync()
    {
        if (SelectedBill is not { } month || Pane != BillingPane.Pay || IsBusy) return;
        // The gate sees every item of the bill, not just the checked rows, together with the total
        // to charge.
        var inputs = month.Month.Items.Select(item => new PayRules.PayRowInput(item.Amount, item.Unpaid)).ToList();
        var total = PayTotal;
        var (ok, refusal) = PayRules.Gate(inputs, total, DiscountPayable);
        if (!ok)
        {
            // An empty refusal still stops the payment, with a generic nothing-to-pay message.
            Say(refusal.Length > 0 ? refusal : "결제할 항목이 없어요.", true);
            return;
        }
        IsBusy = true;
        try
        {
            Say("단말기에서 결제해 주세요…");
            var settings = _api.Settings;
            // The installment months go through InstallmentRules.ToField as text, which is also
            // how a recorded installment is converted when a payment is cancelled.
            var installment = InstallmentRules.ToField(InstallmentMonths.ToString(CultureInfo.InvariantCulture));
            var frame = CatRequest.CreditApproval(total.ToString(CultureInfo.InvariantCulture), installment,
                appendLrc: settings.AppendLrc);
            // The terminal gets 90 seconds for the customer to complete the card step.
            var result = await settings.Terminal().SendAsync(frame, TimeSpan.FromSeconds(90)).ConfigureAwait(true);
            // Only a reply that the credit approval service accepts counts; anything else stops
            // here, and nothing is sent to the server.
            if (!result.IsApproved(CatService.ResponsesFor(CatService.CreditApproval)))
            {
                Say($"결제되지 않았어요: {CatWords.Describe(result)}", true);
                return;
            }
            var reply = result.Response!;
            // The approval is recorded with the charged total and one line per row with a non-zero
            // payable amount. Because the total is the sum of those amounts, the lines add up to
            // it.
            var saved = await _api.PayBillAsync(month.Month.BillId!, new
            {
                reply.ApprovalNo,
                reply.ApprovedAt,
                Amount = total,
                reply.IssuerName,
                reply.MaskedCardNo,
                reply.Installment,
                reply.ApprovalCatId,
                Lines = PayItems.Where(row => row.Payable != 0)
                    .Select(row => new { ItemId = row.Item.Id, Amount = row.Payable }),
            }).ConfigureAwait(true);
            // When saving fails, the card has already been charged, so the message asks for a
            // cancel from the payment history.
            Say(saved.Ok
                ? $"{Won.Text(total)} 결제됐어요(승인 {reply.ApprovalNo})."
                : $"승인 {reply.ApprovalNo} 는 됐지만 서버에 남기지 못했어요: {saved.Message} 결제내역에서 취소해 주세요.",
                !saved.Ok);
            // The pane closes and the months reload whether or not the save worked.
            Pane = BillingPane.None;
            await ReloadAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    // Opens the pane that edits the items.
    [RelayCommand]
    private void OpenEdit(BillMonthRow? month)
    {
        // Editing needs a bill and a supported month; unlike paying, it is allowed when nothing is
        // left to pay.
        if (Pick(month) is not { Month.BillId: not null } editable || editable.IsUnsupported) return;
        EditItems.Clear();
        foreach (var item in editable.Month.Items) EditItems.Add(new EditItemRow(item));
        Pane = BillingPane.Edit;
        // Focus goes to the first line's name box.
        LastFocusKey = "edit:0:name";
    }

    [RelayCommand]
    private void AddEditItem() => EditItems.Add(new EditItemRow(null));

    /// <summary>Removes one item line (a paid item can't be removed).</summary>
    [RelayCommand]
    private void RemoveEditItem(EditItemRow? row)
    {
        // Paid lines stay; a new blank line can always be removed.
        if (row is { IsEditable: true }) EditItems.Remove(row);
    }

    [RelayCommand]
    private async Task SaveEditAsync()
    {
        if (SelectedBill is not { Month.BillId: { } billId } || IsBusy) return;
        IsBusy = true;
        try
        {
            // Every line is sent, paid ones included, with a null Id for new lines and a blank or
            // unreadable amount sent as 0. A removed line is simply absent from the list.
            var items = EditItems.Select(row => (object)new { row.Id, row.Name, Amount = Won.Parse(row.AmountText) });
            var result = await _api.SaveBillItemsAsync(billId, items).ConfigureAwait(true);
            Say(result.Ok ? "항목을 저장했어요." : result.Message, !result.Ok);
            if (result.Ok) Pane = BillingPane.None;
            await ReloadAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteBillAsync(BillMonthRow? month)
    {
        if (Pick(month) is not { Month.BillId: { } billId } deleted || IsBusy) return;
        IsBusy = true;
        try
        {
            var result = await _api.DeleteBillAsync(billId).ConfigureAwait(true);
            Say(result.Ok ? $"{deleted.MonthLabel} 청구서를 지웠어요." : result.Message, !result.Ok);
            // The pane closes and the months reload even when the delete failed.
            Pane = BillingPane.None;
            await ReloadAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    // Opens the pane with the month's payments.
    [RelayCommand]
    private void ShowHistory(BillMonthRow? month)
    {
        if (Pick(month) is not { HasHistory: true } paid) return;
        Payments.Clear();
        foreach (var payment in paid.Month.Payments) Payments.Add(new BillPaymentRow(payment));
        Pane = BillingPane.History;
        // Focus goes to the first payment's row.
        LastFocusKey = Payments.Count > 0 ? "payment:" + Payments[0].Payment.Id : null;
    }

    [RelayCommand]
    private void DetailPayment(BillPaymentRow? row)
    {
        if (row is null) return;
        // Toggles the row's detail lines and keeps focus on that row.
        row.IsExpanded = !row.IsExpanded;
        LastFocusKey = "payment:" + row.Payment.Id;
    }

    /// <summary>Sends the cancel to the terminal and, once it is cancelled, records it on the server.</summary>
    [RelayCommand]
    private async Task CancelPaymentAsync(BillPaymentRow? row)
    {
        // The row must be cancellable, and the bill id is taken from the selected month.
        if (row is not { CanCancel: true } || SelectedBill is not { Month.BillId: { } billId } || IsBusy) return;
        IsBusy = true;
        try
        {
            Say("단말기에서 취소를 진행해 주세요…");
            var payment = row.Payment;
            var settings = _api.Settings;
            // The date sent to the terminal is the first six characters of ApprovedAt, the yyMMdd
            // part of its yyMMddHHmmss form; a shorter value is sent whole.
            var approvedDate = payment.ApprovedAt.Length >= 6 ? payment.ApprovedAt[..6] : payment.ApprovedAt;
            // The amount is truncated to whole won, and the recorded installment is converted back
            // with InstallmentRules.ToField.
            var frame = CatRequest.CreditCancel(((long)payment.Amount).ToString(CultureInfo.InvariantCulture),
                payment.ApprovalNo, approvedDate, InstallmentRules.ToField(payment.Installment), settings.AppendLrc);
            var result = await settings.Terminal().SendAsync(frame, TimeSpan.FromSeconds(90)).ConfigureAwait(true);
            if (!result.IsApproved(CatService.ResponsesFor(CatService.CreditCancel)))
            {
                Say($"취소되지 않았어요: {CatWords.Describe(result)}", true);
                return;
            }
            // The server gets the terminal's cancel approval number.
            var saved = await _api.CancelBillPaymentAsync(billId, payment.Id, result.Response!.ApprovalNo)
                .ConfigureAwait(true);
            // If the save fails, the card is cancelled on the terminal but not on the server, and
            // the message says so.
            Say(saved.Ok
                ? $"{Won.Text(payment.Amount)} 결제를 취소했어요."
                : $"단말기 취소는 됐지만 서버에 남기지 못했어요: {saved.Message}", !saved.Ok);
            await ReloadAsync().ConfigureAwait(true);
            // The reload closed the pane and replaced the rows, so the history pane is rebuilt
            // from the fresh month to show the cancel.
            ShowHistory(SelectedBill);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Closes the open pane (Esc).</summary>
    public void ClosePane()
    {
        Pane = BillingPane.None;
        // Focus goes back to the selected month.
        if (SelectedBill is { } month) LastFocusKey = "month:" + month.Key;
    }
}
