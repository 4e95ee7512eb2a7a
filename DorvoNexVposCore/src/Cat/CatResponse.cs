using System.Linq;
using System.Text;

namespace DorvoNex.Vpos.Core.Cat;

// 응답 전문 파싱 — STX/ETX 사이를 FS 로 자른다.
public sealed class CatResponse
{
    // 응답 전문 수신 버퍼 권장 크기(바이트).
    public const int RecommendedBufferSize = 8192;

    private const byte Stx = 0x02;
    private const byte Etx = 0x03;
    private const byte Fs = 0x1C;

    private readonly string[] _slots;

    private CatResponse(string[] slots, byte[] raw)
    {
        _slots = slots;
        Raw = raw;
    }

    public byte[] Raw { get; }

    /// <summary>
    /// Any index outside the parsed slots yields an empty string, so callers never get an exception
    /// and the accessors below can read fixed positions on short replies.
    /// </summary>
    public string Slot(int index) => index >= 0 && index < _slots.Length ? _slots[index] : string.Empty;
    public int SlotCount => _slots.Length;

    public string ServiceCode => Slot(0);

    // 현금영수증 응답(D3 승인, D4 취소).
    public bool IsCashService => Matches(CatService.CashApproval, CatService.CashCancel);

    public bool IsPayProService => Matches(CatService.PayProApproval, CatService.PayProCancel);

    // 페이프로 전표의 CATID 칸 — 10자리 숫자인 칸(17, 아니면 16)을 찾는다. 못 찾으면 -1.
    private int PayProCatSlot => IsPayProService
        ? (IsTenDigits(Slot(17)) ? 17 : IsTenDigits(Slot(16)) ? 16 : -1)
        : -1;

    /// <summary>
    /// Uses ASCII digits only, so full-width or other Unicode digits do not count towards the ten.
    /// </summary>
    private static bool IsTenDigits(string s) => s.Length == 10 && s.All(char.IsAsciiDigit);

    // 페이프로 전표 구조 진단 줄: n·CATID 칸·INDEX[13+] 의 길이(길이만).
    public string? PayProLayout => IsPayProService
        ? $"n={_slots.Length} cat={(PayProCatSlot < 0 ? "-" : PayProCatSlot.ToString())} " +
          $"len13+={string.Join<int>(',', _slots.Skip(13).Select(s => s.Length))}"
        : null;

    // 페이프로 꼬리 칸: CATID 칸에서 offset 만큼 떨어진 자리(CATID=0). CATID 를 못 찾으면 빈 값.
    private string PayProTail(int offset)
    {
        // A negative slot means no CATID was found; returning empty here keeps c + offset from
        // reaching Slot with a meaningless index.
        var c = PayProCatSlot;
        return c < 0 ? string.Empty : Slot(c + offset);
    }

    public string RejectCode => Slot(1);
    public bool IsApproved => string.Equals(RejectCode, "A", StringComparison.OrdinalIgnoreCase);
    public string RejectMessage1 => Slot(2);

    // 무카드 승인(D1) 응답에서 INDEX[2] 는 취소번호이다.
    public string CardlessCancelNo =>
        IsApproved && Matches(CatService.CreditApproval) ? Slot(2) : string.Empty;
    public string RejectMessage2 => Slot(3);
    public string ApprovedAt => Slot(4);
    public string TotalAmount => Slot(5);
    public string Vat => Slot(6);
    public string ApprovalNo => Slot(7);
    /// <summary>
    /// Cash receipt replies use a shorter layout: issuer name sits in slot 8, masked number in 10,
    /// serial in 11, CATID in 12 and print message in 13.
    /// </summary>
    public string IssuerCode => IsCashService ? string.Empty : Slot(8);
    public string AcquirerCode => IsCashService ? string.Empty : Slot(9);
    public string IssuerName => IsCashService ? Slot(8) : Slot(10);
    public string AcquirerName => IsCashService ? string.Empty : Slot(11);
    public string MerchantNo => IsCashService ? string.Empty : Slot(12);
    public string MaskedCardNo => IsCashService ? Slot(10) : Slot(13);
    // 현금영수증 전표에는 할부개월 칸이 없다.
    public string Installment => IsCashService ? string.Empty
        : (IsPayProService ? PayProTail(-2) : Slot(14));
    public string TerminalSerial => IsCashService ? Slot(11)
        : (IsPayProService ? PayProTail(-1) : Slot(15));
    public string ApprovalCatId => IsCashService ? Slot(12)
        : (IsPayProService ? PayProTail(0) : Slot(16));
    public string SignData => IsCashService ? string.Empty : (IsPayProService ? PayProTail(1) : Slot(17));
    public string PrintMessage => IsCashService ? Slot(13)
        : (IsPayProService ? PayProTail(7) : Slot(18));

    // 페이프로 전표 추가 항목.
    public string PayProType => IsPayProService ? PayProTail(6) : string.Empty;
    public string CashReceiptType => IsCashService ? Slot(9) : string.Empty;
    public string CashReceiptTypeName => CashReceiptType switch
    {
        "01" => "소비자(소득공제)",
        "02" => "사업자(지출증빙)",
        "03" => "자진발급",
        "04" => "일반영수증",
        _ => string.Empty,
    };

    /// <summary>
    /// On PayPro the easy-pay code and name are read at CATID+4 and CATID+5, not at the fixed slots
    /// 19 and 20.
    /// </summary>
    public string EasyPayCode => IsCashService ? string.Empty : (IsPayProService ? PayProTail(4) : Slot(19));
    public string EasyPayName => IsCashService ? string.Empty : (IsPayProService ? PayProTail(5) : Slot(20));
    public string CardKind => IsCashService || IsPayProService ? string.Empty : Slot(21);

    public bool Matches(params string[] expectedServiceCodes) =>
        expectedServiceCodes.Any(c => string.Equals(ServiceCode, c, StringComparison.OrdinalIgnoreCase));

    // 응답 전문 (STX … ETX [LRC])에서 슬롯을 자른다.
    public static CatResponse? Parse(ReadOnlySpan<byte> received)
    {
        // Bytes before the first STX are skipped, which covers a leading ACK or NAK left in the
        // buffer.
        var stx = received.IndexOf(Stx);
        if (stx < 0)
        {
            return null;
        }

        var rest = received.Slice(stx + 1);
        var etx = rest.IndexOf(Etx);
        if (etx < 0)
        {
            return null;
        }

        var body = rest.Slice(0, etx); // ETX 까지 (LRC 는 제외)
        var slots = new List<string>();
        var start = 0;
        // The loop runs one step past the end so the field after the last FS is also added; "a FS
        // b" gives two slots and an empty body gives one empty slot.
        for (var i = 0; i <= body.Length; i++)
        {
            if (i == body.Length || body[i] == Fs)
            {
                // Empty fields between two FS bytes stay as empty slots, so the positions of later
                // fields do not shift.
                slots.Add(KoreanText.GetString(body.Slice(start, i - start)).Trim());
                start = i + 1;
            }
        }

        // A trailing FS before ETX would leave an empty last slot; only that one is dropped, and
        // slot counts differ by one depending on it.
        if (slots.Count > 0 && slots[^1].Length == 0)
        {
            slots.RemoveAt(slots.Count - 1); // 마지막 빈 슬롯 제거
        }

        // etx counts the bytes between STX and ETX, so Raw runs from STX through ETX inclusive in
        // etx + 2 bytes; for etx=5 that is 7 bytes.
        var raw = received.Slice(stx, etx + 2).ToArray(); // STX … ETX (LRC 제외)
        return new CatResponse(slots.ToArray(), raw);
    }

}
