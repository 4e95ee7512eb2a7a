/*
 * Maps the result of sending an outbox item to an OutboxOutcome flag pair, using the parse result,
 * status, result code and attempt count. Memo sends can return either flag combination, while
 * ledger sends always set the second flag.
 */
namespace DorvoNex.Vpos.Core.Billing;

public static class OutboxRules
{
    public const int MemoRetryCap = 10;

    public static OutboxOutcome MemoOutcome(bool jsonOk, int status, string resultCode, int attempts, int cap = MemoRetryCap)
    {
        if (!jsonOk)
        {
            if (status == 404)
                return new OutboxOutcome(true, false);
            if (status == 0)
                return new OutboxOutcome(false, false);
            return new OutboxOutcome(attempts >= cap, true);
        }
        var code = (resultCode ?? "").Trim();
        if (code == "0000" || code == "9000")
            return new OutboxOutcome(true, false);
        if (code == "9002" || code == "9003")
            return new OutboxOutcome(false, false);
        // Any other code gives the same answer as an unexpected status. The first flag turns true
        // only when attempts reach the cap, so with the default cap of 10, attempt 9 gives (false,
        // true) and attempt 10 gives (true, true).
        return new OutboxOutcome(attempts >= cap, true);
    }

    public static OutboxOutcome LedgerOutcome(bool jsonOk, string resultCode)
    {
        if (!jsonOk)
            return new OutboxOutcome(false, true);
        var code = (resultCode ?? "").Trim();
        return new OutboxOutcome(code == "0000" || code == "9000", true);
    }
}
