using System;
using System.Globalization;

namespace DorvoNex.Vpos.Core.Cat;

/// <summary>
/// 단말은 부가세를 직접 나누지 않는다. 결제금액과 과세율을 받아 POS가 공급가·세액을 계산한다.
/// </summary>
public static class TaxRules
{
    /// <summary>
    /// 과세 결제금액을 공급가액과 세액으로 나눈다.
    /// <para>세액 = 금액 × 율 ÷ (100 + 율), 원 미만은 절삭한다.</para>
    /// <para>예: 110,000원 × 10% = 세액 10,000원.</para>
    /// </summary>
    public static TaxSplit Split(long amount, int? rate)
    {
        // With no rate given, the split is left to the terminal.
        if (!rate.HasValue)
            return TaxSplit.Terminal;
        var r = rate.Value;
        if (r < 0 || r > 100)
            throw new ArgumentOutOfRangeException(nameof(rate), rate, "과세율은 0~100 이다");

        var inv = CultureInfo.InvariantCulture;
        var total = amount.ToString(inv);
        // A zero rate puts the whole amount in the first field and leaves the tax fields empty.
        if (r == 0)
            return new TaxSplit(total, "", "");
        // Tax is cut toward zero by integer division. For example, 110,000 at 10 gives 1,100,000 /
        // 110 = 10,000, and 10,001 at 10 gives 100,010 / 110 = 909.
        var vat = amount * r / (100 + r);
        return new TaxSplit("", total, vat.ToString(inv));
    }
}
