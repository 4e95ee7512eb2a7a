namespace DorvoNex.Vpos.Core.Printing;

/// <summary>ESC/POS 명령 열 합성기 — 80mm 열 프린터 영수증용</summary>
public sealed class EscPosBuilder
{
    const byte ESC = 0x1B, LF = 0x0A;

    /// <summary>한 줄 최대 폭(일반 크기)</summary>
    public const int LineWidth = 48;

    /// <summary>금액 정렬 기준 열</summary>
    public const int AmountColumn = 43;

    /// <summary>
    /// Bytes pile up until Build. Nothing is ever cleared, so one builder makes one receipt.
    /// </summary>
    readonly List<byte> _buf = new();

    public EscPosBuilder Raw(params byte[] bytes) { _buf.AddRange(bytes); return this; }

    /// <summary>이하 출력을 2배 크기로</summary>
    public EscPosBuilder DoubleSize() => Raw(ESC, 0x21, 0x30);

    /// <summary>일반 크기로 되돌리기</summary>
    public EscPosBuilder NormalSize() => Raw(ESC, 0x21, 0x00);

    /// <summary>텍스트 한 줄 + 줄바꿈 — 한글 인코딩 바이트</summary>
    public EscPosBuilder Line(string? text = null) { _buf.AddRange(KoreanText.GetBytes(text ?? string.Empty)); _buf.Add(LF); return this; }

    /// <summary>빈 줄 + 구분선(------) + 빈 줄</summary>
    public EscPosBuilder Divider()
    {
        // The divider is 48 dashes, matching LineWidth at normal size. It is surrounded by one
        // line feed before and two after.
        _buf.Add(LF); _buf.AddRange(KoreanText.GetBytes(new string('-', LineWidth))); _buf.Add(LF); _buf.Add(LF);
        return this;
    }

    /// <summary>라벨 + 금액(#,0) 한 줄 — 라벨 표시 폭에 맞춰 금액을 왼쪽 공백으로 채운 뒤 '원' 붙임</summary>
    public EscPosBuilder AmountLine(string label, long amount)
    {
        // Padding is AmountColumn minus the label's display width, floored at 0. For a label 10
        // columns wide, the amount is left-padded to 33 characters. A label 43 or more wide gets
        // no padding.
        var pad = Math.Max(0, AmountColumn - KoreanText.DisplayWidth(label));
        return Line(label + " : " + amount.ToString("#,0").PadLeft(pad) + "원");
    }

    /// <summary>라벨+값 한 줄이지만 값이 빈/공백이면 아무 바이트도 쓰지 않는다(빈 줄도 넣지 않음)</summary>
    public EscPosBuilder LabeledLine(string label, string value)
    {
        // Null, empty or whitespace-only values leave the buffer untouched.
        if (string.IsNullOrWhiteSpace(value)) return this;
        return Line(label + " : " + value);
    }

    /// <summary>ESC i — 용지 절단</summary>
    public EscPosBuilder Cut() => Raw(ESC, 0x69);

    /// <summary>합성 결과 바이트 배열 반환</summary>
    public byte[] Build() => _buf.ToArray();

    /// <summary>디버그용 — 버퍼를 ASCII로 문자열화 (ASCII 밖의 바이트는 대체 문자로 표시)</summary>
    public override string ToString() =>
        System.Text.Encoding.ASCII.GetString(_buf.ToArray());
}
