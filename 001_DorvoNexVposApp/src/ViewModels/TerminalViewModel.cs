using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>터미널 탭의 한 줄: 학원의 사업자 하나와 그 줄에 입력한 금액.</summary>
public partial class BatchLine : ObservableObject
{
    public BatchLine(string key, BusinessEntry business)
    {
        Key = key;
        Business = business;
    }

    public string Key { get; }
    public BusinessEntry Business { get; }
    public string Title => string.IsNullOrEmpty(Business.Label) ? "결제" : Business.Label;
    public string ToolTipText => $"{Title} · CATID {Business.CatId}" + (Business.TaxRate is { } r ? $" · 과세 {r}%" : "");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AmountText))] private long amount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCaretVisible))] private bool isTarget;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))] private string statusText = "";
    [ObservableProperty] private bool isOk;
    [ObservableProperty] private bool isBad;

    /// <summary>마지막 승인의 승인번호(웹 결제 명령의 답에 쓴다).</summary>
    public string? ApprovalNo { get; set; }

    public string AmountText => Amount.ToString("#,0", CultureInfo.InvariantCulture);
    public bool IsCaretVisible => IsTarget;
    public bool HasStatus => StatusText.Length > 0;
}

public partial class TerminalViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly Outbox _outbox;
    private CancellationTokenSource? _abort;

    public TerminalViewModel(VposApiClient api, Outbox outbox)
    {
        _api = api;
        _outbox = outbox;
    }

    public ObservableCollection<BatchLine> Lines { get; } = new();
    public IReadOnlyList<string> Installments { get; } = ["일시불", .. Enumerable.Range(2, 11).Select(m => $"{m}개월")];

    [ObservableProperty] private bool isCash;
    [ObservableProperty] private int installmentIndex;
    [ObservableProperty] private string customerNo = "";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool isMessageBad;

    private BatchLine? Target => Lines.FirstOrDefault(l => l.IsTarget);
    private bool IsMultiBiz => Lines.Count > 1;

    /// <summary>학원의 사업자마다 한 줄(삭제된 사업자는 빼고).</summary>
    public async Task LoadAsync()
    {
        try
        {
            var academy = await _api.GetAcademyAsync().ConfigureAwait(true);
            var list = academy.Businesses.Where(b => !b.Deleted).ToList();
            Lines.Clear();
            for (var i = 0; i < list.Count; i++) Lines.Add(new BatchLine((i + 1).ToString(CultureInfo.InvariantCulture), list[i]));
            if (Lines.Count > 0) Lines[0].IsTarget = true;
        }
        catch (HttpRequestException ex) { Say($"사업자 정보를 불러오지 못했어요: {ex.Message}", true); }
    }

    private void Say(string text, bool bad = false) => (Message, IsMessageBad) = (text, bad);

    public void TypeDigit(int digit)
    {
        if (Target is { } t && !IsBusy && t.Amount < 100_000_000) t.Amount = t.Amount * 10 + digit;
    }

    public void Backspace()
    {
        if (Target is { } t && !IsBusy) t.Amount /= 10;
    }

    public void MoveTarget(int delta)
    {
        if (Target is not { } t || IsBusy) return;
        SelectLine(Lines[(Lines.IndexOf(t) + delta + Lines.Count) % Lines.Count]);
    }

    public void SelectLine(BatchLine line)
    {
        if (IsBusy) return;
        foreach (var l in Lines) l.IsTarget = l == line;
    }

    /// <summary>금액이 있는 줄을 차례로 승인받는다. 한 줄이라도 끝맺지 못하면 거기서 멈춘다.</summary>
    [RelayCommand]
    private async Task PayAsync()
    {
        var lines = Lines.Where(l => l.Amount > 0).ToList();
        if (IsBusy || lines.Count == 0)
        {
            if (!IsBusy) Say("결제할 금액을 입력해 주세요.", true);
            return;
        }
        var type = TaxpointType.AskOnTerminal;
        string? customerId = null;
        if (IsCash)
        {
            var (ok, id, error) = CashReceiptRules.Normalize(CustomerNo);
            if (!ok)
            {
                Say(error, true);
                return;
            }
            (customerId, type) = (id, CashReceiptRules.Detect(id ?? "") ?? TaxpointType.AskOnTerminal);
        }
        IsBusy = true;
        _abort = new CancellationTokenSource();
        foreach (var l in Lines) (l.StatusText, l.IsOk, l.IsBad) = ("", false, false);
        Say(lines.Count > 1 ? "단말기에서 차례로 결제해 주세요…" : "단말기에서 결제해 주세요…");
        var terminal = _api.Settings.Terminal();
        var approved = 0;
        try
        {
            foreach (var line in lines)
            {
                line.StatusText = "단말기 대기 중…";
                // The receipt is printed before another request takes the terminal.
                var step = await terminal.HoldAsync(() => PayLineAsync(terminal, line, type, customerId))
                    .ConfigureAwait(true);
                if (line.IsOk) approved++;
                if (step != BatchStep.Continue)
                {
                    Say(line.StatusText == "중단했어요" ? "거래를 중단했어요." : step switch
                    {
                        BatchStep.StopApprovedCheck => $"{line.Title}: 승인됐지만 요청한 사업자로 승인됐는지 확인되지 않아 멈췄어요. 단말기 전표를 확인해 주세요.",
                        BatchStep.StopNotApproved => $"{line.Title}에서 멈췄어요: {line.StatusText}",
                        _ => $"{line.Title}의 결과를 알 수 없어 멈췄어요. 결제내역과 단말기를 확인해 주세요.",
                    }, true);
                    return;
                }
            }
            Say($"{approved}건 승인됐어요.");
        }
        finally
        {
            IsBusy = false;
            _abort = null;
        }
    }

    private async Task<BatchStep> PayLineAsync(SerialCatTerminal terminal, BatchLine line, TaxpointType type, string? customerId)
    {
        var s = _api.Settings;
        var catId = IsMultiBiz ? MultiBizRules.NormalizeCatId(line.Business.CatId) : null;
        var tax = TaxRules.Split(line.Amount, line.Business.TaxRate);
        var amount = line.Amount.ToString(CultureInfo.InvariantCulture);
        var installment = InstallmentRules.ToField(Installments[InstallmentIndex]);
        var frame = IsCash
            ? CatRequest.CashApproval(amount, type, customerId, s.AppendLrc, catId, tax)
            : CatRequest.CreditApproval(amount, installment, appendLrc: s.AppendLrc, multiBizCatId: catId, tax: tax);
        var r = await terminal.SendAsync(frame, TimeSpan.FromSeconds(90), _abort!.Token).ConfigureAwait(true);
        var ok = r.IsApproved(CatService.ResponsesFor(IsCash ? CatService.CashApproval : CatService.CreditApproval));
        var verdict = ok ? MultiBizRules.Verify(catId, r.Response!.ApprovalCatId) : MultiBizVerdict.NotRequested;
        line.StatusText = r.Status == CatStatus.PosAborted ? "중단했어요" : CatWords.Describe(r);
        (line.IsOk, line.IsBad) = (ok, !ok);
        if (ok)
        {
            var res = r.Response!;
            line.ApprovalNo = res.ApprovalNo;
            line.StatusText = $"승인 {res.ApprovalNo}" + (await RecordAsync(line, res, catId).ConfigureAwait(true) ? "" : " · 기록 대기");
            var copies = IsCash ? s.CashAutoPrintCopies : s.CardAutoPrintCopies;
            var receipt = Receipts.For(line.Business, s.AaName ?? "", line.Amount, IsCash, res);
            if (copies > 0 && await Receipts.PrintAsync(terminal, receipt, copies).ConfigureAwait(true) != CatStatus.Ok)
                line.StatusText += " · 인쇄 실패";
        }
        return BatchRules.After(r.Status, ok, r.IsOk && !r.Response!.IsApproved, verdict);
    }

    // 승인은 아웃박스를 거쳐 서버 장부에 남긴다 — 서버에 닿지 않으면 나중에 보낸다.
    private Task<bool> RecordAsync(BatchLine line, CatResponse r, string? catId) =>
        _outbox.EnqueueAsync("ledger", "api/direct-payments", new DirectPayItem(
            0, _api.Settings.DeviceId, IsCash ? "cash" : "card", r.ServiceCode, line.Amount, r.ApprovalNo, r.ApprovedAt,
            r.IssuerName, r.MaskedCardNo, r.Installment, r.EasyPayName, DateTime.Now, null, null,
            ApprovalCatId: MultiBizRules.CatIdToRecord(catId, r.ApprovalCatId)));

    /// <summary>나가 있는 요청을 중단한다(단말기에 EOT).</summary>
    [RelayCommand]
    private void Abort()
    {
        if (_abort is null) return;
        _abort.Cancel();
        Say("거래를 중단하고 있어요…", true);
    }
}
