/*
 * Holds every value an image receipt shows in one immutable record, filled once through object
 * initializers; changing a value needs a with-copy, the text fields may be null, and the amount
 * and flags default to zero and false.
 */
namespace DorvoNex.Vpos.Core.Printing;

/// <summary>이미지 영수증에 필요한 전체 필드.</summary>
public sealed record ReceiptData
{
    public string? Title { get; init; }           // 영수증 타이틀
    public string? BillYearMonth { get; init; }
    public string? StudentName { get; init; }
    public string? BusinessName { get; init; }
    public string? BusinessNumber { get; init; }
    public string? BusinessType { get; init; }
    public string? BusinessCondition { get; init; }
    public string? Representative { get; init; }
    public string? Address1 { get; init; }
    public string? Address2 { get; init; }
    public string? PayInfo { get; init; }
    /// <summary>
    /// Whole-number amount with no fractional part, left at 0 when not set.
    /// </summary>
    public long    TotalAmount { get; init; }
    public string? ApprovedAt { get; init; }
    public string? ApprovalNo { get; init; }
    public string? IssuerName { get; init; }
    public string? MaskedCardNo { get; init; }
    public string? Installment { get; init; }
    public string? PrintMessage { get; init; }
    /// <summary>
    /// Both flags default to false when the initializer omits them.
    /// </summary>
    public bool    IsCashReceipt { get; init; }
    public string? CopyLabel { get; init; }
    public bool    IsReprint { get; init; }
}
