/*
 * Pins pure rules for pay items, the payment gate, memo fields, outbox outcomes, reconnect delays,
 * student search and history cancels. Each assert pairs an input with its expected output, and no
 * I/O is involved.
 */
using DorvoNex.Vpos.Core.Billing;
using Row = DorvoNex.Vpos.Core.Billing.PayRules.PayRowInput;

namespace DorvoNexVpos.Tests.Core;

public class BillingRulesTests
{
    [Fact]
    public void Pay_items_are_classified_and_only_what_remains_is_payable()
    {
        // Classify depends on both numbers. A zero second value with a positive first is Paid. A
        // negative second with a zero first is Discount. A positive second with a zero first, or a
        // negative second with a positive first, is NoRemain. Both positive is Normal.
        Assert.Equal(PayItemState.Paid, PayRules.Classify(50000, 0));
        Assert.Equal(PayItemState.Discount, PayRules.Classify(0, -5000));
        Assert.Equal(PayItemState.NoRemain, PayRules.Classify(0, 5000));
        Assert.Equal(PayItemState.NoRemain, PayRules.Classify(50000, -100));
        Assert.Equal(PayItemState.Normal, PayRules.Classify(50000, 20000));
        // For a Normal item the third value is held between zero and the second, so 99999 gives
        // 20000 and -5 gives 0. A Discount pays its negative value unless discountPayable is
        // false, and a Paid item pays nothing.
        Assert.Equal(20000, PayRules.PayableAmount(PayItemState.Normal, 20000, 99999));
        Assert.Equal(0, PayRules.PayableAmount(PayItemState.Normal, 20000, -5));
        Assert.Equal(-5000, PayRules.PayableAmount(PayItemState.Discount, -5000, 0));
        Assert.Equal(0, PayRules.PayableAmount(PayItemState.Discount, -5000, 0, discountPayable: false));
        Assert.Equal(0, PayRules.PayableAmount(PayItemState.Paid, 0, 100));
        // The expected total 14900 is 20000 - 5000 - 100, so the (0, 300) and (1, 0) rows add
        // nothing to it.
        Assert.Equal(14900, PayRules.BillRemains([new(50000, 20000), new(0, -5000), new(50000, -100), new(0, 300), new(1, 0)]));
        Assert.Equal("이미 납부가 끝나 금액을 고칠 수 없어요.", PayRules.LockReason(PayItemState.Paid, onAmount: true));
        Assert.Equal("", PayRules.LockReason(PayItemState.Normal));
    }

    [Fact]
    public void The_gate_lets_a_payment_within_the_remains_through_and_says_why_it_refuses()
    {
        // These rows leave 90000 to pay: 100000 remaining less a 10000 discount. Gate returns
        // whether to allow the payment and a reason, and it refuses empty rows with no reason.
        Row[] rows = [new(100000, 100000), new(0, -10000)];
        Assert.Equal((true, ""), PayRules.Gate(rows, 90000));
        Assert.Equal((false, ""), PayRules.Gate([], 1000));
        // Asking 120000 against the 90000 left gives a reason that names both amounts and the
        // 30000 excess.
        Assert.Equal("선택한 120,000원은 남은 미납액 90,000원보다 30,000원 많아요. 결제금액을 줄여 주세요.", PayRules.Gate(rows, 120000).Item2);
        // With the discount applied, a payment of 0 totals 0, so Gate asks for at least 1. When
        // discounts can't be sent, a different reason is given.
        Assert.Equal("할인 -10,000원이 반영돼 지금 합계가 0원이에요. 결제금액이 1원 이상이 되게 올려 주세요.", PayRules.Gate(rows, 0).Item2);
        Assert.StartsWith("이 서버는 할인 -10,000원을 함께 보낼 수 없어요.", PayRules.Gate(rows, 0, discountPayable: false).Item2);
        // These cover a zero amount on a payable row, a row with nothing remaining, a (0, 500) row
        // that reports its 500 unpaid, and a discount that cancels the whole remainder when
        // discounts can't be sent.
        Assert.Equal("결제할 항목과 금액을 선택해 주세요.", PayRules.Gate([new(1000, 1000)], 0).Item2);
        Assert.Equal("결제할 항목이 남아 있지 않아요.", PayRules.Gate([new(1000, 0)], 100).Item2);
        Assert.Contains("미납 500원이 남아 있어요", PayRules.Gate([new(0, 500)], 100).Item2);
        Assert.Contains("할인을 뺀 남은 미납이 0원", PayRules.Gate([new(10000, 10000), new(0, -10000)], 100, discountPayable: false).Item2);
    }

