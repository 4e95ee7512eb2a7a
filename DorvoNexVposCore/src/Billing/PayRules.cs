/*
 * Classifies bill rows by their bill and unpaid amounts and works out payable amounts and totals.
 * Gate then uses Classify, BillRemains and MaxReachableTotal to accept or reject a payment total,
 * with a Korean reason when it rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DorvoNex.Vpos.Core.Billing;

public static class PayRules
{
    /// <summary>
    /// The order of checks matters. Zero unpaid is Paid whatever the bill is. A bill under 1 gives
    /// NoRemain when unpaid is positive and Discount when it is negative. Only then does negative
    /// unpaid give NoRemain. For example, bill 0 with unpaid -5000 is Discount.
    /// </summary>
    public static PayItemState Classify(decimal billAmount, decimal unpaidAmount)
    {
        if (unpaidAmount == 0m)
            return PayItemState.Paid;
        if (billAmount < 1m)
            return unpaidAmount > 0m ? PayItemState.NoRemain : PayItemState.Discount;
        if (unpaidAmount < 0m)
            return PayItemState.NoRemain;
        return PayItemState.Normal;
    }

    public static PayItemState Classify(PayRowInput row) => Classify(row.BillAmount, row.UnpaidAmount);

    /// <summary>
    /// Discount rows always have negative unpaid, so they contribute a negative amount. For Normal
    /// rows the typed amount is clamped to the range 0 to unpaid: typed 70000 against unpaid 50000
    /// gives 50000.
    /// </summary>
    public static long PayableAmount(PayItemState state, decimal unpaidAmount, long typedAmount, bool discountPayable = true) =>
        state switch
        {
            PayItemState.Discount => discountPayable ? (long)unpaidAmount : 0L,
            PayItemState.Normal => Math.Clamp(typedAmount, 0L, (long)unpaidAmount),
            _ => 0L
        };

    /// <summary>
    /// Discount and Normal rows add their full unpaid amount. NoRemain rows add only a negative
    /// unpaid amount, never a positive one. Normal 50000 plus Discount -5000 gives 45000.
    /// </summary>
    public static long BillRemains(IEnumerable<PayRowInput> rows)
    {
        long sum = 0L;
        foreach (var row in rows)
        {
            switch (Classify(row))
            {
                case PayItemState.Discount:
                case PayItemState.Normal:
                    sum += (long)row.UnpaidAmount;
                    break;
                case PayItemState.NoRemain:
                    sum += Math.Min(0L, (long)row.UnpaidAmount);
                    break;
            }
        }
        return sum;
    }

    /// <summary>
    /// Unlike BillRemains, this leaves out NoRemain rows entirely, including their negative
    /// amounts.
    /// </summary>
    public static long MaxReachableTotal(IEnumerable<PayRowInput> rows)
    {
        long sum = 0L;
        foreach (var row in rows)
        {
            var s = Classify(row);
            if (s == PayItemState.Discount || s == PayItemState.Normal)
                sum += (long)row.UnpaidAmount;
        }
        return sum;
    }

    /// <summary>
    /// Normal rows get an empty string. onAmount chooses the wording for the amount field over the
    /// wording for the row.
    /// </summary>
    public static string LockReason(PayItemState state, bool onAmount = false, bool discountPayable = true)
    {
        switch (state)
        {
            case PayItemState.Paid:
                return onAmount ? "이미 납부가 끝나 금액을 고칠 수 없어요." : "이미 납부가 끝난 항목이에요";
            case PayItemState.Discount:
                if (!discountPayable)
                    return onAmount ? "이 서버는 할인을 함께 보낼 수 없어요 — 결제금액에서 직접 빼 주세요." : "할인 항목 — 이 서버에서는 함께 보낼 수 없어요(금액에서 직접 빼 주세요)";
                return onAmount ? "할인 금액은 자동으로 반영돼 고칠 수 없어요." : "할인 항목 — 자동으로 반영돼요";
            case PayItemState.NoRemain:
                return onAmount ? "결제할 미납이 남아 있지 않아 금액을 고칠 수 없어요." : "결제할 미납이 남아 있지 않은 항목이에요";
            default:
                return "";
        }
    }

    public static (bool, string) Gate(IEnumerable<PayRowInput> rows, long payTotal, bool discountPayable = true)
    {
        // The rows are materialized once because BillRemains and MaxReachableTotal enumerate them
        // again.
        var list = rows as IReadOnlyList<PayRowInput> ?? rows.ToList();
        if (list.Count == 0)
            return (false, "");

        int normalCount = 0;
        long discount = 0L;
        long unpaidSum = 0L;
        foreach (var row in list)
        {
            // This sum counts every row, including Paid and NoRemain rows. It is read only when
            // there are no Normal rows.
            unpaidSum += (long)row.UnpaidAmount;
            var state = Classify(row);
            if (state == PayItemState.Discount)
                discount += (long)row.UnpaidAmount;
            else if (state == PayItemState.Normal)
                normalCount++;
        }
        var remains = BillRemains(list);

        if (normalCount == 0)
        {
            if (unpaidSum <= 0L)
                return (false, "결제할 항목이 남아 있지 않아요.");
            return (false, "이 화면에서 결제할 수 있는 항목이 없는데 미납 " + Won(unpaidSum) + "이 남아 있어요. 망고에듀 웹에서 확인해 주세요.");
        }

        // Remains already includes the discount. For example, Normal 30000 with Discount -30000
        // gives remains 0, so a discount that cannot be sent blocks payment here.
        var discountBlocked = !discountPayable && discount != 0L;
        if (discountBlocked && remains < 1L)
            return (false, $"이 서버는 할인 {Won(discount)}을 함께 보낼 수 없는데, 할인을 뺀 남은 미납이 {Won(remains)}이에요. 이 화면에서는 결제할 수 없어요.");
        var disclose = discountBlocked
            ? $"이 서버는 할인 {Won(discount)}을 함께 보낼 수 없어요. 할인만큼 뺀 금액을 직접 입력해 주세요(최대 {Won(remains)}). "
            : "";

        // A total that is not positive is always rejected. The message says whether the cause is a
        // discount that cannot be sent, no selection at all, or a discount that pulls the total
        // down.
        if (payTotal <= 0L)
        {
            if (discountBlocked)
                return (false, disclose.TrimEnd());
            if (discount == 0L)
                return (false, "결제할 항목과 금액을 선택해 주세요.");
            if (MaxReachableTotal(list) < 1L)
                return (false, $"할인 {Won(discount)}이 반영된 지금 합계로는 결제할 수 없어요.");
            return (false, $"할인 {Won(discount)}이 반영돼 지금 합계가 {Won(payTotal)}이에요. 결제금액이 1원 이상이 되게 올려 주세요.");
        }
        // Remains 45000 with a total of 50000 produces a message saying the total is 5,000원 too
        // much, with any discount notice in front of it.
        if (payTotal > remains)
            return (false, disclose + $"선택한 {Won(payTotal)}은 남은 미납액 {Won(remains)}보다 {Won(payTotal - remains)} 많아요. 결제금액을 줄여 주세요.");
        return (true, "");
    }

    /// <summary>
    /// The invariant culture keeps the comma grouping fixed, so 1234567 becomes "1,234,567원".
    /// </summary>
    internal static string Won(long v) => v.ToString("#,0", Inv) + "원";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public readonly record struct PayRowInput(decimal BillAmount, decimal UnpaidAmount);
}
