/*
 * Immutable records that pair a serial port name and baud rate with a CAT probe outcome and
 * optional detail text.
 */
using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.Core.Serial;

public sealed record CatDetectionAttempt(
    string PortName,
    int BaudRate,
    CatStatus Status,
    string? Detail);

/// <summary>
/// Detail and IsFirstFound default to null and false, so a cell needs only port, rate and state.
/// </summary>
public sealed record CatSweepCell(
    string PortName,
    int BaudRate,
    CatProbeState State,
    string? Detail = null,
    bool IsFirstFound = false);