    [Fact]
    public void Memos_are_cut_to_their_byte_budgets_and_phones_formatted()
    {
        // NameToSave trims and then cuts to a byte budget. Ten Hangul syllables fit but an
        // eleventh does not, and the emoji after "a" plus nine syllables is dropped whole.
        Assert.Equal("가나다라마바사아자차", MemoRules.NameToSave("  가나다라마바사아자차카  "));
        Assert.True(MemoRules.ExceedsNameBudget("가나다라마바사아자차카"));
        Assert.False(MemoRules.ExceedsCommentBudget(new string('a', 1000)));
        Assert.Equal("a" + new string('가', 9), MemoRules.NameToSave("a" + new string('가', 9) + "😀"));
        // Eleven digits are formatted 3-4-4 and ten digits 3-3-4, while a number starting 02 is
        // saved as empty.
        Assert.Equal("010-1234-5678", MemoRules.PhoneToSave("01012345678"));
        Assert.Equal("011-123-4567", MemoRules.FormatPhone("0111234567"));
        Assert.Equal("", MemoRules.PhoneToSave("02-123-4567"));
        Assert.Equal("010", MemoRules.PrefillPhone(""));
        // Digits past the eleventh are dropped before formatting, and a bare 010 still counts as
        // an empty phone for IsEmpty.
        Assert.Equal("010-1111-2222", MemoRules.PrefillPhone("010 1111 2222 33"));
        Assert.True(MemoRules.IsEmpty(" ", "010", ""));
        Assert.False(MemoRules.IsEmpty("", "", "메모"));
        Assert.Equal("김하늘 · 010-1234-5678", MemoRules.WhoLine(" 김하늘 ", "010-1234-5678"));
    }

    [Fact]
    public void Outbox_sends_keeps_or_burns_by_result()
    {
        // Each OutboxOutcome pair follows from the success flag, status code, result code and
        // fourth number. Code 0000, code 9002, any other code, a 500, a 404 and a status of 0 each
        // give the pair shown.
        Assert.Equal(new OutboxOutcome(true, false), OutboxRules.MemoOutcome(true, 200, "0000", 1));
        Assert.Equal(new OutboxOutcome(false, false), OutboxRules.MemoOutcome(true, 200, "9002", 50));
        Assert.Equal(new OutboxOutcome(false, true), OutboxRules.MemoOutcome(true, 200, "1234", 3));
        Assert.Equal(new OutboxOutcome(true, true), OutboxRules.MemoOutcome(false, 500, null, 10));
        Assert.Equal(new OutboxOutcome(true, false), OutboxRules.MemoOutcome(false, 404, null, 1));
        Assert.Equal(new OutboxOutcome(false, false), OutboxRules.MemoOutcome(false, 0, null, 99));
        Assert.Equal(new OutboxOutcome(true, true), OutboxRules.LedgerOutcome(true, " 9000 "));
        Assert.Equal(new OutboxOutcome(false, true), OutboxRules.LedgerOutcome(true, "1000"));
        Assert.Equal(new OutboxOutcome(false, true), OutboxRules.LedgerOutcome(false, "0000"));
    }

    [Fact]
    public void Reconnects_back_off_to_a_cap()
    {
        // Attempts 0 and 1 both wait 2 seconds. The delay then doubles each attempt until 64 would
        // exceed the 60-second cap.
        Assert.Equal(new[] { 2, 2, 4, 8, 16, 32, 60, 60 }, new[] { 0, 1, 2, 3, 4, 5, 6, 100 }.Select(ReconnectRules.RestoreDelaySeconds));
        // A reset or a zero backoff starts at 1 second. Otherwise the backoff doubles, so 32 would
        // become 64 and is capped at 60.
        Assert.Equal(TimeSpan.FromSeconds(1), ReconnectRules.NextHubBackoff(TimeSpan.FromSeconds(30), reset: true));
        Assert.Equal(TimeSpan.FromSeconds(1), ReconnectRules.NextHubBackoff(TimeSpan.Zero, reset: false));
        Assert.Equal(TimeSpan.FromSeconds(16), ReconnectRules.NextHubBackoff(TimeSpan.FromSeconds(8), reset: false));
        Assert.Equal(TimeSpan.FromSeconds(60), ReconnectRules.NextHubBackoff(TimeSpan.FromSeconds(32), reset: false));
    }

    [Fact]
    public void Searches_need_two_characters_or_hangul_and_cancels_need_an_open_approval()
    {
        // Text is trimmed first. A single Hangul letter is enough and a single Latin letter is
        // not, and null gives false rather than an exception.
        Assert.True(StudentSearchRules.IsSearchable(" ㄱ "));
        Assert.True(StudentSearchRules.IsSearchable("ab"));
        Assert.False(StudentSearchRules.IsSearchable(" a "));
        Assert.False(StudentSearchRules.IsSearchable(null!));
        // CanCancelRow allows a cancel only when the first flag is false and the last is true.
        Assert.True(HistoryCancelRules.CanCancelRow(false, "1", true));
        Assert.False(HistoryCancelRules.CanCancelRow(false, "1", false));
        Assert.False(HistoryCancelRules.CanCancelRow(true, "1", true));
        // With no date, a third value of 1000 allows the fallback cancel and 1825 does not. A set
        // date or an empty second value refuses it.
        Assert.True(HistoryCancelRules.FallbackDirectCanCancel(null, "1", "1000"));
        Assert.False(HistoryCancelRules.FallbackDirectCanCancel(null, "1", "1825"));
        Assert.False(HistoryCancelRules.FallbackDirectCanCancel(DateTime.Now, "1", null!));
        Assert.False(HistoryCancelRules.FallbackDirectCanCancel(null, "", null!));
    }
}
