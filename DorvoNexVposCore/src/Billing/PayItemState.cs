/*
 * The row class that PayRules.Classify derives from bill and unpaid amounts.
 */
namespace DorvoNex.Vpos.Core.Billing;

public enum PayItemState
{
    Paid = 0,
    Discount = 1,
    NoRemain = 2,
    Normal = 3,
}
