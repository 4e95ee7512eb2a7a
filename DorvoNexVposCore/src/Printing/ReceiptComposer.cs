/*
 * Turns ReceiptData into a printer byte stream through EscPosBuilder, in a fixed order: title,
 * reprint and copy marks, then the business block, optional pay item lines, total, approval block
 * and optional message. It ends with a blank line and a cut before Build. The private helpers
 * format raw fields, and several of them return null for blank input rather than an empty string.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DorvoNex.Vpos.Core.Printing;

public static class ReceiptComposer
{
    public static byte[] Compose(ReceiptData d)
    {
        var b = new EscPosBuilder();

        // 제목 + 재발행 표시.
        b.DoubleSize().Line("  " + (d.Title ?? "교습비 영수증")).NormalSize();
        if (d.IsReprint)
        {
            b.Line("** 재발행 **");
        }
        // 빈 문구면 안 찍는다.
        if (!string.IsNullOrWhiteSpace(d.CopyLabel))
        {
            b.Line("[" + d.CopyLabel + "]");
        }
        b.Divider();

        // 청구월 → 학생명 → 상호명 → 사업자번호 → 업종/업태 → 대표자명.
        b.LabeledLine("청구월", d.BillYearMonth)
            .LabeledLine("학생명", d.StudentName)
            .LabeledLine("상호명", d.BusinessName)
            .LabeledLine("사업자번호", d.BusinessNumber)
            .LabeledLine("업종", d.BusinessType)
            .LabeledLine("업태", d.BusinessCondition)
            .LabeledLine("대표자명", d.Representative);
        // 주소 1·2는 각각 한 줄(비어 있으면 생략).
        if (!string.IsNullOrWhiteSpace(d.Address1))
        {
            b.Line(d.Address1);
        }
        if (!string.IsNullOrWhiteSpace(d.Address2))
        {
            b.Line(d.Address2);
        }

        // payinfo가 있으면 항목별 금액 줄을 찍는다.
        AppendPayItems(b, d.PayInfo);

        b.Divider();
        // 납부금액 합계.
        b.AmountLine("납부금액", d.TotalAmount);

        b.Divider();
        b.LabeledLine("납부일", FormatApprovedAt(d.ApprovedAt))
            .LabeledLine("승인번호", d.ApprovalNo);
        // 현금영수증이면 발급 정보만, 카드면 카드 정보와 할부.
        if (d.IsCashReceipt)
        {
            b.LabeledLine("현금영수증", JoinCard(d.IssuerName, d.MaskedCardNo));
        }
        else
        {
            b.LabeledLine("카드", JoinCard(d.IssuerName, d.MaskedCardNo))
                .LabeledLine("할부", FormatInstallment(d.Installment));
        }
        if (!string.IsNullOrWhiteSpace(d.PrintMessage))
        {
            b.Line(null);
            b.Line(d.PrintMessage);
        }

        b.Line(null);
        b.Cut();
        return b.Build();
    }

    // payinfo = "금액^…^항목명" 조각을 @로 이은 것(빈 조각은 건너뜀) → 항목명과 금액.
    private static void AppendPayItems(EscPosBuilder b, string payInfo)
    {
        if (string.IsNullOrWhiteSpace(payInfo))
        {
            return;
        }
        // RemoveEmptyEntries drops the pieces from doubled or trailing '@', so a string of only
        // '@' yields no items and no divider.
        var items = payInfo.Split('@', StringSplitOptions.RemoveEmptyEntries);
        if (items.Length == 0)
        {
            return;
        }
        b.Divider();
        foreach (var raw in items)
        {
            var cols = raw.Split('^');
            // A piece is printed only when it has exactly three '^'-separated columns; anything
            // else is skipped without output. For example, "30,000^x^국어" prints 국어 with 30000.
            if (cols.Length == 3)
            {
                b.AmountLine(cols[2], ParseAmount(cols[0]));
            }
        }
    }

    /// <summary>
    /// Commas are removed before parsing, so "1,200" gives 1200. Text that still does not parse as
    /// an integer gives 0.
    /// </summary>
    private static long ParseAmount(string s)
        => long.TryParse((s ?? "").Replace(",", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    // 승인일시 표시: yyMMddHHmmss·yyMMdd는 보기 좋게 바꾸고, 모르는 형식은 원문 그대로. 비어 있으면 null.
    internal static string FormatApprovedAt(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var v = raw.Trim();
        // A 12-character value must parse exactly as yyMMddHHmmss. Otherwise, for example with an
        // invalid month, it skips the 6-character branch and is returned unchanged.
        if (v.Length == 12 &&
            DateTime.TryParseExact(v, "yyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        if (v.Length == 6 &&
            DateTime.TryParseExact(v, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return v; // 모르는 형식은 원문 그대로.
    }

    // 빈 값은 생략, "00"은 일시불, 그 외는 앞의 0을 떼고 개월 수로.
    private static string FormatInstallment(string raw)
    {
        var v = raw?.Trim();
        // For example, "03" becomes "3개월" and "12" becomes "12개월". Null or blank becomes null, so
        // the caller receives no text.
        return v switch
        {
            null or "" => null,
            "00" => "일시불",
            _ => v!.TrimStart('0') + "개월",
        };
    }

    private static string JoinCard(string issuer, string masked)
    {
        // Trims both parts and drops the blank ones. If only the masked number is present, it is
        // returned alone, and if both are blank the result is null.
        var parts = new[] { issuer?.Trim(), masked?.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        return parts.Length == 0 ? null : string.Join(" ", parts);
    }
}
