/*
 * Runs the terminal tab. LoadAsync builds one BatchLine per non-deleted business, the keypad
 * methods edit the target line's amount, and PayAsync sends each line that has an amount to the
 * card terminal in turn. Each line is paid inside the shared terminal's HoldAsync gate, so its
 * approval, ledger entry and receipt printing finish before any other request takes the port.
 * Approvals are queued to the server through the Outbox, and BatchRules decides after each line
 * whether the batch goes on. Abort cancels the token that the pending request uses.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.App.ViewModels;

/// <summary>One line of the terminal tab: one of the academy's businesses and the amount typed on it.</summary>
public partial class BatchLine : ObservableObject
{
    public BatchLine(string key, BusinessEntry business)
    {
        // LoadAsync passes the line's 1-based position as the key, as "1", "2" and so on.
        Key = key;
        Business = business;
    }

    public string Key { get; }
    public BusinessEntry Business { get; }
    public string Title => string.IsNullOrEmpty(Business.Label) ? "결제" : Business.Label;
    public string ToolTipText =>
        $"{Title} · CATID {Business.CatId}" + (Business.TaxRate is { } taxRate ? $" · 과세 {taxRate}%" : "");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AmountText))] private long amount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCaretVisible))] private bool isTarget;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus))] private string statusText = "";
    [ObservableProperty] private bool isOk;
    [ObservableProperty] private bool isBad;

    /// <summary>The last approval's number (the answer to the web's pay command carries it).</summary>
    public string? ApprovalNo { get; set; }

    /// <summary>
    /// The invariant culture keeps the grouping fixed, so 1234567 always shows as "1,234,567".
    /// </summary>
    public string AmountText => Amount.ToString("#,0", CultureInfo.InvariantCulture);
    public bool IsCaretVisible => IsTarget;
    public bool HasStatus => StatusText.Length > 0;
}

public partial class TerminalViewModel : ViewModelBase
{
    private readonly VposApiClient _api;
    private readonly Outbox _outbox;
    /// <summary>
    /// Exists only while PayAsync runs, so Abort does nothing between payments.
    /// </summary>
    private CancellationTokenSource? _abort;

    public TerminalViewModel(VposApiClient api, Outbox outbox)
    {
        _api = api;
        _outbox = outbox;
    }

    public ObservableCollection<BatchLine> Lines { get; } = new();
    /// <summary>
    /// Index 0 is a single payment, and Range(2, 11) adds 2 to 12 months, making 12 entries;
    /// InstallmentIndex indexes this list.
    /// </summary>
    public IReadOnlyList<string> Installments { get; } =
        ["일시불", .. Enumerable.Range(2, 11).Select(months => $"{months}개월")];

    [ObservableProperty] private bool isCash;
    [ObservableProperty] private int installmentIndex;
    [ObservableProperty] private string customerNo = "";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string message = "";
    [ObservableProperty] private bool isMessageBad;

    /// <summary>
    /// SelectLine keeps at most one line as target, so the first match is the only one.
    /// </summary>
    private BatchLine? Target => Lines.FirstOrDefault(line => line.IsTarget);
    /// <summary>
    /// With more than one business, each line's CATID is sent and checked.
    /// </summary>
    private bool IsMultiBiz => Lines.Count > 1;

    /// <summary>One line for each of the academy's businesses (deleted ones left out).</summary>
    public async Task LoadAsync()
    {
        try
        {
            var academy = await _api.GetAcademyAsync().ConfigureAwait(true);
            var businesses = academy.Businesses.Where(business => !business.Deleted).ToList();
            // Lines are replaced only after the fetch succeeds, and the first line becomes the
            // target.
            Lines.Clear();
            for (var index = 0; index < businesses.Count; index++)
                Lines.Add(new BatchLine((index + 1).ToString(CultureInfo.InvariantCulture), businesses[index]));
            if (Lines.Count > 0) Lines[0].IsTarget = true;
        }
        catch (HttpRequestException ex) { Say($"사업자 정보를 불러오지 못했어요: {ex.Message}", true); }
    }

    private void Say(string text, bool bad = false)
    {
        Message = text;
        IsMessageBad = bad;
    }

    public void TypeDigit(int digit)
    {
        // Appends a digit on the right, so 12 and then 3 gives 123. Appending stops once the
        // amount reaches 100,000,000, so it can grow to nine digits, at most 999,999,999.
        if (Target is { } target && !IsBusy && target.Amount < 100_000_000) target.Amount = target.Amount * 10 + digit;
    }

    public void Backspace()
    {
        // Integer division drops the last digit: 123 becomes 12, and 0 stays 0.
        if (Target is { } target && !IsBusy) target.Amount /= 10;
    }

    public void MoveTarget(int delta)
    {
        if (Target is not { } target || IsBusy) return;
        SelectLine(Lines[(Lines.IndexOf(target) + delta + Lines.Count) % Lines.Count]);
    }

    public void SelectLine(BatchLine line)
    {
        if (IsBusy) return;
        foreach (var other in Lines) other.IsTarget = other == line;
    }

    /// <summary>Has the lines with an amount approved in turn; it stops at a line that doesn't end well.</summary>
    [RelayCommand]
    private async Task PayAsync()
    {
        // Only lines with an amount are paid, in screen order.
        var lines = Lines.Where(line => line.Amount > 0).ToList();
        if (IsBusy || lines.Count == 0)
        {
            // The prompt shows only when idle, so a press during a payment changes nothing.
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
            customerId = id;
            // An empty or unrecognised customer number leaves the receipt type to be asked on the
            // terminal.
            type = CashReceiptRules.Detect(id ?? "") ?? TaxpointType.AskOnTerminal;
        }
        IsBusy = true;
        _abort = new CancellationTokenSource();
        // Clears the result of every line, including those without an amount, so old results never
        // mix with this run.
        foreach (var line in Lines)
        {
            line.StatusText = "";
            line.IsOk = false;
            line.IsBad = false;
        }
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
                // Counted before the stop check, so an approved line that stops the batch is still
                // tallied.
                if (line.IsOk) approved++;
                if (step != BatchStep.Continue)
                {
                    // A line aborted by the user gets the stopped message, whatever step
                    // BatchRules returned.
                    Say(line.StatusText == "중단했어요" ? "거래를 중단했어요." : step switch
                    {
                        BatchStep.StopApprovedCheck =>
                            $"{line.Title}: 승인됐지만 요청한 사업자로 승인됐는지 확인되지 않아 멈췄어요. 단말기 전표를 확인해 주세요.",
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

    private async Task<BatchStep> PayLineAsync(SerialCatTerminal terminal, BatchLine line, TaxpointType type,
        string? customerId)
    {
        var settings = _api.Settings;
        // With one business, no CATID is sent and the verdict comes out as not requested.
        var catId = IsMultiBiz ? MultiBizRules.NormalizeCatId(line.Business.CatId) : null;
        var tax = TaxRules.Split(line.Amount, line.Business.TaxRate);
        var amount = line.Amount.ToString(CultureInfo.InvariantCulture);
        var installment = InstallmentRules.ToField(Installments[InstallmentIndex]);
        var frame = IsCash
            ? CatRequest.CashApproval(amount, type, customerId, settings.AppendLrc, catId, tax)
            : CatRequest.CreditApproval(amount, installment, appendLrc: settings.AppendLrc, multiBizCatId: catId,
                tax: tax);
        // Each line allows 90 seconds. _abort is always set by PayAsync before this call, so Abort
        // can end the wait.
        var result = await terminal.SendAsync(frame, TimeSpan.FromSeconds(90), _abort!.Token).ConfigureAwait(true);
        var service = IsCash ? CatService.CashApproval : CatService.CreditApproval;
        var ok = result.IsApproved(CatService.ResponsesFor(service));
        // The CATID check runs only on an approval, comparing the requested CATID with the one the
        // terminal approved.
        var verdict = ok ? MultiBizRules.Verify(catId, result.Response!.ApprovalCatId) : MultiBizVerdict.NotRequested;
        // PayAsync compares against this exact text to recognise an aborted line.
        line.StatusText = result.Status == CatStatus.PosAborted ? "중단했어요" : CatWords.Describe(result);
        line.IsOk = ok;
        line.IsBad = !ok;
        if (ok)
        {
            var reply = result.Response!;
            line.ApprovalNo = reply.ApprovalNo;
            // The ledger entry is queued before printing. A false result keeps the approval but
            // adds a pending-record note to the status.
            var recorded = await RecordAsync(line, reply, catId).ConfigureAwait(true);
            line.StatusText = $"승인 {reply.ApprovalNo}" + (recorded ? "" : " · 기록 대기");
            var copies = IsCash ? settings.CashAutoPrintCopies : settings.CardAutoPrintCopies;
            var receipt = Receipts.For(line.Business, settings.AaName ?? "", line.Amount, IsCash, reply);
            // Printing runs only when copies is above 0, and a print failure changes only the
            // status text, never the batch step.
            if (copies > 0 && await Receipts.PrintAsync(terminal, receipt, copies).ConfigureAwait(true) != CatStatus.Ok)
                line.StatusText += " · 인쇄 실패";
        }
        // BatchRules also learns whether an OK reply came back without approval, which sets it
        // apart from a failed exchange.
        return BatchRules.After(result.Status, ok, result.IsOk && !result.Response!.IsApproved, verdict);
    }

    // An approval is kept in the server's ledger through the outbox, which sends it later while the server can't be
    // reached.
    private Task<bool> RecordAsync(BatchLine line, CatResponse reply, string? catId) =>
        _outbox.EnqueueAsync("ledger", "api/direct-payments", new DirectPayItem(
            0, _api.Settings.DeviceId, IsCash ? "cash" : "card", reply.ServiceCode, line.Amount, reply.ApprovalNo,
            reply.ApprovedAt, reply.IssuerName, reply.MaskedCardNo, reply.Installment, reply.EasyPayName, DateTime.Now,
            null, null, ApprovalCatId: MultiBizRules.CatIdToRecord(catId, reply.ApprovalCatId)));

    /// <summary>Stops the request that is out (EOT to the terminal).</summary>
    [RelayCommand]
    private void Abort()
    {
        if (_abort is null) return;
        // Cancels the token passed to SendAsync; PayAsync's loop then stops at that line.
        _abort.Cancel();
        Say("거래를 중단하고 있어요…", true);
    }
}
