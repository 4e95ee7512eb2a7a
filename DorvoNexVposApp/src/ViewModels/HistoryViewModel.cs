/*
 * Shows the payment history for a month or as the latest 30 payments. It merges keypad payments
 * from the server, approvals still waiting in the outbox, and invoice payments into rows grouped
 * by day. For the selected row it reprints receipts on the terminal, saves memos through the
 * outbox, and cancels approvals on the terminal before recording the cancel on the server. Keys
 * move the selection and the month, and a month picker jumps to any month up to the current one.
 * The view supplies the memo and confirm windows as delegates, IsBusy guards printing and
 * cancelling, and a token lets a cancel be aborted.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.Core.Billing;
using DorvoNex.Vpos.Core.Cat;
using DorvoNex.Vpos.Core.Printing;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>One line of the payment history: a keypad payment (DirectPayItem) or an invoice payment.</summary>
public partial class HistoryRow : ObservableObject
{
    /// <summary>
    /// Builds a row from a keypad payment. Its time is the record's creation time, and the business
    /// is whichever one LoadAsync matched by terminal id, possibly none.
    /// </summary>
    public HistoryRow(DirectPayItem direct, string thisDevice, BusinessEntry? business, bool multiBiz,
        bool isPending = false)
    {
        Direct = direct;
        IsPending = isPending;
        At = direct.CrtDT;
        Amount = direct.Amount;
        ApprovalNo = direct.ApprovalNo;
        ApprovedAt = direct.ApprovedAt;
        // Only the kind cash is treated as a cash receipt.
        IsCash = direct.Kind == "cash";
        CardText = direct.IssuerName;
        CardNo = direct.MaskedCardNo;
        Installment = direct.Installment;
        CancelledAt = direct.CancelledAt;
        CancelApprovalNo = direct.CancelApprovalNo;
        Business = business;
        // The business label shows only when the academy has more than one business.
        BusinessName = multiBiz ? business?.Label ?? "" : "";
        // Approvals made on another device are marked by comparing the record's device id with
        // this device's.
        IsOtherTerminal = direct.VposId != thisDevice;
        // The server can't cancel a record that it doesn't hold yet.
        var codePayCode = direct.CodePayCode ?? "";
        // A pending row is never cancellable. Otherwise HistoryCancelRules decides from the cancel
        // time, the approval number and the code pay code, with a null code passed as empty.
        CanCancel = !isPending
            && HistoryCancelRules.FallbackDirectCanCancel(direct.CancelledAt, direct.ApprovalNo, codePayCode);
    }

    /// <summary>
    /// Builds a row from an invoice payment, which never has a business or the cash kind. Its time
    /// comes from parsing ApprovedAt as yyMMddHHmmss; when that fails, the time is the default
    /// DateTime, which sorts last in the newest-first list.
    /// </summary>
    public HistoryRow(InvoicePayment payment)
    {
        Invoice = payment;
        var parsed = DateTime.TryParseExact(payment.ApprovedAt, "yyMMddHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var approvedAt);
        At = parsed ? approvedAt : default;
        Amount = payment.Amount;
        ApprovalNo = payment.ApprovalNo;
        ApprovedAt = payment.ApprovedAt;
        CardText = payment.IssuerName;
        CardNo = payment.MaskedCardNo;
        Installment = payment.Installment;
        CancelledAt = payment.CancelledAt;
        CancelApprovalNo = payment.CancelApprovalNo;
        CanCancel = HistoryCancelRules.CanCancelRow(payment.CancelledAt is not null, payment.ApprovalNo,
            payment.CanCancel);
    }

    /// <summary>
    /// The setter is private because SetMemo replaces the record with an updated copy.
    /// </summary>
    public DirectPayItem? Direct { get; private set; }
    public InvoicePayment? Invoice { get; }
    public BusinessEntry? Business { get; }
    public DateTime At { get; }
    public decimal Amount { get; }
    public string ApprovalNo { get; }
    public string ApprovedAt { get; }
    public bool IsCash { get; }
    public string? CardText { get; }
    public string? CardNo { get; }
    public string? Installment { get; }
    public DateTime? CancelledAt { get; }
    public string? CancelApprovalNo { get; }
    public string BusinessName { get; } = "";
    public bool IsOtherTerminal { get; }
    public bool CanCancel { get; }

    public string TimeText => At.ToString("HH:mm", CultureInfo.InvariantCulture);
    public string KindText => IsCash ? "현금영수증" : "카드";
    public bool IsInvoice => Invoice is not null;
    public bool IsTerminal => Direct is not null;
    public bool IsCancelled => CancelledAt is not null;
    /// <summary>
    /// A pending approval counts as neither approved nor cancelled.
    /// </summary>
    public bool IsApproved => !IsCancelled && !IsPending;
    /// <summary>An approval whose record still waits in the outbox for the server.</summary>
    public bool IsPending { get; }
    public string StatusText => IsCancelled ? "취소" : IsPending ? "기록 대기" : "승인";
    public string AmountText => Won.Text(Amount);
    public string InvoiceText => Invoice is { } payment ? $"{payment.StudentName} · {payment.BillMonth} 청구서" : "";
    public bool HasBusiness => BusinessName.Length > 0;
    public bool HasApprovalNo => ApprovalNo.Length > 0;
    public bool HasCard => !string.IsNullOrEmpty(CardText);
    public bool HasCardNo => !string.IsNullOrEmpty(CardNo);
    /// <summary>
    /// Cash receipts never show installments.
    /// </summary>
    public bool HasInstallment => !IsCash && !string.IsNullOrEmpty(Installment);
    public string InstallmentText => Won.Installment(Installment);
    public string CancelledAtText => CancelledAt?.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "";
    public bool HasCancelApprovalNo => !string.IsNullOrEmpty(CancelApprovalNo);
    public bool HasWarning => IsPending;
    public string WarningText => IsPending ? "승인은 됐지만 서버에 아직 기록되지 않았어요. 서버에 닿으면 보내요." : "";
    public string ItemsText => Invoice?.Items ?? "";
    public bool HasItems => ItemsText.Length > 0;
    /// <summary>
    /// Joins the name and phone line with the comment and leaves out empty parts; invoice rows have
    /// no memo.
    /// </summary>
    public string MemoText => Direct is { } direct
        ? string.Join(" — ", new[]
        {
            MemoRules.WhoLine(direct.StudentName ?? "", direct.PhoneNumber ?? ""),
            direct.PayComment ?? "",
        }.Where(part => part.Length > 0))
        : "";
    public bool HasMemo => MemoText.Length > 0;
    public bool CanPrint => !IsCancelled;
    public string PrintLabel => "2매 인쇄";

    [ObservableProperty] private bool isSelected;

    /// <summary>Shows a saved memo on the line.</summary>
    public void SetMemo(string name, string phone, string comment)
    {
        // Only keypad rows reach this. The record is copied with the new values, and the computed
        // memo properties are raised by hand because they depend on it.
        Direct = Direct! with { StudentName = name, PhoneNumber = phone, PayComment = comment };
        OnPropertyChanged(nameof(MemoText));
        OnPropertyChanged(nameof(HasMemo));
    }
}

/// <summary>One day of the payment history.</summary>
public partial class HistorySection(DateTime day, List<HistoryRow> items) : ObservableObject
{
    public DateTime Day { get; } = day;
    public List<HistoryRow> Items { get; } = items;
    /// <summary>
    /// The day is shown in Korean form with the weekday, whatever the app's culture.
    /// </summary>
    public string Title => Day.ToString("M월 d일 (ddd)", CultureInfo.GetCultureInfo("ko-KR"));
    /// <summary>
    /// Pending rows count toward neither approvals nor cancels, only toward TotalCount.
    /// </summary>
    public int OkCount => Items.Count(row => row.IsApproved);
    public int FailCount => Items.Count(row => row.IsCancelled);
    public int TotalCount => Items.Count;
    public bool HasOk => OkCount > 0;
    public bool HasFail => FailCount > 0;
    /// <summary>
    /// Only approved rows are summed; cancelled and pending amounts are left out.
    /// </summary>
    public string Note => Won.Text(Items.Where(row => row.IsApproved).Sum(row => row.Amount));
    public bool IsFailed => false;
    public string Subtitle => $"승인 {OkCount}건 · 취소 {FailCount}건 · {Note}";

    [ObservableProperty] private bool isActive;
}

/// <summary>One month of the month picker.</summary>
public sealed record PickerMonth(int Year, int Month, bool IsCurrent, bool IsEnabled)
{
    public string Label => $"{Month}월";
}

/// <summary>The memo window's input: name, phone and comment, with warnings on their byte width.</summary>
public partial class MemoViewModel : ObservableObject
{
    /// <summary>
    /// The fields are filled directly, so the change handlers, phone formatting included, don't run
    /// while the window loads. The phone is prefilled through MemoRules.PrefillPhone.
    /// </summary>
    public MemoViewModel(DirectPayItem direct)
    {
        name = direct.StudentName ?? "";
        phone = MemoRules.PrefillPhone(direct.PhoneNumber ?? "");
        comment = direct.PayComment ?? "";
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameWarning))] private string name;
    [ObservableProperty] private string phone;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CommentWarning))] private string comment;

    /// <summary>
    /// The Hangul character count is half the byte limit, rounded down by integer division.
    /// </summary>
    public string NameWarning => MemoRules.ExceedsNameBudget(Name)
        ? $"이름은 {MemoRules.MaxNameBytes}바이트(한글 {MemoRules.MaxNameBytes / 2}자)까지 저장돼요."
        : "";
    public string CommentWarning => MemoRules.ExceedsCommentBudget(Comment)
        ? $"비고는 {MemoRules.MaxCommentBytes}바이트까지 저장돼요."
        : "";

    /// <summary>Puts hyphens into the phone number as it is typed.</summary>
    partial void OnPhoneChanged(string value)
    {
        var formatted = MemoRules.FormatPhone(value);
        // Formatting starts only at ten digits, so a number is not rearranged while it is still
        // being typed. Setting Phone runs this handler again, and it stops once the text already
        // equals its formatted form.
        if (formatted != value && MemoRules.Digits(value).Length >= 10) Phone = formatted;
    }
}

public partial class HistoryViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly Outbox _outbox;
    /// <summary>
    /// The businesses from the last academy load that succeeded, used to label rows and to pick the
    /// terminal id for a cancel.
    /// </summary>
    private List<BusinessEntry> _businesses = [];
    /// <summary>
    /// Exists only while a cancel is waiting on the terminal, so that Abort has something to
    /// cancel.
    /// </summary>
    private CancellationTokenSource? _abort;
    /// <summary>
    /// Which receipt prints for the selected row: true means the cash receipt, which is only
    /// possible on a cash row.
    /// </summary>
    private bool _cashReceipt;

    public HistoryViewModel(VposApiClient api, Outbox outbox)
    {
        _api = api;
        _outbox = outbox;
        // The fields are set directly, so neither the picker fill nor change notifications run
        // during construction. History starts at the first day of the current month.
        month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        pickerYear = month.Year;
    }

    /// <summary>Shows the memo window (the view sets it); true when saved.</summary>
    public Func<MemoViewModel, Task<bool>> ShowMemo { get; set; } = _ => Task.FromResult(false);

    /// <summary>The confirm window (checking a cash receipt before it is cancelled); true to go on.</summary>
    public Func<string, Task<bool>> Confirm { get; set; } = _ => Task.FromResult(false);

    /// <summary>The saved UI scale, at which the memo and confirm windows open.</summary>
    public double UiScale => _api.Settings.UiScalePercent / 100.0;

    public ObservableCollection<HistorySection> Sections { get; } = new();
    public ObservableCollection<PickerMonth> PickerMonths { get; } = new();

    /// <summary>
    /// Always the first day of a month; a change also refreshes the label and CanGoNext.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MonthLabel), nameof(CanGoNext))] private DateTime month;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MonthLabel))] private bool isRecentMode;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool billingLoadFailed;
    [ObservableProperty] private string errorMessage = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAbort))] private string busyMessage = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAbort))] private bool isBusy;
    [ObservableProperty] private bool hasRows;
    [ObservableProperty] private string stickyTitle = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBody), nameof(SelectedIsCancelled), nameof(SelectedHasCashReceipt))]
    private HistoryRow? selectedRow;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PickerYearLabel), nameof(CanPickerNextYear))]
    private int pickerYear;

    public string MonthLabel => IsRecentMode ? "최근 30건" : $"{Month.Year}년 {Month.Month}월";
    public bool CanGoPrev => true;
    /// <summary>
    /// Moving forward stops at the current month. In recent mode, moving right returns to the month
    /// last shown.
    /// </summary>
    public bool CanGoNext => IsRecentMode || Month < new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
    /// <summary>
    /// True only while a cancel holds an abort token.
    /// </summary>
    public bool CanAbort => IsBusy && _abort is not null;
    public bool HasBody => SelectedRow is not null;
    public bool SelectedIsCancelled => SelectedRow?.IsCancelled == true;
    public bool SelectedHasCashReceipt => SelectedRow?.IsCash == true;
    public string PickerYearLabel => $"{PickerYear}년";
    public bool CanPickerPrevYear => true;
    public bool CanPickerNextYear => PickerYear < DateTime.Now.Year;
    private IEnumerable<HistoryRow> Rows => Sections.SelectMany(section => section.Items);

    /// <summary>Loads one month, or the recent 30, and groups them by day.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        // A null key asks for the recent list instead of a single month.
        var key = IsRecentMode ? null : Month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        List<DirectPayItem> direct = [];
        List<InvoicePayment> invoices = [];
        try
        {
            // The academy and then the keypad history load first; if either fails, the load shows
            // an error, but rows are still built from whatever arrived, including pending
            // approvals.
            _businesses = (await _api.GetAcademyAsync().ConfigureAwait(true)).Businesses;
            direct = await _api.GetDirectHistoryAsync(key).ConfigureAwait(true);
            // A failed invoice history load, whether from the network or bad JSON, only sets
            // BillingLoadFailed, so keypad payments still show.
            try
            {
                invoices = await _api.GetBillHistoryAsync(key).ConfigureAwait(true);
                BillingLoadFailed = false;
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException)
            {
                BillingLoadFailed = true;
            }
        }
        catch (HttpRequestException ex) { ErrorMessage = $"결제내역을 불러오지 못했어요: {ex.Message}"; }
        finally { IsLoading = false; }
        // Approvals whose records still wait in the outbox show as rows of their own, also while the
        // server can't be reached; once delivered, the server's row takes their place.
        var pending = _outbox.PendingDirectPays()
            .Where(record => key is null || record.CrtDT.ToString("yyyy-MM", CultureInfo.InvariantCulture) == key);
        // Business labels are shown only when there are several businesses.
        var multiBiz = _businesses.Count > 1;
        // Matches a record to the business whose normalized terminal id equals the record's
        // normalized approval terminal id; when none matches, the row has no business.
        HistoryRow DirectRow(DirectPayItem record, bool isPending)
        {
            var catId = MultiBizRules.NormalizeCatId(record.ApprovalCatId);
            var business = _businesses
                .FirstOrDefault(candidate => MultiBizRules.NormalizeCatId(candidate.CatId) == catId);
            return new HistoryRow(record, _api.Settings.DeviceId, business, multiBiz, isPending);
        }
        // All three sources are merged and sorted newest first before they are grouped.
        var rows = direct.Select(record => DirectRow(record, false))
            .Concat(pending.Select(record => DirectRow(record, true)))
            .Concat(invoices.Select(payment => new HistoryRow(payment)))
            .OrderByDescending(row => row.At)
            .ToList();
        // In recent mode, the 30 rows are taken after merging, so pending approvals and invoice
        // payments count toward them.
        if (IsRecentMode) rows = rows.Take(30).ToList();
        Sections.Clear();
        // GroupBy keeps the order in which days first appear, so the sections also run newest
        // first.
        foreach (var day in rows.GroupBy(row => row.At.Date)) Sections.Add(new HistorySection(day.Key, day.ToList()));
        HasRows = rows.Count > 0;
        // The newest row is selected, or nothing when the list is empty.
        Select(rows.FirstOrDefault());
    }

    private void Select(HistoryRow? row)
    {
        // Exactly one row is marked, and only the section holding it is active.
        foreach (var other in Rows) other.IsSelected = other == row;
        foreach (var section in Sections) section.IsActive = row is not null && section.Items.Contains(row);
        SelectedRow = row;
        // Each new selection resets the receipt choice to the row's own kind.
        _cashReceipt = row?.IsCash == true;
    }

    public void SelectRow(HistoryRow row) => Select(row);

    /// <summary>
    /// Up, Down, PageUp and PageDown move the line, Left and Right the month, Home shows the recent list and End the
    /// last line. True when the key was used.
    /// </summary>
    public bool OnKeyDown(Key key, int step)
    {
        var rows = Rows.ToList();
        switch (key)
        {
            // Month keys are refused while busy and return false, so the key goes on to other
            // handlers.
            case Key.Left when !IsBusy:
                PrevMonthCommand.Execute(null);
                return true;
            case Key.Right when !IsBusy && CanGoNext:
                NextMonthCommand.Execute(null);
                return true;
            case Key.Home when !IsBusy:
                ShowRecentCommand.Execute(null);
                return true;
            case Key.End when rows.Count > 0:
                Select(rows[^1]);
                return true;
            // The caller passes the step, and its sign sets the direction. With nothing selected,
            // the index starts at -1, and the clamp keeps it inside the list, so a step of 10 from
            // the fourth of five rows lands on the last.
            case Key.Up or Key.Down or Key.PageUp or Key.PageDown when rows.Count > 0:
                var index = SelectedRow is null ? -1 : rows.IndexOf(SelectedRow);
                Select(rows[Math.Clamp(index + step, 0, rows.Count - 1)]);
                return true;
            default:
                return false;
        }
    }

    [RelayCommand]
    private async Task PrevMonthAsync()
    {
        // Leaving recent mode returns to the month last shown instead of stepping back.
        Month = IsRecentMode ? Month : Month.AddMonths(-1);
        IsRecentMode = false;
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task NextMonthAsync()
    {
        if (!CanGoNext) return;
        Month = IsRecentMode ? Month : Month.AddMonths(1);
        IsRecentMode = false;
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ShowRecentAsync()
    {
        IsRecentMode = true;
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>Fills the month picker with the year it shows.</summary>
    public void FillPicker()
    {
        PickerMonths.Clear();
        var now = DateTime.Now;
        for (var monthNumber = 1; monthNumber <= 12; monthNumber++)
        {
            // The shown month is marked only outside recent mode.
            var isCurrent = !IsRecentMode && Month.Year == PickerYear && Month.Month == monthNumber;
            // Months that start after now are disabled.
            var isEnabled = new DateTime(PickerYear, monthNumber, 1) <= now;
            PickerMonths.Add(new PickerMonth(PickerYear, monthNumber, isCurrent, isEnabled));
        }
    }

    /// <summary>
    /// Changing the picker year refills its months.
    /// </summary>
    partial void OnPickerYearChanged(int value) => FillPicker();

    [RelayCommand]
    private void PickerPrevYear() => PickerYear--;

    [RelayCommand]
    private void PickerNextYear()
    {
        // The picker year can't go past the current year.
        if (CanPickerNextYear) PickerYear++;
    }

    public async Task PickMonthAsync(PickerMonth picked)
    {
        Month = new DateTime(picked.Year, picked.Month, 1);
        IsRecentMode = false;
        await LoadAsync().ConfigureAwait(true);
    }

    // Receipt keys: 1 prints the approval slip, 2 the cash receipt.
    [RelayCommand]
    private void SelectApproval() => _cashReceipt = false;

    /// <summary>
    /// The cash receipt can be chosen only for a cash row; otherwise the approval slip stays
    /// chosen.
    /// </summary>
    [RelayCommand]
    private void SelectCash() => _cashReceipt = SelectedRow?.IsCash == true;

    private ReceiptData ReceiptOf(HistoryRow row, bool reprint)
    {
        // The receipt choice applies only to the selected row; any other row prints its own kind.
        var cash = row == SelectedRow ? _cashReceipt : row.IsCash;
        // A cancelled transaction is printed with a note that carries its cancel approval number.
        var printMessage = row.IsCancelled ? $"취소된 거래입니다 (취소승인 {row.CancelApprovalNo})" : null;
        // The amount is truncated to whole won, and an unset academy name is passed as empty.
        var receipt = Receipts.For(row.Business, _api.Settings.AaName ?? "", (long)row.Amount, cash, row.ApprovedAt,
            row.ApprovalNo, row.CardText, row.CardNo, row.Installment, printMessage);
        // The student name comes from the invoice or from the keypad memo; the bill month comes
        // only from an invoice.
        return receipt with
        {
            IsReprint = reprint,
            StudentName = row.Invoice?.StudentName ?? row.Direct?.StudentName,
            BillYearMonth = row.Invoice?.BillMonth,
        };
    }

    private async Task PrintAsync(HistoryRow? row, bool reprint, int copies)
    {
        if (row is null || IsBusy) return;
        IsBusy = true;
        try
        {
            // Printing stops at the first copy the terminal refuses. Any status other than Ok
            // becomes the error message, and Ok clears it.
            var status = await Receipts.PrintAsync(_api.Settings.Terminal(), ReceiptOf(row, reprint), copies)
                .ConfigureAwait(true);
            ErrorMessage = status == CatStatus.Ok ? "" : $"인쇄하지 못했어요: {CatWords.Describe(status)}";
        }
        finally { IsBusy = false; }
    }

    /// <summary>Reprints, marked as a reissue.</summary>
    [RelayCommand]
    private Task ReprintAsync(HistoryRow? row) => PrintAsync(row ?? SelectedRow, true, 1);

    /// <summary>P: one copy without the reissue mark.</summary>
    [RelayCommand]
    private Task ReprintRawAsync() => PrintAsync(SelectedRow, false, 1);

    /// <summary>Two copies: the customer's and the academy's.</summary>
    [RelayCommand]
    private Task PrintPairAsync(HistoryRow? row) => PrintAsync(row, true, 2);

    /// <summary>
    /// Prints the selected row once with the reissue mark.
    /// </summary>
    [RelayCommand]
    private Task QuickReprintAsync() => PrintAsync(SelectedRow, true, 1);

    /// <summary>F2: records a keypad payment's memo (name, phone, comment) on the server through the outbox.</summary>
    [RelayCommand]
    private async Task QuickMemoAsync()
    {
        // The server can't take a memo for a record that it doesn't hold yet.
        if (SelectedRow is not { Direct: { } direct, IsPending: false } row) return;
        // The window edits its own copy of the values, so nothing changes unless it reports a
        // save.
        var memo = new MemoViewModel(direct);
        if (!await ShowMemo(memo).ConfigureAwait(true)) return;
        // An empty memo is sent only when there is a memo to clear.
        if (MemoRules.IsEmpty(memo.Name, memo.Phone, memo.Comment) && !row.HasMemo) return;
        // Each value goes through MemoRules before it is shown on the row and sent.
        var name = MemoRules.NameToSave(memo.Name);
        var phone = MemoRules.PhoneToSave(memo.Phone);
        var comment = MemoRules.CommentToSave(memo.Comment);
        // The row shows the new memo at once, before the server has it.
        row.SetMemo(name, phone, comment);
        // The memo goes through the outbox to the keypad payment's memo path. A false result is
        // reported as a memo that will be saved once the server is reached.
        var sent = await _outbox.EnqueueAsync("memo", $"api/direct-payments/{direct.VDPCode}/memo",
            new { studentName = name, phoneNumber = phone, payComment = comment }).ConfigureAwait(true);
        ErrorMessage = sent ? "" : "메모는 서버에 닿으면 저장돼요.";
    }

    public Task QuickCancelAsync() => CancelAsync(SelectedRow);

    /// <summary>
    /// Sends the cancel to the terminal (a cash receipt after a confirmation) and, once it is cancelled, records it
    /// on the server.
    /// </summary>
    [RelayCommand]
    private async Task CancelAsync(HistoryRow? row)
    {
        // Only a cancellable row is handled, and only while nothing else is busy.
        if (row is not { CanCancel: true } || IsBusy) return;
        var settings = _api.Settings;
        // The amount is truncated to whole won, and the date is the first six characters of
        // ApprovedAt, its yyMMdd part.
        var amount = ((long)row.Amount).ToString(CultureInfo.InvariantCulture);
        var date = row.ApprovedAt.Length >= 6 ? row.ApprovedAt[..6] : row.ApprovedAt;
        // A terminal id is passed only when the academy has several businesses; it is derived from
        // the row's approval terminal id and the terminal ids of all businesses.
        var catId = _businesses.Count > 1
            ? MultiBizRules.CancelCatId(row.Direct?.ApprovalCatId, _businesses.Select(business => business.CatId))
            : null;
        // Tax is passed only for a row linked to a business, worked out from that business's tax
        // rate and the amount.
        var tax = row.Business is { } rowBusiness
            ? MultiBizRules.CancelTax(rowBusiness.TaxRate, (long)row.Amount)
            : null;
        var question = $"현금영수증 {row.AmountText} (승인 {row.ApprovalNo}, {row.CardNo})을 취소할까요?";
        // A cash receipt needs a yes from the confirm window, and the default window always
        // declines until the view sets its own.
        if (row.IsCash && !await Confirm(question).ConfigureAwait(true))
            return;
        var frame = row.IsCash
            ? CatRequest.CashCancel(amount, row.ApprovalNo, date, CashCancelReason.Transaction,
                appendLrc: settings.AppendLrc, multiBizCatId: catId, tax: tax)
            : CatRequest.CreditCancel(amount, row.ApprovalNo, date, InstallmentRules.ToField(row.Installment),
                settings.AppendLrc, multiBizCatId: catId, tax: tax);
        // The busy state is set only after the frame is built and any confirmation is given.
        IsBusy = true;
        _abort = new CancellationTokenSource();
        BusyMessage = row.IsCash ? "현금영수증을 취소하고 있어요…" : "단말기에 카드를 대 주세요…";
        ErrorMessage = "";
        // Setting IsBusy raised CanAbort before the token existed, so it is raised again now that
        // Abort has something to cancel.
        OnPropertyChanged(nameof(CanAbort));
        try
        {
            // The abort token lets Abort end the wait before the 90 seconds run out.
            var result = await settings.Terminal().SendAsync(frame, TimeSpan.FromSeconds(90), _abort.Token)
                .ConfigureAwait(true);
            var service = row.IsCash ? CatService.CashCancel : CatService.CreditCancel;
            if (!result.IsApproved(CatService.ResponsesFor(service)))
            {
                // An aborted request gets its own message instead of the terminal's description.
                ErrorMessage = result.Status == CatStatus.PosAborted
                    ? "취소를 중단했어요."
                    : $"취소되지 않았어요: {CatWords.Describe(result)}";
                return;
            }
            var cancelNo = result.Response!.ApprovalNo;
            // The cancel is recorded against either the invoice payment or the keypad payment,
            // with the terminal's cancel approval number.
            var saved = row.Invoice is { } payment
                ? await _api.CancelBillPaymentAsync(payment.BillId, payment.PaymentId, cancelNo).ConfigureAwait(true)
                : await _api.CancelDirectPayAsync(row.Direct!.VDPCode, cancelNo).ConfigureAwait(true);
            if (!saved.Ok) ErrorMessage = $"단말기 취소는 됐지만 서버에 남기지 못했어요: {saved.Message}";
        }
        finally
        {
            // The token is dropped whatever happened, so a later Abort does nothing.
            IsBusy = false;
            _abort = null;
            BusyMessage = "";
        }
        // The list reloads only when no error was set, because LoadAsync clears ErrorMessage and
        // would hide the error.
        if (ErrorMessage.Length == 0) await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>Esc or the stop button: cuts the request that is out (EOT to the terminal).</summary>
    [RelayCommand]
    private void Abort()
    {
        // Cancelling the token ends the terminal wait; this message stays until CancelAsync
        // finishes and clears it.
        _abort?.Cancel();
        BusyMessage = "중단하고 있어요…";
    }
}
