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

/// <summary>결제내역 한 줄 — 키패드 결제(DirectPayItem) 또는 청구서 결제.</summary>
public partial class HistoryRow : ObservableObject
{
    public HistoryRow(DirectPayItem d, string thisDevice, BusinessEntry? business, bool multiBiz, bool isPending = false)
    {
        Direct = d;
        IsPending = isPending;
        (At, Amount, ApprovalNo, ApprovedAt, IsCash) = (d.CrtDT, d.Amount, d.ApprovalNo, d.ApprovedAt, d.Kind == "cash");
        (CardText, CardNo, Installment, CancelledAt, CancelApprovalNo) = (d.IssuerName, d.MaskedCardNo, d.Installment, d.CancelledAt, d.CancelApprovalNo);
        (Business, BusinessName, IsOtherTerminal) = (business, multiBiz ? business?.Label ?? "" : "", d.VposId != thisDevice);
        // The server can't cancel a record that it doesn't hold yet.
        CanCancel = !isPending && HistoryCancelRules.FallbackDirectCanCancel(d.CancelledAt, d.ApprovalNo, d.CodePayCode ?? "");
    }

    public HistoryRow(InvoicePayment p)
    {
        Invoice = p;
        At = DateTime.TryParseExact(p.ApprovedAt, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : default;
        (Amount, ApprovalNo, ApprovedAt, CardText, CardNo, Installment) = (p.Amount, p.ApprovalNo, p.ApprovedAt, p.IssuerName, p.MaskedCardNo, p.Installment);
        (CancelledAt, CancelApprovalNo) = (p.CancelledAt, p.CancelApprovalNo);
        CanCancel = HistoryCancelRules.CanCancelRow(p.CancelledAt is not null, p.ApprovalNo, p.CanCancel);
    }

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
    public bool IsApproved => !IsCancelled && !IsPending;
    /// <summary>An approval whose record still waits in the outbox for the server.</summary>
    public bool IsPending { get; }
    public string StatusText => IsCancelled ? "취소" : IsPending ? "기록 대기" : "승인";
    public string AmountText => Won.Text(Amount);
    public string InvoiceText => Invoice is { } p ? $"{p.StudentName} · {p.BillMonth} 청구서" : "";
    public bool HasBusiness => BusinessName.Length > 0;
    public bool HasApprovalNo => ApprovalNo.Length > 0;
    public bool HasCard => !string.IsNullOrEmpty(CardText);
    public bool HasCardNo => !string.IsNullOrEmpty(CardNo);
    public bool HasInstallment => !IsCash && !string.IsNullOrEmpty(Installment);
    public string InstallmentText => Won.Installment(Installment);
    public string CancelledAtText => CancelledAt?.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "";
    public bool HasCancelApprovalNo => !string.IsNullOrEmpty(CancelApprovalNo);
    public bool HasWarning => IsPending;
    public string WarningText => IsPending ? "승인은 됐지만 서버에 아직 기록되지 않았어요. 서버에 닿으면 보내요." : "";
    public string ItemsText => Invoice?.Items ?? "";
    public bool HasItems => ItemsText.Length > 0;
    public string MemoText => Direct is { } d ? string.Join(" — ", new[] { MemoRules.WhoLine(d.StudentName ?? "", d.PhoneNumber ?? ""), d.PayComment ?? "" }.Where(s => s.Length > 0)) : "";
    public bool HasMemo => MemoText.Length > 0;
    public bool CanPrint => !IsCancelled;
    public string PrintLabel => "2매 인쇄";

    [ObservableProperty] private bool isSelected;

    /// <summary>메모를 저장한 뒤 줄에 보인다.</summary>
    public void SetMemo(string name, string phone, string comment)
    {
        Direct = Direct! with { StudentName = name, PhoneNumber = phone, PayComment = comment };
        OnPropertyChanged(nameof(MemoText));
        OnPropertyChanged(nameof(HasMemo));
    }
}

/// <summary>결제내역의 하루.</summary>
public partial class HistorySection(DateTime day, List<HistoryRow> items) : ObservableObject
{
    public DateTime Day { get; } = day;
    public List<HistoryRow> Items { get; } = items;
    public string Title => Day.ToString("M월 d일 (ddd)", CultureInfo.GetCultureInfo("ko-KR"));
    public int OkCount => Items.Count(r => r.IsApproved);
    public int FailCount => Items.Count(r => r.IsCancelled);
    public int TotalCount => Items.Count;
    public bool HasOk => OkCount > 0;
    public bool HasFail => FailCount > 0;
    public string Note => Won.Text(Items.Where(r => r.IsApproved).Sum(r => r.Amount));
    public bool IsFailed => false;
    public string Subtitle => $"승인 {OkCount}건 · 취소 {FailCount}건 · {Note}";

