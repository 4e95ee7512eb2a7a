using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.Core.Billing;
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>청구서 탭 오른쪽 칸: 없음, 청구서 생성, 결제, 항목 수정, 결제내역.</summary>
public enum BillingPane { None, Create, Pay, Edit, History }

internal static class Won
{
    public static string Text(decimal v) => v.ToString("#,0", CultureInfo.InvariantCulture) + "원";

    /// <summary>기록된 할부개월을 "일시불" 또는 "n개월"로.</summary>
    public static string Installment(string? recorded) =>
        InstallmentRules.ToField(recorded) is var f && f == "00" ? "일시불" : $"{int.Parse(f, CultureInfo.InvariantCulture)}개월";

    public static long Parse(string? text) =>
        long.TryParse(new string((text ?? "").Where(c => char.IsDigit(c) || c == '-').ToArray()), out var v) ? v : 0;
}

/// <summary>학생의 한 달: 청구·납부·미납과 그 달에 할 수 있는 일.</summary>
public partial class BillMonthRow(BillMonth m) : ObservableObject
{
    public BillMonth Month { get; } = m;
    public string Key => Month.Month;
    public string MonthLabel => DateTime.TryParseExact(Key, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? $"{d.Year}년 {d.Month}월" : Key;
    public string AmountText => Month.BillId is null ? "청구서 없음" : Won.Text(Month.Billed);
    public string Note => Month.Note;
    public string PaidText => "납부 " + Won.Text(Month.Paid);
    public bool HasPaid => Month.Paid != 0;
    public string UnpaidText => "미납 " + Won.Text(Month.Unpaid);
    public bool HasUnpaid => Month.Unpaid > 0;
    public bool NoPaymentSetting => Month.BillId is null && Month.NoPaymentSetting;
    public bool NoBillingItems => Month.BillId is not null && Month.Items.Count == 0;
    public bool IsUnsupported => Month.Unsupported;
    public bool CanCreateInvoice => Month.BillId is null && !Month.NoPaymentSetting;
    public bool CanPay => Month.BillId is not null && !IsUnsupported && Remains > 0;
    public bool HasHistory => Month.Payments.Count > 0;
    public long Remains => PayRules.BillRemains(Month.Items.Select(i => new PayRules.PayRowInput(i.Amount, i.Unpaid)));
    public string DisplayUnpaidRemaining => $"{MonthLabel} 남은 미납 {Won.Text(Remains)}";

    [ObservableProperty] private bool isSelected;
}

/// <summary>결제 칸의 청구 항목 한 줄.</summary>
public partial class PayItemRow : ObservableObject
{
    private readonly BillingViewModel _owner;

    public PayItemRow(BillingViewModel owner, BillItemInfo item, bool discountPayable)
    {
        _owner = owner;
        Item = item;
        DiscountPayable = discountPayable;
        State = PayRules.Classify(item.Amount, item.Unpaid);
        isChecked = State == PayItemState.Normal || State == PayItemState.Discount && discountPayable;
        payAmountText = IsPayable ? ((long)item.Unpaid).ToString("#,0", CultureInfo.InvariantCulture) : "";
    }

    public BillItemInfo Item { get; }
    public bool DiscountPayable { get; }
    public PayItemState State { get; }
    public string Title => Item.Name;
    public string BilledText => Won.Text(Item.Amount);
    public string PaidText => Won.Text(Item.Paid);
    public string UnpaidText => Won.Text(Item.Unpaid);
    public bool IsCheckEnabled => State == PayItemState.Normal || State == PayItemState.Discount && DiscountPayable;
    public bool IsPayable => State == PayItemState.Normal;
    public bool HasBadge => State != PayItemState.Normal;
    public string BadgeText => State switch { PayItemState.Paid => "완납", PayItemState.Discount => "할인", _ => "미납 없음" };
    public string PayInfoText => State == PayItemState.Discount && DiscountPayable ? Won.Text(Item.Unpaid) : "—";
    public string PayInfoTooltip => PayRules.LockReason(State, true, DiscountPayable);
    public long Payable => IsChecked ? PayRules.PayableAmount(State, Item.Unpaid, Won.Parse(PayAmountText), DiscountPayable) : 0;

