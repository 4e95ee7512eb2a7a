using System;

namespace DorvoNex.Vpos.Core.Billing;

/// <summary>
/// 학생 검색 규칙: 두 글자 이상이거나 한글이 들어 있을 때만 검색한다.
/// </summary>
public static class StudentSearchRules
{
    /// <summary>한글 완성형(가~힣) 또는 호환 자모(ㄱ~ㆎ)인가.</summary>
    public static bool IsHangul(char c) =>
        (c >= '\uAC00' && c <= '\uD7A3') || (c >= '\u3131' && c <= '\u318E');

    public static bool HasHangul(string s)
    {
        if (string.IsNullOrEmpty(s))
            return false;
        foreach (var c in s)
        {
            if (IsHangul(c))
                return true;
        }
        return false;
    }

    public static bool IsSearchable(string keyword)
    {
        // Surrounding spaces do not count toward the two-character minimum.
        var k = (keyword ?? "").Trim();
        if (k.Length == 0)
            return false;
        // A single character is searchable only if it is Hangul, including a lone jamo such as
        // "ㄱ".
        return k.Length >= 2 || HasHangul(k);
    }
}
