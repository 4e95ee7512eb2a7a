/*
 * Plain records that carry a student's bills as the billing and history screens read them: the
 * student, each month with its totals and flags, that month's bill items, its card payments with
 * the per-item lines of each payment, the server's result of a call, and one invoice payment in
 * the history list. They hold no logic beyond the student's display text.
 */
namespace DorvoNex.Vpos.App.Services;

public sealed record StudentInfo(string Id, string Name, string? Grade, string? Phone)
{
    /// <summary>
    /// Joins name, grade and phone with a middle dot and drops null or empty parts, so a student
    /// with no grade shows as name · phone.
    /// </summary>
    public string Display =>
        string.Join(" · ", new[] { Name, Grade, Phone }.Where(part => !string.IsNullOrEmpty(part)));
}

public sealed record StudentBills(bool DiscountPayable, List<BillMonth> Months);

public sealed record BillMonth(string Month, string? BillId, string Note, decimal Billed, decimal Paid, decimal Unpaid,
    bool NoPaymentSetting, bool Unsupported, List<BillItemInfo> Items, List<BillPaymentInfo> Payments);

public sealed record BillItemInfo(string Id, string Name, decimal Amount, decimal Paid, decimal Unpaid);

public sealed record BillPaymentInfo(string Id, string ApprovalNo, string ApprovedAt, decimal Amount,
    string? IssuerName, string? MaskedCardNo, string? Installment, DateTime? CancelledAt, bool CanCancel,
    List<PaymentLineInfo> Lines);

public sealed record PaymentLineInfo(string ItemId, string Name, decimal Amount);

/// <summary>The server's outcome of a call, with its message when it failed.</summary>
public sealed record ApiResult(bool Ok, string Message);

/// <summary>One invoice payment in the payment history.</summary>
public sealed record InvoicePayment(string BillId, string PaymentId, string? StudentName, string BillMonth,
    decimal Amount, string ApprovalNo, string ApprovedAt, string? IssuerName, string? MaskedCardNo, string? Installment,
    string? ApprovalCatId, DateTime? CancelledAt, string? CancelApprovalNo, bool CanCancel, string Items);
