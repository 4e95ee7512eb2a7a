/*
 * Probe progress states, from pending through response, skip or port failure.
 */
namespace DorvoNex.Vpos.Core.Serial;

public enum CatProbeState
{
    Pending = 0,
    Probing = 1,
    NoResponse = 2,
    Responded = 3,
    Skipped = 4,
    PortOpenError = 5,
}
