/*
 * Step outcome: continue, or one of three distinct stop kinds.
 */
namespace DorvoNex.Vpos.Core.Cat;

public enum BatchStep
{
    Continue = 0,
    StopApprovedCheck = 1,
    StopNotApproved = 2,
    StopUnknown = 3,
}
