/*
 * Pins the pure rules that shape terminal request fields: the tax split, the installment field,
 * multi-business CatIds, cash-receipt numbers and whether a batch may go on.
 */
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNexVpos.Tests.Core;

public class TerminalRulesTests
{
    [Fact]
    public void Tax_is_split_out_of_the_amount_and_cut()
    {
        // VAT is taken out of a tax-inclusive amount and the fraction is dropped. 110000 × 10 /
        // 110 = 10000, and 10001 × 10 / 110 ≈ 909.2 becomes 909. Rate 0 puts the whole amount in
        // the first field.
        Assert.Equal(new TaxSplit("", "110000", "10000"), TaxRules.Split(110000, 10));
        Assert.Equal(new TaxSplit("", "10001", "909"), TaxRules.Split(10001, 10));
        Assert.Equal(new TaxSplit("5000", "", ""), TaxRules.Split(5000, 0));
        // A null rate returns the shared TaxSplit.Terminal instance, and a rate above 100 throws.
        Assert.Same(TaxSplit.Terminal, TaxRules.Split(5000, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => TaxRules.Split(5000, 101));
    }

    [Fact]
    public void Installments_become_two_digit_fields()
    {
        // Results are zero-padded to two digits. Three digits, a lone 1, empty and null all become
        // 00.
        Assert.Equal(new[] { "03", "12", "00", "00", "00", "00" },
            new[] { "3개월", "12 months", "123", "1", "", null }.Select(InstallmentRules.ToField));
    }

    [Fact]
    public void Multi_business_catids_are_checked_against_what_was_asked_and_registered()
    {
        Assert.Equal("DJ1234567890", MultiBizRules.CatIdField("1234567890"));
        Assert.Equal("", MultiBizRules.CatIdField(""));
        // Verify ignores dashes. An empty registered id gives Unknown, and a null request gives
        // NotRequested.
        Assert.Equal(MultiBizVerdict.Match, MultiBizRules.Verify("123-456-7890", "1234567890"));
        Assert.Equal(MultiBizVerdict.Mismatch, MultiBizRules.Verify("1234567890", "1234567891"));
        Assert.Equal(MultiBizVerdict.Unknown, MultiBizRules.Verify("1234567890", ""));
        Assert.Equal(MultiBizVerdict.NotRequested, MultiBizRules.Verify(null, "1234567890"));
        Assert.Equal("1234567890", MultiBizRules.CancelCatId("1234567890", ["123 456 7890"]));
        Assert.Null(MultiBizRules.CancelCatId("1234567890", ["9999999999"]));
        // CatIdToRecord prefers the requested id and falls back to the second value when none was
        // requested.
        Assert.Equal("1234567890", MultiBizRules.CatIdToRecord("1234567890", "x"));
        Assert.Equal("x", MultiBizRules.CatIdToRecord(null, "x"));
        Assert.Null(MultiBizRules.CancelTax(null, 1000));
        // The cancel VAT for 1000 at rate 10 is 1000 × 10 / 110 ≈ 90.9, cut to 90.
        Assert.Equal("90", MultiBizRules.CancelTax(10, 1000)!.Vat);
    }

    [Fact]
    public void Cash_receipt_numbers_are_detected_and_normalised()
    {
        Assert.Equal(TaxpointType.Consumer, CashReceiptRules.Detect("010-1234-5678"));
        Assert.Equal(TaxpointType.Business, CashReceiptRules.Detect("123-45-67890"));
        // A ten-digit number starting 02 counts as a consumer number, but eleven digits starting
        // 02 match no type.
        Assert.Equal(TaxpointType.Consumer, CashReceiptRules.Detect("0212345678"));
        Assert.Null(CashReceiptRules.Detect("02123456789"));
        // Normalize returns success, the digits to send and a message. Empty input is allowed and
        // sends no number.
        Assert.Equal((true, null, ""), CashReceiptRules.Normalize(""));
        Assert.Equal((true, "1234567890123", ""), CashReceiptRules.Normalize("123456-7890123"));
        Assert.Equal((false, null, "휴대폰 번호는 010 포함 10~11자리여야 해요."), CashReceiptRules.Normalize("010123"));
        Assert.False(CashReceiptRules.Normalize("123456789012").ok);
        // A thirteen-digit number is not kept, while a phone number is kept as bare digits.
        Assert.Null(CashReceiptRules.Persistable("1234567890123"));
        Assert.Equal("01012345678", CashReceiptRules.Persistable("010-1234-5678"));
        Assert.Equal(TaxpointType.AskOnTerminal, CashReceiptRules.TaxpointFromCode("04"));
        Assert.Equal("일반영수증", CashReceiptRules.TaxpointName("04"));
    }

    [Fact]
    public void A_batch_goes_on_only_after_an_approval_confirmed_on_its_business()
    {
        // After continues only for an Ok status with the first flag true, the second false and a
        // Match verdict. A Mismatch after approval stops for checking, and a ResponseTimeout
        // without approval stops as unknown.
        Assert.Equal(BatchStep.Continue, BatchRules.After(CatStatus.Ok, true, false, MultiBizVerdict.Match));
        Assert.Equal(BatchStep.StopApprovedCheck, BatchRules.After(CatStatus.Ok, true, false, MultiBizVerdict.Mismatch));
        Assert.Equal(BatchStep.StopNotApproved, BatchRules.After(CatStatus.AckTimeout, false, false, MultiBizVerdict.NotRequested));
        Assert.Equal(BatchStep.StopNotApproved, BatchRules.After(CatStatus.Ok, false, true, MultiBizVerdict.NotRequested));
        Assert.Equal(BatchStep.StopUnknown, BatchRules.After(CatStatus.ResponseTimeout, false, false, MultiBizVerdict.NotRequested));
    }
}
