/*
 * Cancel reason choices, one of which defers to the terminal.
 */
namespace DorvoNex.Vpos.Core.Cat;

public enum CashCancelReason
{
    AskOnTerminal = 0,
    Transaction = 1,
    ErrorIssue = 2,
    Etc = 3,
}
