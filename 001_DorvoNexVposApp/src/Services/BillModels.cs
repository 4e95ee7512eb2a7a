namespace DorvoNex.Vpos.App.Services;

public sealed record StudentInfo(string Id, string Name, string? Grade, string? Phone)
{
    public string Display => string.Join(" · ", new[] { Name, Grade, Phone }.Where(s => !string.IsNullOrEmpty(s)));
}

public sealed record StudentBills(bool DiscountPayable, List<BillMonth> Months);

public sealed record BillMonth(string Month, string? BillId, string Note, decimal Billed, decimal Paid, decimal Unpaid,
    bool NoPaymentSetting, bool Unsupported, List<BillItemInfo> Items, List<BillPaymentInfo> Payments);

public sealed record BillItemInfo(string Id, string Name, decimal Amount, decimal Paid, decimal Unpaid);

public sealed record BillPaymentInfo(string Id, string ApprovalNo, string ApprovedAt, decimal Amount, string? IssuerName,
    string? MaskedCardNo, string? Installment, DateTime? CancelledAt, bool CanCancel, List<PaymentLineInfo> Lines);

public sealed record PaymentLineInfo(string ItemId, string Name, decimal Amount);

/// <summary>서버의 처리 결과 — 실패면 그 문구.</summary>
public sealed record ApiResult(bool Ok, string Message);

/// <summary>결제내역의 청구서 결제 한 건.</summary>
public sealed record InvoicePayment(string BillId, string PaymentId, string? StudentName, string BillMonth, decimal Amount,
    string ApprovalNo, string ApprovedAt, string? IssuerName, string? MaskedCardNo, string? Installment, string? ApprovalCatId,
    DateTime? CancelledAt, string? CancelApprovalNo, bool CanCancel, string Items);
