/*
 * Classifies and validates cash-receipt customer identifiers by their digits only. Digits drops
 * every non-digit character, and Detect, Normalize, IsResidentNo and Persistable all work on that
 * result, so hyphens or spaces never change a length check. The two code switches turn a
 * two-character code into a TaxpointType or a display name.
 */
using System;
using System.Linq;

namespace DorvoNex.Vpos.Core.Cat;

public static class CashReceiptRules
{
    public const int MaxDigits = 13;

    public static string Digits(string raw)
        => new((raw ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Chooses by digit count: 10 digits gives Consumer if the first is '0', else Business; 11
    /// digits gives Consumer only when it starts with "01"; 13 or more gives Consumer; 12 or fewer
    /// than 10 gives null.
    /// </summary>
    public static TaxpointType? Detect(string raw)
    {
        var d = Digits(raw);
        if (d.Length == 10)
        {
            return d[0] == '0' ? TaxpointType.Consumer : TaxpointType.Business;
        }
        if (d.Length == 11)
        {
            return d.StartsWith("01", StringComparison.Ordinal) ? TaxpointType.Consumer : null;
        }
        return d.Length >= MaxDigits ? TaxpointType.Consumer : null;
    }

    /// <summary>
    /// An empty input is accepted with a null id, meaning no identifier. The 13-digit check runs
    /// before the "01" check, so a 13-digit value starting "01" is still accepted.
    /// </summary>
    public static (bool ok, string customerId, string error) Normalize(string raw)
    {
        var d = Digits(raw);
        if (d.Length == 0)
        {
            return (true, null, "");
        }
        if (d.Length == MaxDigits)
        {
            return (true, d, "");
        }
        if (d.StartsWith("01", StringComparison.Ordinal))
        {
            return d.Length is >= 10 and <= 11
                ? (true, d, "")
                : (false, null, "휴대폰 번호는 010 포함 10~11자리여야 해요.");
        }
        return d.Length == 10
            ? (true, d, "")
            : (false, null, "휴대폰(10~11자리)·사업자(10자리)·주민번호(13자리) 형식이 아니에요.");
    }

    public static bool IsResidentNo(string customerId) => Digits(customerId).Length == MaxDigits;

    // 저장용 번호: 숫자만 남기고, 비었거나 13자리를 넘거나 주민번호(13자리)면 저장하지 않는다(null).
    public static string Persistable(string customerId)
    {
        var d = Digits(customerId);
        return d.Length == 0 || d.Length > MaxDigits || IsResidentNo(d) ? null : d;
    }

    /// <summary>
    /// A null, blank or unknown code falls to AskOnTerminal.
    /// </summary>
    public static TaxpointType TaxpointFromCode(string code) => (code ?? "").Trim() switch
    {
        "01" => TaxpointType.Consumer,
        "02" => TaxpointType.Business,
        "03" => TaxpointType.Voluntary,
        _ => TaxpointType.AskOnTerminal,
    };

    // 발행용도 코드 → 표시명. 모르는 코드는 빈 문자열.
    public static string TaxpointName(string code) => (code ?? "").Trim() switch
    {
        "01" => "개인(소득공제)",
        "02" => "사업자(지출증빙)",
        "03" => "자진발급",
        "04" => "일반영수증",
        _ => "",
    };
}
