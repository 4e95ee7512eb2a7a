using DorvoNex.Vpos.Core.Cat;
using DorvoNex.Vpos.Core.Printing;

namespace DorvoNex.Vpos.App.Services;

/// <summary>승인 영수증: 사업자 정보와 승인 응답으로 채우고, 단말기 프린터로 매수만큼 찍는다.</summary>
public static class Receipts
{
    public static ReceiptData For(BusinessEntry? biz, string academyName, long amount, bool cash, string? approvedAt, string? approvalNo,
        string? issuer, string? masked, string? installment, string? printMessage = null) => new()
    {
        Title = cash ? "현금영수증" : null,
        BusinessName = biz is null || string.IsNullOrEmpty(biz.Label) ? academyName : $"{academyName} {biz.Label}",
        BusinessNumber = biz?.BusinessNumber,
        Representative = biz?.Representative,
        Address1 = biz?.Addr,
        TotalAmount = amount,
        ApprovedAt = approvedAt,
        ApprovalNo = approvalNo,
        IssuerName = issuer,
        MaskedCardNo = masked,
        Installment = installment,
        IsCashReceipt = cash,
        PrintMessage = printMessage,
    };

    public static ReceiptData For(BusinessEntry? biz, string academyName, long amount, bool cash, CatResponse r) =>
        For(biz, academyName, amount, cash, r.ApprovedAt, r.ApprovalNo, r.IssuerName, r.MaskedCardNo, r.Installment, r.PrintMessage);

    /// <summary>1매는 고객용, 2매는 고객용과 학원용.</summary>
    public static async Task<CatStatus> PrintAsync(ICatTerminal terminal, ReceiptData receipt, int copies)
    {
        var status = CatStatus.Ok;
        for (var i = 0; i < copies && status == CatStatus.Ok; i++)
        {
            var copy = receipt with { CopyLabel = copies > 1 ? (i == 0 ? "고객용" : "학원용") : receipt.CopyLabel };
            status = await terminal.WriteRawAsync(ReceiptComposer.Compose(copy)).ConfigureAwait(false);
        }
        return status;
    }
}
