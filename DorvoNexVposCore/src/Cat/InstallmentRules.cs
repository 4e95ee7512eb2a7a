using System.Globalization;

namespace DorvoNex.Vpos.Core.Cat;

// 할부개월 필드 규칙: 일시불은 "00", 할부는 두 자리 개월 수.
// 1개월 이하·비어 있음·두 자리를 넘는 값은 일시불 "00" 으로 본다.
public static class InstallmentRules
{
    /// <summary>기록된 할부개월 → 전문에 넣는 두 자리 필드. 숫자만 걸러 해석한다.</summary>
    public static string ToField(string? recorded)
    {
        // Digits are kept from anywhere in the text, so "3개월" gives "03", while "12 months" gives
        // "12" and "123" falls back to "00".
        var digits = new string((recorded ?? "").Where(char.IsDigit).ToArray());
        // Zero and one month are both sent as "00" because a single month counts as paying in
        // full.
        return digits.Length <= 2 && digits.Length > 0
                && int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var months)
                && months > 1
            ? months.ToString("00", CultureInfo.InvariantCulture)
            : "00";
    }
}