    [ObservableProperty] private bool isActive;
}

/// <summary>달 고르기의 한 달.</summary>
public sealed record PickerMonth(int Year, int Month, bool IsCurrent, bool IsEnabled)
{
    public string Label => $"{Month}월";
}

/// <summary>메모 창의 입력: 이름·전화·비고와 바이트 폭 경고.</summary>
public partial class MemoViewModel : ObservableObject
{
    public MemoViewModel(DirectPayItem d)
    {
        name = d.StudentName ?? "";
        phone = MemoRules.PrefillPhone(d.PhoneNumber ?? "");
        comment = d.PayComment ?? "";
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameWarning))] private string name;
    [ObservableProperty] private string phone;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CommentWarning))] private string comment;

    public string NameWarning => MemoRules.ExceedsNameBudget(Name) ? $"이름은 {MemoRules.MaxNameBytes}바이트(한글 {MemoRules.MaxNameBytes / 2}자)까지 저장돼요." : "";
    public string CommentWarning => MemoRules.ExceedsCommentBudget(Comment) ? $"비고는 {MemoRules.MaxCommentBytes}바이트까지 저장돼요." : "";

    /// <summary>전화번호를 입력하는 대로 하이픈을 넣는다.</summary>
    partial void OnPhoneChanged(string value)
    {
        var formatted = MemoRules.FormatPhone(value);
        if (formatted != value && MemoRules.Digits(value).Length >= 10) Phone = formatted;
    }
}

