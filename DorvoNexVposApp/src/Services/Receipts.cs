/*
 * Builds receipt data for an approval and sends it to the terminal's printer. The first For maps
 * the business, academy and approval fields into a ReceiptData, and the second takes them from a
 * terminal reply. PrintAsync composes each copy with ReceiptComposer and writes it raw to the
 * terminal, one copy after another.
 */
using DorvoNex.Vpos.Core.Cat;
using DorvoNex.Vpos.Core.Printing;

namespace DorvoNex.Vpos.App.Services;

/// <summary>
/// Approval receipts: filled from the business and the approval reply, and printed on the terminal's printer
/// in the number of copies asked.
/// </summary>
public static class Receipts
{
    /// <summary>
    /// Only a cash receipt gets a title. The business name is the academy name followed by the
    /// business label, or the academy name alone when there is no business or its label is empty.
    /// </summary>
    public static ReceiptData For(BusinessEntry? business, string academyName, long amount, bool cash,
        string? approvedAt, string? approvalNo, string? issuer, string? masked, string? installment,
        string? printMessage = null) => new()
    {
        Title = cash ? "현금영수증" : null,
        BusinessName = business is null || string.IsNullOrEmpty(business.Label)
            ? academyName
            : $"{academyName} {business.Label}",
        BusinessNumber = business?.BusinessNumber,
        Representative = business?.Representative,
        Address1 = business?.Addr,
        TotalAmount = amount,
        ApprovedAt = approvedAt,
        ApprovalNo = approvalNo,
        IssuerName = issuer,
        MaskedCardNo = masked,
        Installment = installment,
        IsCashReceipt = cash,
        PrintMessage = printMessage,
    };

    public static ReceiptData For(BusinessEntry? business, string academyName, long amount, bool cash,
        CatResponse reply) =>
        For(business, academyName, amount, cash, reply.ApprovedAt, reply.ApprovalNo, reply.IssuerName,
            reply.MaskedCardNo, reply.Installment, reply.PrintMessage);

    /// <summary>One copy is the customer's; two are the customer's and the academy's.</summary>
    public static async Task<CatStatus> PrintAsync(ICatTerminal terminal, ReceiptData receipt, int copies)
    {
        var status = CatStatus.Ok;
        // The loop stops at the first copy the terminal does not take and returns that status.
        // With zero or fewer copies, nothing is written and Ok comes back.
        for (var copyIndex = 0; copyIndex < copies && status == CatStatus.Ok; copyIndex++)
        {
            // With more than one copy, the first is the customer's and every later one is the
            // academy's, so three copies print one customer copy and two academy copies. A single
            // copy keeps the receipt's own label.
            var copyLabel = copies > 1 ? (copyIndex == 0 ? "고객용" : "학원용") : receipt.CopyLabel;
            var copy = receipt with { CopyLabel = copyLabel };
            status = await terminal.WriteRawAsync(ReceiptComposer.Compose(copy)).ConfigureAwait(false);
        }
        return status;
    }
}
