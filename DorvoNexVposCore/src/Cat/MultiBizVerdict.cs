/*
 * Comparison result, with a separate value for when none was requested.
 */
namespace DorvoNex.Vpos.Core.Cat;

public enum MultiBizVerdict
{
    NotRequested = 0,
    Match = 1,
    Mismatch = 2,
    Unknown = 3,
}
