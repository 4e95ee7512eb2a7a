/*
 * Checks how terminal requests are framed and laid out, and how reply slots are parsed. Body
 * unwraps a frame: it asserts STX, ETX and, when asked, the LRC marker and value, then decodes the
 * bytes between them. Fields builds the expected text with every field followed by FS, so whole
 * layouts compare as one string.
 */
using System.Text;
using DorvoNex.Vpos.Core;
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNexVpos.Tests.Core;

public class CatFrameTests
{
    private const char FS = (char)0x1C;

    private static string Body(byte[] frame, bool lrc)
    {
        Assert.Equal(CatProtocol.STX, frame[0]);
        // With an LRC the frame ends in ETX, marker and LRC, so ETX sits third from the end.
        // Without one, ETX is the last byte.
        var etx = lrc ? frame.Length - 3 : frame.Length - 1;
        Assert.Equal(CatProtocol.ETX, frame[etx]);
        if (lrc)
        {
            Assert.Equal(CatProtocol.LrcMarker, frame[^2]);
            // ComputeLrc is handed the span from STX through ETX. The hand-built frame below shows
            // that STX itself is not folded into the result.
            Assert.Equal(CatProtocol.ComputeLrc(frame.AsSpan(0, etx + 1)), frame[^1]);
        }
        return KoreanText.GetString(frame.AsSpan(1, etx - 1));
    }

    private static string Fields(params string[] f) => string.Join(FS, f) + FS;

    [Fact]
    public void Requests_put_their_fields_in_terminal_order()
    {
        // At a 10 percent rate, 110000 carries 10000 VAT, and the ten-digit multi-business CatId
        // is sent with a DJ prefix.
        Assert.Equal(Fields("D1", "", "", "03", "", "110000", "110000", "10000", "", "DJ1234567890", "", "", "", "", "02"),
            Body(CatRequest.CreditApproval("110000", "03", multiBizCatId: "1234567890", tax: TaxRules.Split(110000, 10)), lrc: true));
        Assert.Equal(Fields("D2", "", "", "00", "", "", "5000", "30000001", "261215", "", "", "", "", "", "02"),
            Body(CatRequest.CreditCancel("5000", "30000001", "261215", appendLrc: false), lrc: false));
        // Some cash-approval fields are sent as fixed runs of spaces instead of empty.
        Assert.Equal(Fields("D3", "01", "@", "01012345678", "", "", "7000", " ", "      ", "            ", ""),
            Body(CatRequest.CashApproval("7000", TaxpointType.Consumer, "01012345678"), lrc: true));
        Assert.Equal(Fields("D4", "02", "@", "1234567890", "7000", "", "7000", "", "261215", "30000002", ""),
            Body(CatRequest.CashCancel("7000", "30000002", "261215", CashCancelReason.AskOnTerminal,
                TaxpointType.Business, "1234567890", tax: TaxRules.Split(7000, 0)), lrc: true));
        Assert.Equal(Fields("D5"), Body(CatRequest.StatusCheck(), lrc: false));
    }

    [Fact]
    public void Frames_carry_korean_text_in_euc_kr_and_an_lrc_over_data_and_etx()
    {
        var frame = CatProtocol.Frame(KoreanText.GetBytes("한"), appendLrc: true);
        // The Hangul syllable encodes to two EUC-KR bytes, and the LRC is the XOR of those two
        // bytes and ETX.
        Assert.Equal(new byte[] { 0x02, 0xC7, 0xD1, 0x03, 0x17, 0xC7 ^ 0xD1 ^ 0x03 }, frame);
        // Hangul counts as two display cells and ASCII as one: 2 + 2 + 1 = 5.
        Assert.Equal(5, KoreanText.DisplayWidth("카드a"));
    }

    [Fact]
    public void Requests_leave_out_the_pay_version_when_none_is_given_and_refuse_a_bad_catid()
    {
        var body = Body(CatRequest.CreditApproval("1000", payVersion: null, appendLrc: false), false);
        // With no pay version the last field is empty. Eleven fields, each ending in FS, split
        // into twelve parts.
        Assert.EndsWith(FS + "" + FS, body);
        Assert.Equal(12, body.Split(FS).Length);
        // A five-digit CatId throws ArgumentException, while the ten-digit one above is accepted.
        Assert.Throws<ArgumentException>(() => CatRequest.CreditApproval("1000", multiBizCatId: "12345"));
        Assert.Contains(FS + "1" + FS, Body(CatRequest.CashCancel("1", "2", "3", CashCancelReason.Transaction), true));
    }

