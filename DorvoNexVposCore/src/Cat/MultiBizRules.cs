namespace DorvoNex.Vpos.Core.Cat;

/// <summary>복수사업자 지원. 10자리 숫자 CATID 면 전문 CATID 필드는 "DJ"+CATID, 빈 값이면 단말 기본 사업자.</summary>
public static class MultiBizRules
{
    public const string Prefix = "DJ";
    public const int CatIdLength = 10;

    /// <summary>CATID 를 정규화 — 숫자만 걸러 10자리면 반환, 아니면 null.</summary>
    public static string? NormalizeCatId(string? raw)
    {
        // Separators such as dashes or spaces are dropped first, so "123-456-7890" normalises to
        // the ten digits.
        var digits = new string((raw ?? "").Where(char.IsAsciiDigit).ToArray());
        return digits.Length == CatIdLength ? digits : null;
    }

    /// <summary>숫자 CATID 를 복수사업자 전문 CATID 필드("DJ"+10자리)로. 빈 값이면 빈 문자열.</summary>
    public static string CatIdField(string catId)
    {
        // An empty CATID means the terminal uses its default business, so no "DJ" prefix is sent.
        if (string.IsNullOrEmpty(catId))
            return "";
        if (catId.Length != CatIdLength || !catId.All(char.IsAsciiDigit))
            throw new ArgumentException($"CATID 는 숫자 {CatIdLength}자리여야 합니다: '{catId}'", nameof(catId));
        return Prefix + catId;
    }

    /// <summary>취소를 보낼 CATID — 원거래 CATID 가 등록된 CATID 중 하나일 때만 정규화해 돌려주고, 아니면 null.</summary>
    public static string? CancelCatId(string? originalCatId, IEnumerable<string> registeredCatIds)
    {
        var id = NormalizeCatId(originalCatId);
        // Registered entries are normalised too, so formatting differences between stored and
        // original CATIDs do not block a match.
        return id is null || !registeredCatIds.Any(r => string.Equals(NormalizeCatId(r), id, StringComparison.Ordinal))
            ? null
            : id;
    }

    /// <summary>거래 기록에 남길 CATID — 응답 CATID 우선, 다음은 요청 CATID, 둘 다 해석 불가면 응답값 원본.</summary>
    public static string? CatIdToRecord(string? requestedCatId, string? approvedCatId) =>
        NormalizeCatId(approvedCatId) ?? NormalizeCatId(requestedCatId) ?? approvedCatId;

    /// <summary>취소 부가세 분리 — 세율이 0..100 이면 TaxRules 로 나누고, 모르거나 범위 밖이면 null.</summary>
    public static TaxSplit? CancelTax(int? requestedTaxRate, long amount) =>
        requestedTaxRate is >= 0 and <= 100 ? TaxRules.Split(amount, requestedTaxRate) : null;

    /// <summary>승인 결과의 CATID 를 요청한 CATID 와 대조한다.</summary>
    public static MultiBizVerdict Verify(string? requestedCatId, string? approvedCatId)
    {
        // With no CATID requested, no comparison is made, even if the terminal returned one.
        if (string.IsNullOrEmpty(requestedCatId))
            return MultiBizVerdict.NotRequested;
        var approved = NormalizeCatId(approvedCatId);
        if (approved == null)
            return MultiBizVerdict.Unknown;
        return string.Equals(approved, NormalizeCatId(requestedCatId), StringComparison.Ordinal)
            ? MultiBizVerdict.Match
            : MultiBizVerdict.Mismatch;
    }
}