    [ObservableProperty] private bool isChecked;
    [ObservableProperty] private string payAmountText;

    partial void OnIsCheckedChanged(bool value) => _owner.OnPayRowsChanged();

    partial void OnPayAmountTextChanged(string? oldValue, string newValue) => _owner.OnAmountEdited(this, oldValue ?? "");
}

/// <summary>항목 수정 칸의 한 줄. 납부가 있는 항목은 고칠 수 없다.</summary>
public partial class EditItemRow : ObservableObject
{
    public EditItemRow(BillItemInfo? item)
    {
        Id = item?.Id;
        IsPaid = item is not null && item.Paid != 0;
        name = item?.Name ?? "";
        amountText = item is null ? "" : ((long)item.Amount).ToString(CultureInfo.InvariantCulture);
    }

    public string? Id { get; }
    public bool IsPaid { get; }
    public bool IsEditable => !IsPaid;
    public string AmountDisplay => Won.Text(Won.Parse(AmountText));

    [ObservableProperty] private string name;
    [ObservableProperty] private string amountText;
}

/// <summary>청구서 결제의 항목별 금액.</summary>
public sealed record BillPaymentLine(string Name, decimal Amount)
{
    public string AmountText => Won.Text(Amount);
}

/// <summary>청구서의 결제 한 건.</summary>
public partial class BillPaymentRow(BillPaymentInfo p) : ObservableObject
{
    public BillPaymentInfo Payment { get; } = p;
    public string Title => string.IsNullOrEmpty(Payment.IssuerName) ? "카드 결제" : Payment.IssuerName;
    public bool HasApprovalNo => Payment.ApprovalNo.Length > 0;
    public string ApprovalNo => Payment.ApprovalNo;
    public string PaidAtText => DateTime.TryParseExact(Payment.ApprovedAt, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : Payment.ApprovedAt;
    public bool HasPaidAt => Payment.ApprovedAt.Length > 0;
    public string CardNumber => Payment.MaskedCardNo ?? "";
    public bool HasCardNumber => CardNumber.Length > 0;
    public string InstallmentText => Won.Installment(Payment.Installment);
    public bool HasInstallment => !string.IsNullOrEmpty(Payment.Installment);
    public bool HasMeta => HasApprovalNo || HasPaidAt || HasCardNumber;
    public bool IsCancelled => Payment.CancelledAt is not null;
    public string StatusText => IsCancelled ? "취소됨" : "승인";
    public string AmountText => Won.Text(Payment.Amount);
    public string MethodText => "신용카드" + (string.IsNullOrEmpty(Payment.IssuerName) ? "" : " · " + Payment.IssuerName);
    public List<BillPaymentLine> Lines => Payment.Lines.Select(l => new BillPaymentLine(l.Name, l.Amount)).ToList();
    public bool CanCancel => Payment.CanCancel && !IsCancelled;

    [ObservableProperty] private bool isExpanded;
}

public partial class BillingViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly Stack<(PayItemRow Row, string Text)> _undo = new();
    private readonly Stack<(PayItemRow Row, string Text)> _redo = new();
    private bool _replaying;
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
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPayPane), nameof(IsCreatePane), nameof(IsEditPane), nameof(IsHistoryPane))]
    private BillingPane pane;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))] private bool isBusy;
    [ObservableProperty] private bool isLoadingBills;
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool isMessageBad;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InstallmentText))] private int installmentMonths = 1;
    [ObservableProperty] private string payTotalText = "";
    [ObservableProperty] private bool discountPayable = true;

    public bool IsLoggedIn => _api.Settings.IsSignedIn;
    public bool IsIdle => !IsBusy;
    public string? LastFocusKey { get; set; }
    public int UnpaidCount => Months.Count(m => m.NoPaymentSetting);
    public string InstallmentText => InstallmentMonths <= 1 ? "일시불" : $"{InstallmentMonths}개월";
    public bool IsPayPane => Pane == BillingPane.Pay;
    public bool IsCreatePane => Pane == BillingPane.Create;
    public bool IsEditPane => Pane == BillingPane.Edit;
    public bool IsHistoryPane => Pane == BillingPane.History;

    private void Say(string text, bool bad = false) => (Message, IsMessageBad) = (text, bad);

    // 검색어가 바뀌면 잠깐 기다렸다 찾는다.
    partial void OnSearchTextChanged(string value)
    {
        _search?.Cancel();
        var cts = _search = new CancellationTokenSource();
        _ = Task.Delay(250, cts.Token).ContinueWith(_ => SearchAsync(), cts.Token, TaskContinuationOptions.OnlyOnRanToCompletion,
            SynchronizationContext.Current is null ? TaskScheduler.Default : TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>두 글자 이상이거나 한글이 있으면 학생을 찾는다.</summary>
    public async Task SearchAsync()
    {
        var keyword = SearchText;
        if (!StudentSearchRules.IsSearchable(keyword))
        {
            Students.Clear();
            return;
        }
        try
        {
            var found = await _api.SearchStudentsAsync(keyword).ConfigureAwait(true);
            if (keyword != SearchText) return;
            Students.Clear();
            foreach (var s in found) Students.Add(s);
            SelectedStudent = Students.FirstOrDefault();
        }
        catch (HttpRequestException ex) { Say($"학생을 찾지 못했어요: {ex.Message}", true); }
    }

    public void MoveStudent(int delta)
    {
        if (Students.Count == 0) return;
        var i = SelectedStudent is null ? -1 : Students.IndexOf(SelectedStudent);
        SelectedStudent = Students[Math.Clamp(i + delta, 0, Students.Count - 1)];
    }

    /// <summary>고른 학생의 달들을 연다.</summary>
    public async Task OpenSelectedStudentAsync()
    {
        if (SelectedStudent is not { } s) return;
        OpenStudent = s;
        Pane = BillingPane.None;
        await ReloadAsync().ConfigureAwait(true);
        if (Months.FirstOrDefault() is { } first) SelectMonth(first.Key);
    }

    private async Task ReloadAsync()
    {
        if (OpenStudent is not { } s) return;
        IsLoadingBills = true;
        try
        {
            var bills = await _api.GetBillsAsync(s.Id).ConfigureAwait(true);
            DiscountPayable = bills.DiscountPayable;
            var selected = SelectedBill?.Key;
            Months.Clear();
            foreach (var m in bills.Months) Months.Add(new BillMonthRow(m));
            OnPropertyChanged(nameof(UnpaidCount));
            SelectedBill = null;
            if (selected is not null) SelectMonth(selected);
        }
        catch (HttpRequestException ex) { Say($"청구서를 불러오지 못했어요: {ex.Message}", true); }
        finally { IsLoadingBills = false; }
    }

    public void SelectMonth(string key)
    {
        if (Months.FirstOrDefault(m => m.Key == key) is not { } month) return;
        foreach (var m in Months) m.IsSelected = m == month;
        if (SelectedBill != month) Pane = BillingPane.None;
        SelectedBill = month;
        LastFocusKey = "month:" + key;
    }

    private BillMonthRow? Pick(BillMonthRow? month)
    {
        if (month is not null) SelectMonth(month.Key);
        return SelectedBill;
    }

    // 청구서 생성 칸을 연다.
    [RelayCommand]
    private void CreateInvoice(BillMonthRow? month)
    {
        if (Pick(month) is { CanCreateInvoice: true }) (Pane, LastFocusKey) = (BillingPane.Create, "create");
    }

    [RelayCommand]
    private async Task ConfirmCreateAsync()
    {
        if (OpenStudent is not { } s || SelectedBill is not { CanCreateInvoice: true } m || IsBusy) return;
        IsBusy = true;
        try
        {
            var r = await _api.CreateBillAsync(s.Id, m.Key).ConfigureAwait(true);
            Say(r.Ok ? $"{m.MonthLabel} 청구서를 만들었어요." : r.Message, !r.Ok);
            if (r.Ok) Pane = BillingPane.None;
            await ReloadAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    // 결제 칸을 연다: 남은 항목을 고르고 금액을 정한다.
    [RelayCommand]
    private void Pay(BillMonthRow? month)
    {
        if (Pick(month) is not { CanPay: true } m) return;
        PayItems.Clear();
        foreach (var i in m.Month.Items) PayItems.Add(new PayItemRow(this, i, DiscountPayable));
        _undo.Clear();
        _redo.Clear();
        InstallmentMonths = 1;
        (Pane, LastFocusKey) = (BillingPane.Pay, "pay");
        OnPayRowsChanged();
    }

    public long PayTotal => PayItems.Sum(r => r.Payable);

    internal void OnPayRowsChanged() => PayTotalText = "결제 " + Won.Text(PayTotal);

    internal void OnAmountEdited(PayItemRow row, string old)
    {
        if (!_replaying)
        {
            _undo.Push((row, old));
            _redo.Clear();
        }
        OnPayRowsChanged();
    }

    /// <summary>금액 되돌리기(Ctrl+Z) — 바뀐 줄을 돌려준다.</summary>
    public PayItemRow? UndoAmount() => Replay(_undo, _redo);

    /// <summary>금액 다시 하기(Ctrl+Y).</summary>
    public PayItemRow? RedoAmount() => Replay(_redo, _undo);

    private PayItemRow? Replay(Stack<(PayItemRow Row, string Text)> from, Stack<(PayItemRow Row, string Text)> to)
    {
        if (!from.TryPop(out var step)) return null;
        to.Push((step.Row, step.Row.PayAmountText));
        _replaying = true;
        step.Row.PayAmountText = step.Text;
        _replaying = false;
        return step.Row;
    }

    /// <summary>F1~F12: 할부 개월(F1 은 일시불).</summary>
    public void SelectInstallmentMonths(int months) => InstallmentMonths = months;

    /// <summary>규칙이 허락하면 단말기로 승인받아 청구서에 결제를 남긴다(자동 인쇄 없음).</summary>
    [RelayCommand]
    private async Task ConfirmPayAsync()
    {
        if (SelectedBill is not { } m || Pane != BillingPane.Pay || IsBusy) return;
        var inputs = m.Month.Items.Select(i => new PayRules.PayRowInput(i.Amount, i.Unpaid)).ToList();
        var total = PayTotal;
        var (ok, refusal) = PayRules.Gate(inputs, total, DiscountPayable);
        if (!ok)
        {
            Say(refusal.Length > 0 ? refusal : "결제할 항목이 없어요.", true);
            return;
        }
        IsBusy = true;
        try
        {
            Say("단말기에서 결제해 주세요…");
            var s = _api.Settings;
            var frame = CatRequest.CreditApproval(total.ToString(CultureInfo.InvariantCulture),
                InstallmentRules.ToField(InstallmentMonths.ToString(CultureInfo.InvariantCulture)), appendLrc: s.AppendLrc);
            var r = await s.Terminal().SendAsync(frame, TimeSpan.FromSeconds(90)).ConfigureAwait(true);
            if (!r.IsApproved(CatService.ResponsesFor(CatService.CreditApproval)))
            {
                Say($"결제되지 않았어요: {CatWords.Describe(r)}", true);
                return;
            }
            var res = r.Response!;
            var saved = await _api.PayBillAsync(m.Month.BillId!, new
            {
                res.ApprovalNo, res.ApprovedAt, Amount = total, res.IssuerName, res.MaskedCardNo, res.Installment, res.ApprovalCatId,
                Lines = PayItems.Where(p => p.Payable != 0).Select(p => new { ItemId = p.Item.Id, Amount = p.Payable }),
            }).ConfigureAwait(true);
            Say(saved.Ok ? $"{Won.Text(total)} 결제됐어요(승인 {res.ApprovalNo})."
                : $"승인 {res.ApprovalNo} 는 됐지만 서버에 남기지 못했어요: {saved.Message} 결제내역에서 취소해 주세요.", !saved.Ok);
            Pane = BillingPane.None;
            await ReloadAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    // 항목 수정 칸을 연다.
    [RelayCommand]
    private void OpenEdit(BillMonthRow? month)
    {
        if (Pick(month) is not { Month.BillId: not null } m || m.IsUnsupported) return;
        EditItems.Clear();
        foreach (var i in m.Month.Items) EditItems.Add(new EditItemRow(i));
        (Pane, LastFocusKey) = (BillingPane.Edit, "edit:0:name");
    }

    [RelayCommand]
    private void AddEditItem() => EditItems.Add(new EditItemRow(null));

    /// <summary>항목 한 줄을 뺀다(납부된 항목은 뺄 수 없다).</summary>
    [RelayCommand]
    private void RemoveEditItem(EditItemRow? row)
    {
        if (row is { IsEditable: true }) EditItems.Remove(row);
    }

    [RelayCommand]
    private async Task SaveEditAsync()
    {
        if (SelectedBill is not { Month.BillId: { } billId } || IsBusy) return;
        IsBusy = true;
        try
        {
            var r = await _api.SaveBillItemsAsync(billId, EditItems.Select(e => (object)new { e.Id, e.Name, Amount = Won.Parse(e.AmountText) }))
                .ConfigureAwait(true);
            Say(r.Ok ? "항목을 저장했어요." : r.Message, !r.Ok);
            if (r.Ok) Pane = BillingPane.None;
            await ReloadAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task DeleteBillAsync(BillMonthRow? month)
    {
        if (Pick(month) is not { Month.BillId: { } billId } m || IsBusy) return;
        IsBusy = true;
        try
        {
            var r = await _api.DeleteBillAsync(billId).ConfigureAwait(true);
            Say(r.Ok ? $"{m.MonthLabel} 청구서를 지웠어요." : r.Message, !r.Ok);
            Pane = BillingPane.None;
            await ReloadAsync().ConfigureAwait(true);
        }
        finally { IsBusy = false; }
    }

    // 결제내역 칸을 연다.
    [RelayCommand]
    private void ShowHistory(BillMonthRow? month)
    {
        if (Pick(month) is not { HasHistory: true } m) return;
        Payments.Clear();
        foreach (var p in m.Month.Payments) Payments.Add(new BillPaymentRow(p));
        (Pane, LastFocusKey) = (BillingPane.History, Payments.Count > 0 ? "payment:" + Payments[0].Payment.Id : null);
    }

    [RelayCommand]
    private void DetailPayment(BillPaymentRow? row)
    {
        if (row is null) return;
        row.IsExpanded = !row.IsExpanded;
        LastFocusKey = "payment:" + row.Payment.Id;
    }

    /// <summary>단말기로 취소를 보내고, 취소되면 서버에 남긴다.</summary>
    [RelayCommand]
    private async Task CancelPaymentAsync(BillPaymentRow? row)
    {
        if (row is not { CanCancel: true } || SelectedBill is not { Month.BillId: { } billId } || IsBusy) return;
        IsBusy = true;
        try
        {
            Say("단말기에서 취소를 진행해 주세요…");
            var p = row.Payment;
            var s = _api.Settings;
            var frame = CatRequest.CreditCancel(((long)p.Amount).ToString(CultureInfo.InvariantCulture), p.ApprovalNo,
                p.ApprovedAt.Length >= 6 ? p.ApprovedAt[..6] : p.ApprovedAt, InstallmentRules.ToField(p.Installment), s.AppendLrc);
            var r = await s.Terminal().SendAsync(frame, TimeSpan.FromSeconds(90)).ConfigureAwait(true);
            if (!r.IsApproved(CatService.ResponsesFor(CatService.CreditCancel)))
            {
                Say($"취소되지 않았어요: {CatWords.Describe(r)}", true);
                return;
            }
            var saved = await _api.CancelBillPaymentAsync(billId, p.Id, r.Response!.ApprovalNo).ConfigureAwait(true);
            Say(saved.Ok ? $"{Won.Text(p.Amount)} 결제를 취소했어요." : $"단말기 취소는 됐지만 서버에 남기지 못했어요: {saved.Message}", !saved.Ok);
            await ReloadAsync().ConfigureAwait(true);
            ShowHistory(SelectedBill);
        }
        finally { IsBusy = false; }
    }

    /// <summary>열린 칸을 닫는다(Esc).</summary>
    public void ClosePane()
    {
        Pane = BillingPane.None;
        if (SelectedBill is { } m) LastFocusKey = "month:" + m.Key;
    }
}
