/*
 * Terminal call status: 1 means success and each negative value is a failure.
 */
namespace DorvoNex.Vpos.Core.Cat;

public enum CatStatus
{
    Ok = 1,
    PortOpenError = -1,
    AckTimeout = -3,
    LrcErrorOrCancelled = -4,
    Nak = -5,
    ResponseTimeout = -6,
    Cancelled = -7,
    TerminalAborted = -8,
    PosAborted = -9,
}