    private static byte[] Reply(params string[] slots)
    {
        // A reply starts with 0x06, the ASCII ACK, before STX. It ends with ETX, the 0x17 marker
        // and a 0x00 LRC byte, which Parse still accepts.
        var bytes = new List<byte> { 0x06, 0x02 };
        bytes.AddRange(KoreanText.GetBytes(string.Join(FS, slots) + FS));
        bytes.AddRange([0x03, 0x17, 0x00]);
        return bytes.ToArray();
    }

    [Fact]
    public void Card_reply_fields_are_read_from_their_slots()
    {
        var r = CatResponse.Parse(Reply("D1", "A", "정상승인", "", "261215093000", "50000", "4545", "30000001",
            "01", "02", "국민카드", "비씨", "M1", "5409-12**", "03", "SER1", "1234567890", "", "감사합니다", "", "", "신용"))!;
        Assert.True(r.IsApproved);
        Assert.Equal(("국민카드", "5409-12**", "03", "1234567890", "감사합니다", "신용"),
            (r.IssuerName, r.MaskedCardNo, r.Installment, r.ApprovalCatId, r.PrintMessage, r.CardKind));
        // On this layout the third slot is also read as CardlessCancelNo.
        Assert.Equal("정상승인", r.CardlessCancelNo);
        Assert.Equal(22, r.SlotCount);
        var result = new CatResult(CatStatus.Ok, r, [], r.Raw);
        // The same approved reply counts against the response codes for credit approval but not
        // for cash approval.
        Assert.True(result.IsApproved(CatService.ResponsesFor(CatService.CreditApproval)));
        Assert.False(result.IsApproved(CatService.ResponsesFor(CatService.CashApproval)));
    }

    [Fact]
    public void PayPro_and_cash_replies_use_their_own_layouts()
    {
        var payPro = CatResponse.Parse(Reply("F3", "A", "", "", "261215093000", "9000", "818", "77",
            "", "", "", "", "", "", "", "06", "SER9", "9876543210", "SIGN", "", "", "K1", "카카오페이", "간편", "출력"))!;
        Assert.Equal(("06", "SER9", "9876543210", "카카오페이", "간편", "출력"),
            (payPro.Installment, payPro.TerminalSerial, payPro.ApprovalCatId, payPro.EasyPayName, payPro.PayProType, payPro.PrintMessage));
        // An F3 reply is accepted among the responses for D1.
        Assert.True(new CatResult(CatStatus.Ok, payPro, [], []).IsApproved(CatService.ResponsesFor("D1")));

        var cash = CatResponse.Parse(Reply("D4", "A", "", "", "261215", "7000", "636", "88", "국세청", "02", "123****890", "SER2", "1234567890", "현금"))!;
        // The D4 layout names receipt type 02 as business expense proof and has no installment
        // slot.
        Assert.Equal(("국세청", "02", "사업자(지출증빙)", "123****890", "1234567890", "현금", ""),
            (cash.IssuerName, cash.CashReceiptType, cash.CashReceiptTypeName, cash.MaskedCardNo, cash.ApprovalCatId, cash.PrintMessage, cash.Installment));
    }

    [Fact]
    public void Parse_needs_stx_and_etx_and_a_result_without_a_reply_is_not_approved()
    {
        // Parse returns null when no STX follows the ACK, and also when no ETX closes the frame.
        Assert.Null(CatResponse.Parse(new byte[] { 0x06, 0x41 }));
        Assert.Null(CatResponse.Parse(new byte[] { 0x02, 0x41, 0x1C }));
        // A result code other than A is not approved, slots past the end read as empty strings,
        // and a timeout with no reply is not approved.
        var refused = CatResponse.Parse(Reply("D1", "X", "한도 초과"))!;
        Assert.False(refused.IsApproved);
        Assert.Equal("", refused.CardlessCancelNo);
        Assert.Equal("", refused.Slot(40));
        Assert.False(new CatResult(CatStatus.AckTimeout, null, [], []).IsApproved("D1"));
    }
}