public partial class HistoryViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly Outbox _outbox;
    private List<BusinessEntry> _businesses = [];
    private CancellationTokenSource? _abort;
    private bool _cashReceipt;

    public HistoryViewModel(VposApiClient api, Outbox outbox)
    {
        _api = api;
        _outbox = outbox;
        month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        pickerYear = month.Year;
    }

    /// <summary>메모 창을 띄운다(뷰가 정한다). 저장하면 true.</summary>
    public Func<MemoViewModel, Task<bool>> ShowMemo { get; set; } = _ => Task.FromResult(false);

    /// <summary>확인 창(현금영수증 취소 전 거래 확인). 진행하면 true.</summary>
    public Func<string, Task<bool>> Confirm { get; set; } = _ => Task.FromResult(false);

    /// <summary>The saved UI scale, at which the memo and confirm windows open.</summary>
    public double UiScale => _api.Settings.UiScalePercent / 100.0;

    public ObservableCollection<HistorySection> Sections { get; } = new();
    public ObservableCollection<PickerMonth> PickerMonths { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(MonthLabel), nameof(CanGoNext))] private DateTime month;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MonthLabel))] private bool isRecentMode;
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool billingLoadFailed;
    [ObservableProperty] private string errorMessage = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAbort))] private string busyMessage = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAbort))] private bool isBusy;
    [ObservableProperty] private bool hasRows;
    [ObservableProperty] private string stickyTitle = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBody), nameof(SelectedIsCancelled), nameof(SelectedHasCashReceipt))]
    private HistoryRow? selectedRow;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PickerYearLabel), nameof(CanPickerNextYear))] private int pickerYear;

    public string MonthLabel => IsRecentMode ? "최근 30건" : $"{Month.Year}년 {Month.Month}월";
    public bool CanGoPrev => true;
    public bool CanGoNext => IsRecentMode || Month < new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
    public bool CanAbort => IsBusy && _abort is not null;
    public bool HasBody => SelectedRow is not null;
    public bool SelectedIsCancelled => SelectedRow?.IsCancelled == true;
    public bool SelectedHasCashReceipt => SelectedRow?.IsCash == true;
    public string PickerYearLabel => $"{PickerYear}년";
    public bool CanPickerPrevYear => true;
    public bool CanPickerNextYear => PickerYear < DateTime.Now.Year;
    private IEnumerable<HistoryRow> Rows => Sections.SelectMany(s => s.Items);

    /// <summary>한 달, 또는 최근 30건을 불러 날짜별로 묶는다.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = "";
        var key = IsRecentMode ? null : Month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        List<DirectPayItem> direct = [];
        List<InvoicePayment> invoices = [];
        try
        {
            _businesses = (await _api.GetAcademyAsync().ConfigureAwait(true)).Businesses;
            direct = await _api.GetDirectHistoryAsync(key).ConfigureAwait(true);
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
            .Where(d => key is null || d.CrtDT.ToString("yyyy-MM", CultureInfo.InvariantCulture) == key);
        var multi = _businesses.Count > 1;
        HistoryRow DirectRow(DirectPayItem d, bool isPending) => new(d, _api.Settings.DeviceId,
            _businesses.FirstOrDefault(b => MultiBizRules.NormalizeCatId(b.CatId) == MultiBizRules.NormalizeCatId(d.ApprovalCatId)),
            multi, isPending);
        var rows = direct.Select(d => DirectRow(d, false))
            .Concat(pending.Select(d => DirectRow(d, true)))
            .Concat(invoices.Select(p => new HistoryRow(p))).OrderByDescending(r => r.At).ToList();
        if (IsRecentMode) rows = rows.Take(30).ToList();
        Sections.Clear();
        foreach (var g in rows.GroupBy(r => r.At.Date)) Sections.Add(new HistorySection(g.Key, g.ToList()));
        HasRows = rows.Count > 0;
        Select(rows.FirstOrDefault());
    }

    private void Select(HistoryRow? row)
    {
        foreach (var r in Rows) r.IsSelected = r == row;
        foreach (var s in Sections) s.IsActive = row is not null && s.Items.Contains(row);
        SelectedRow = row;
        _cashReceipt = row?.IsCash == true;
    }

    public void SelectRow(HistoryRow row) => Select(row);

    /// <summary>↑/↓/PageUp/PageDown 줄 이동, ←/→ 달, Home 최근, End 마지막 줄. 쓴 키면 true.</summary>
    public bool OnKeyDown(Key key, int step)
    {
        var rows = Rows.ToList();
        switch (key)
        {
            case Key.Left when !IsBusy: PrevMonthCommand.Execute(null); return true;
            case Key.Right when !IsBusy && CanGoNext: NextMonthCommand.Execute(null); return true;
            case Key.Home when !IsBusy: ShowRecentCommand.Execute(null); return true;
            case Key.End when rows.Count > 0: Select(rows[^1]); return true;
            case Key.Up or Key.Down or Key.PageUp or Key.PageDown when rows.Count > 0:
                var i = SelectedRow is null ? -1 : rows.IndexOf(SelectedRow);
                Select(rows[Math.Clamp(i + step, 0, rows.Count - 1)]);
                return true;
            default: return false;
        }
    }

    [RelayCommand]
    private async Task PrevMonthAsync()
    {
        (Month, IsRecentMode) = (IsRecentMode ? Month : Month.AddMonths(-1), false);
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task NextMonthAsync()
    {
        if (!CanGoNext) return;
        (Month, IsRecentMode) = (IsRecentMode ? Month : Month.AddMonths(1), false);
        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ShowRecentAsync()
    {
        IsRecentMode = true;
        await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>달 고르기를 연 해로 채운다.</summary>
    public void FillPicker()
    {
        PickerMonths.Clear();
        var now = DateTime.Now;
        for (var m = 1; m <= 12; m++)
            PickerMonths.Add(new PickerMonth(PickerYear, m, !IsRecentMode && Month.Year == PickerYear && Month.Month == m,
                new DateTime(PickerYear, m, 1) <= now));
    }

    partial void OnPickerYearChanged(int value) => FillPicker();

    [RelayCommand]
    private void PickerPrevYear() => PickerYear--;

    [RelayCommand]
    private void PickerNextYear()
    {
        if (CanPickerNextYear) PickerYear++;
    }

    public async Task PickMonthAsync(PickerMonth m)
    {
        (Month, IsRecentMode) = (new DateTime(m.Year, m.Month, 1), false);
        await LoadAsync().ConfigureAwait(true);
    }

    // 영수증: 1 은 승인 전표, 2 는 현금영수증으로 찍는다.
    [RelayCommand]
    private void SelectApproval() => _cashReceipt = false;

    [RelayCommand]
    private void SelectCash() => _cashReceipt = SelectedRow?.IsCash == true;

    private ReceiptData ReceiptOf(HistoryRow row, bool reprint) =>
        Receipts.For(row.Business, _api.Settings.AaName ?? "", (long)row.Amount, row == SelectedRow ? _cashReceipt : row.IsCash,
            row.ApprovedAt, row.ApprovalNo, row.CardText, row.CardNo, row.Installment,
            row.IsCancelled ? $"취소된 거래입니다 (취소승인 {row.CancelApprovalNo})" : null)
        with { IsReprint = reprint, StudentName = row.Invoice?.StudentName ?? row.Direct?.StudentName, BillYearMonth = row.Invoice?.BillMonth };

    private async Task PrintAsync(HistoryRow? row, bool reprint, int copies)
    {
        if (row is null || IsBusy) return;
        IsBusy = true;
        try
        {
            var status = await Receipts.PrintAsync(_api.Settings.Terminal(), ReceiptOf(row, reprint), copies).ConfigureAwait(true);
            ErrorMessage = status == CatStatus.Ok ? "" : $"인쇄하지 못했어요: {CatWords.Describe(status)}";
        }
        finally { IsBusy = false; }
    }

    /// <summary>재인쇄(재발행 표시).</summary>
    [RelayCommand]
    private Task ReprintAsync(HistoryRow? row) => PrintAsync(row ?? SelectedRow, true, 1);

    /// <summary>P: 재발행 표시 없이 한 장.</summary>
    [RelayCommand]
    private Task ReprintRawAsync() => PrintAsync(SelectedRow, false, 1);

    /// <summary>고객용·학원용 두 장.</summary>
    [RelayCommand]
    private Task PrintPairAsync(HistoryRow? row) => PrintAsync(row, true, 2);

    [RelayCommand]
    private Task QuickReprintAsync() => PrintAsync(SelectedRow, true, 1);

    /// <summary>F2: 키패드 결제의 메모(이름·전화·비고)를 아웃박스로 서버에 남긴다.</summary>
    [RelayCommand]
    private async Task QuickMemoAsync()
    {
        // The server can't take a memo for a record that it doesn't hold yet.
        if (SelectedRow is not { Direct: { } d, IsPending: false } row) return;
        var memo = new MemoViewModel(d);
        if (!await ShowMemo(memo).ConfigureAwait(true)) return;
        // 비어 있는 메모는 지울 메모가 있을 때만 보낸다.
        if (MemoRules.IsEmpty(memo.Name, memo.Phone, memo.Comment) && !row.HasMemo) return;
        var (name, phone, comment) = (MemoRules.NameToSave(memo.Name), MemoRules.PhoneToSave(memo.Phone), MemoRules.CommentToSave(memo.Comment));
        row.SetMemo(name, phone, comment);
        var sent = await _outbox.EnqueueAsync("memo", $"api/direct-payments/{d.VDPCode}/memo",
            new { studentName = name, phoneNumber = phone, payComment = comment }).ConfigureAwait(true);
        ErrorMessage = sent ? "" : "메모는 서버에 닿으면 저장돼요.";
    }

    public Task QuickCancelAsync() => CancelAsync(SelectedRow);

    /// <summary>단말기로 취소를 보내고(현금영수증은 확인 뒤), 취소되면 서버에 남긴다.</summary>
    [RelayCommand]
    private async Task CancelAsync(HistoryRow? row)
    {
        if (row is not { CanCancel: true } || IsBusy) return;
        var s = _api.Settings;
        var amount = ((long)row.Amount).ToString(CultureInfo.InvariantCulture);
        var date = row.ApprovedAt.Length >= 6 ? row.ApprovedAt[..6] : row.ApprovedAt;
        var catId = _businesses.Count > 1 ? MultiBizRules.CancelCatId(row.Direct?.ApprovalCatId, _businesses.Select(b => b.CatId)) : null;
        var tax = row.Business is { } b ? MultiBizRules.CancelTax(b.TaxRate, (long)row.Amount) : null;
        if (row.IsCash && !await Confirm($"현금영수증 {row.AmountText} (승인 {row.ApprovalNo}, {row.CardNo})을 취소할까요?").ConfigureAwait(true))
            return;
        var frame = row.IsCash
            ? CatRequest.CashCancel(amount, row.ApprovalNo, date, CashCancelReason.Transaction, appendLrc: s.AppendLrc, multiBizCatId: catId, tax: tax)
            : CatRequest.CreditCancel(amount, row.ApprovalNo, date, InstallmentRules.ToField(row.Installment), s.AppendLrc, multiBizCatId: catId, tax: tax);
        (IsBusy, _abort, BusyMessage, ErrorMessage) = (true, new CancellationTokenSource(), row.IsCash ? "현금영수증을 취소하고 있어요…" : "단말기에 카드를 대 주세요…", "");
        OnPropertyChanged(nameof(CanAbort));
        try
        {
            var r = await s.Terminal().SendAsync(frame, TimeSpan.FromSeconds(90), _abort.Token).ConfigureAwait(true);
            if (!r.IsApproved(CatService.ResponsesFor(row.IsCash ? CatService.CashCancel : CatService.CreditCancel)))
            {
                ErrorMessage = r.Status == CatStatus.PosAborted ? "취소를 중단했어요." : $"취소되지 않았어요: {CatWords.Describe(r)}";
                return;
            }
            var cancelNo = r.Response!.ApprovalNo;
            var saved = row.Invoice is { } p
                ? await _api.CancelBillPaymentAsync(p.BillId, p.PaymentId, cancelNo).ConfigureAwait(true)
                : await _api.CancelDirectPayAsync(row.Direct!.VDPCode, cancelNo).ConfigureAwait(true);
            if (!saved.Ok) ErrorMessage = $"단말기 취소는 됐지만 서버에 남기지 못했어요: {saved.Message}";
        }
        finally
        {
            (IsBusy, _abort, BusyMessage) = (false, null, "");
        }
        if (ErrorMessage.Length == 0) await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>Esc·중단: 나가 있는 요청을 끊는다(단말기에 EOT).</summary>
    [RelayCommand]
    private void Abort()
    {
        _abort?.Cancel();
        BusyMessage = "중단하고 있어요…";
    }
}
