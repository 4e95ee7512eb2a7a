using System;
using System.Linq;

namespace DorvoNex.Vpos.Core.Billing;

/// <summary>
/// 결제 메모 규칙: 이름·비고의 바이트 폭 자르기, 전화번호 정리.
/// </summary>
public static class MemoRules
{
    public const int MaxNameBytes = 20;
    public const int MaxCommentBytes = 1000;

    /// <summary>ASCII는 1바이트, 그 밖의 글자는 2바이트로 센 전송 폭.</summary>
    public static int ByteLength(string s)
    {
        var n = 0;
        // A null string counts as 0 bytes. Each UTF-16 unit at or above 0x80 counts as 2, so a
        // surrogate pair counts as 4.
        foreach (var ch in s ?? "")
            n += ch < 0x80 ? 1 : 2;
        return n;
    }

    /// <summary>번호에서 숫자만 뽑는다.</summary>
    public static string Digits(string raw) => new((raw ?? "").Where(char.IsDigit).ToArray());

    /// <summary>01로 시작하는 10~11자리 숫자면 그 숫자, 아니면 빈 문자열.</summary>
    public static string PhoneDigits(string raw)
    {
        var d = Digits(raw);
        // For example, "010-1234-5678" gives "01012345678", and "02-123-4567" gives "" because it
        // does not start with 01.
        return d.Length is >= 10 and <= 11 && d.StartsWith("01", StringComparison.Ordinal) ? d : "";
    }

    public static bool IsPhone(string raw) => PhoneDigits(raw).Length > 0;

    /// <summary>숫자를 최대 11자리까지 남겨 10·11자리면 하이픈을 넣는다.</summary>
    public static string FormatPhone(string raw)
    {
        var d = Digits(raw);
        // Digits past the eleventh are dropped before formatting. Any length other than 10 or 11
        // comes back as bare digits.
        if (d.Length > 11) d = d[..11];
        return d.Length switch
        {
            10 => $"{d[..3]}-{d[3..6]}-{d[6..]}",
            11 => $"{d[..3]}-{d[3..7]}-{d[7..]}",
            _ => d
        };
    }

    /// <summary>기존 값이 있으면 다듬어 보여 주고, 없으면 010으로 채운다.</summary>
    public static string PrefillPhone(string existing)
    {
        var d = Digits(existing);
        // An input with no digits at all falls back to the "010" prefix.
        return d.Length > 0 ? FormatPhone(d) : "010";
    }

    /// <summary>번호를 저장한다 — 전화번호 모양이 아니면 빈 값.</summary>
    public static string PhoneToSave(string raw) => IsPhone(raw) ? FormatPhone(raw) : "";

    public static string NameToSave(string raw) => Cut(raw, MaxNameBytes);

    public static string CommentToSave(string raw) => Cut(raw, MaxCommentBytes);

    /// <summary>
    /// The trim matches Cut, so this check and the saved value agree on what counts.
    /// </summary>
    public static bool ExceedsNameBudget(string raw) => ByteLength((raw ?? "").Trim()) > MaxNameBytes;

    public static bool ExceedsCommentBudget(string raw) => ByteLength((raw ?? "").Trim()) > MaxCommentBytes;

    private static string Cut(string raw, int maxBytes)
    {
        // Trimming happens before counting, so leading and trailing spaces never use up the
        // budget.
        var s = (raw ?? "").Trim();
        int total = 0;
        for (int i = 0; i < s.Length; i++)
        {
            // For example, with a limit of 20, ten Hangul syllables fit (20 bytes), and an
            // eleventh is cut off.
            total += s[i] < 0x80 ? 1 : 2;
            // 낮은 대리에서 넘치면 앞의 높은 대리까지 떼어 글자를 반으로 가르지 않는다.
            if (total > maxBytes)
                return s[..(i > 0 && char.IsLowSurrogate(s[i]) ? i - 1 : i)];
        }
        return s;
    }

    /// <summary>
    /// Each field is judged by what would actually be saved, so an invalid phone number alone still
    /// counts as empty.
    /// </summary>
    public static bool IsEmpty(string name, string phone, string comment) =>
        NameToSave(name).Length == 0 && PhoneToSave(phone).Length == 0 && CommentToSave(comment).Length == 0;

    public static string WhoLine(string name, string phone) =>
        string.Join(" · ", new[] { (name ?? "").Trim(), (phone ?? "").Trim() }.Where(s => s.Length > 0));
}
