/*
 * Composes ESC/POS receipt bytes from ReceiptData and decodes them with KoreanText. The asserts
 * can then match the Korean labels, the column padding and which lines a card or cash receipt
 * carries.
 */
using DorvoNex.Vpos.Core;
using DorvoNex.Vpos.Core.Printing;

namespace DorvoNexVpos.Tests.Core;

public class ReceiptTests
{
    private static string Text(byte[] escPos) => KoreanText.GetString(escPos);

    [Fact]
    public void A_card_receipt_has_its_items_amounts_and_card_lines_in_euc_kr()
    {
        // PayInfo lists amount^x^label entries split by @. The empty entry and the malformed bad
        // entry print nothing.
        var bytes = ReceiptComposer.Compose(new ReceiptData
        {
            StudentName = "김하늘", BusinessName = "도르보 학원", PayInfo = "30000^x^수강료@@5000^x^교재비@bad",
            TotalAmount = 35000, ApprovedAt = "261215093000", ApprovalNo = "30000001",
            IssuerName = "국민카드", MaskedCardNo = "5409-12**", Installment = "03", IsReprint = true, CopyLabel = "고객용",
        });
        Assert.Equal(new byte[] { 0x1B, 0x21, 48 }, bytes[..3]);
        Assert.Equal(new byte[] { 0x0A, 0x1B, 0x69 }, bytes[^3..]);
        var text = Text(bytes);
        Assert.Contains("** 재발행 **\n[고객용]", text);
        Assert.Contains("학생명 : 김하늘\n상호명 : 도르보 학원\n", text);
        // Amounts are right-aligned to a 48-cell line, with Hangul counting as two cells. The
        // 9-cell label plus 37 plus the 2-cell 원 makes 48, and the 11-cell total label gets 35.
        Assert.Contains("수강료 : " + "30,000".PadLeft(37) + "원\n", text);
        Assert.Contains("교재비 : " + "5,000".PadLeft(37) + "원\n", text);
        Assert.Contains("납부금액 : " + "35,000".PadLeft(35) + "원\n", text);
        // A twelve-digit stamp prints as a date and time, and installment 03 prints as three
        // months.
        Assert.Contains("납부일 : 2026-12-15 09:30:00\n승인번호 : 30000001\n카드 : 국민카드 5409-12**\n할부 : 3개월\n", text);
        Assert.DoesNotContain("bad", text);
        Assert.Contains((byte)0xB1, bytes); // EUC-KR lead byte of 김
    }

    [Fact]
    public void A_cash_receipt_shows_its_issue_line_and_no_card_lines()
    {
        var text = Text(ReceiptComposer.Compose(new ReceiptData
        {
            Title = "현금영수증", TotalAmount = 7000, ApprovedAt = "261215", IssuerName = "국세청",
            MaskedCardNo = "010****5678", Installment = "00", IsCashReceipt = true, PrintMessage = "감사합니다",
        }));
        // A six-digit stamp prints only the date, and the cash line joins the issuer and the
        // masked number.
        Assert.Contains("  현금영수증\n", text);
        Assert.Contains("납부일 : 2026-12-15\n", text);
        Assert.Contains("현금영수증 : 국세청 010****5678\n\n감사합니다\n", text);
        Assert.DoesNotContain("할부", text);
        Assert.DoesNotContain("재발행", text);
        Assert.DoesNotContain("학생명", text);
    }
}
