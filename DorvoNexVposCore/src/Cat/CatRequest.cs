using System.Linq;

namespace DorvoNex.Vpos.Core.Cat;

// CAT 요청 전문 생성.
public static class CatRequest
{
    public const string InstallmentNone = "00";
    public const string PayVersionNormal = "00";
    public const string PayVersionIntegrated = "02";

    public static byte[] CreditApproval(string amount, string installment = InstallmentNone,
        string payVersion = PayVersionIntegrated, bool requestSignData = false,
        bool appendLrc = true, string multiBizCatId = null,
        TaxSplit tax = null)
    {
        var cat = MultiBizRules.CatIdField(multiBizCatId);
        // A null tax split falls back to TaxSplit.Terminal, so callers may omit it.
        var o = tax ?? TaxSplit.Terminal; // 미지정이면 TaxSplit.Terminal
        // The field order is fixed by the terminal layout; tax-free, taxable, amount and VAT must
        // stay in this sequence.
        var b = new FieldWriter(CatService.CreditApproval)
            .Add(requestSignData ? "Y" : "").Add("")
            .Add(installment).Add(o.TaxFree).Add(o.Taxable).Add(amount).Add(o.Vat)
            .Add("").Add(cat).Add("");
        AppendPayVersion(b, payVersion);
        return b.Build(appendLrc);
    }

    public static byte[] CreditCancel(string amount, string approvalNo, string approvalDate,
        string installment = InstallmentNone, bool appendLrc = true,
        string payVersion = PayVersionIntegrated, string multiBizCatId = null,
        TaxSplit tax = null)
    {
        var cat = MultiBizRules.CatIdField(multiBizCatId);
        var o = tax ?? TaxSplit.Terminal; // 미지정이면 TaxSplit.Terminal
        var b = new FieldWriter(CatService.CreditCancel)
            .Add("")
            .Add("")
            .Add(installment)
            .Add(o.TaxFree)
            .Add(o.Taxable)
            .Add(amount)
            .Add(approvalNo) // 승인번호
            .Add(approvalDate) // 승인일자
            .Add(cat)
            .Add("");
        AppendPayVersion(b, payVersion);
        return b.Build(appendLrc);
    }

    // 결제버전이 있으면 빈 필드 3개 뒤에 붙인다.
    private static void AppendPayVersion(FieldWriter w, string payVersion)
    {
        if (payVersion == null)
        {
            return;
        }
        // The version goes in after three empty fields; a null payVersion leaves all four out, so
        // the frame ends at the field before.
        w.Add("").Add("").Add("").Add(payVersion);
    }

    // D3(현금영수증 승인): 발행용도 / 신분확인 구분(@) / 확인번호 / 비과세 / 과세 / 승인금액 / 공백1 / 공백6 / 공백12 / 멀티비즈 CAT ID.
    public static byte[] CashApproval(string amount, TaxpointType type = TaxpointType.AskOnTerminal,
        string customerId = null, bool appendLrc = true, string multiBizCatId = null,
        TaxSplit tax = null)
    {
        var cat = MultiBizRules.CatIdField(multiBizCatId);
        var o = tax ?? TaxSplit.Terminal; // 미지정이면 TaxSplit.Terminal
        return new FieldWriter(CatService.CashApproval)
            .Add(TaxpointCode(type))
            .Add("@")
            .Add(customerId ?? "")
            .Add(o.TaxFree)
            .Add(o.Taxable)
            .Add(amount)
            .Add(" ")
            .Add(new string(' ', 6))
            .Add(new string(' ', 12))
            .Add(cat)
            .Build(appendLrc);
    }

    // D4(현금영수증 취소): 발행용도 / 신분확인 구분(@) / 확인번호 / 비과세 / 과세 / 승인금액 / 취소사유 / 원거래 승인일자
    // / 원거래 승인번호 / 멀티비즈 CAT ID.
    public static byte[] CashCancel(string amount, string approvalNo, string approvalDate,
        CashCancelReason reason = CashCancelReason.Transaction,
        TaxpointType type = TaxpointType.AskOnTerminal, string customerId = null, bool appendLrc = true,
        string multiBizCatId = null, TaxSplit tax = null)
    {
        var cat = MultiBizRules.CatIdField(multiBizCatId);
        var o = tax ?? TaxSplit.Terminal; // 미지정이면 TaxSplit.Terminal
        // The cancel reason goes out as the enum's integer value in decimal; AskOnTerminal sends an
        // empty field instead of "0".
        var reasonText = reason == CashCancelReason.AskOnTerminal ? "" : ((int)reason).ToString();
        return new FieldWriter(CatService.CashCancel)
            .Add(TaxpointCode(type))
            .Add("@")
            .Add(customerId ?? "")
            .Add(o.TaxFree)
            .Add(o.Taxable)
            .Add(amount)
            .Add(reasonText) // 취소사유 번호(AskOnTerminal이면 빈값)
            .Add(approvalDate) // 원거래 승인일자
            .Add(approvalNo) // 원거래 승인번호
            .Add(cat)
            .Build(appendLrc);
    }

    // D5 상태조회: 서비스코드만 보낸다(기본은 LRC 없음).
    public static byte[] StatusCheck(bool appendLrc = false)
    {
        return new FieldWriter(CatService.StatusCheck).Build(appendLrc);
    }

    private static string TaxpointCode(TaxpointType t) => t switch
    {
        TaxpointType.Consumer => "01",
        TaxpointType.Business => "02",
        TaxpointType.Voluntary => "03",
        _ => "", // AskOnTerminal: 공백(단말에서 입력 받음)
    };

    // REQ 전문 빌더: 첫 필드 = 서비스코드, 이어 각 INP 필드, 끝에 FS 1개.
    private sealed class FieldWriter
    {
        private readonly System.Collections.Generic.List<byte> _buf;

        public FieldWriter(string serviceCode)
        {
            // Service code and fields are encoded through KoreanText, so field lengths on the wire
            // are byte counts, not character counts.
            _buf = KoreanText.GetBytes(serviceCode).ToList();
        }

        public FieldWriter Add(string value)
        {
            _buf.Add(CatProtocol.FS);
            _buf.AddRange(KoreanText.GetBytes(value));
            return this;
        }

        public byte[] Build(bool appendLrc)
        {
            // Build always ends with one FS after the last field, so a request with no added
            // fields is still the service code followed by FS.
            _buf.Add(CatProtocol.FS);
            return CatProtocol.Frame(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_buf), appendLrc);
        }
    }
}
