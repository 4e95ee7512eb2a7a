namespace DorvoNex.Vpos.Core.Cat;

/// <summary>Captures the outcome of a single CAT transaction, whether or not the terminal responded.</summary>
public sealed record CatResult(
    CatStatus Status,
    CatResponse? Response,
    byte[] SentFrame,
    byte[] ReceivedBytes,
    string? Detail = null)
{
    /// <summary>True only when the terminal answered and the exchange completed with status <c>Ok</c>.</summary>
    public bool IsOk => Status == CatStatus.Ok && Response is not null;

    /// <summary>True when the terminal approved the transaction and the response matches the expected service codes.</summary>
    public bool IsApproved(params string[] expectedServiceCodes) =>
        IsOk && Response!.IsApproved && Response.Matches(expectedServiceCodes);
}

/// <summary>Configuration for serial port CAT communication.</summary>
public sealed record SerialCatOptions
{
    /// <summary>COM port name such as <c>COM5</c> or <c>/dev/ttyUSB0</c>.</summary>
    public required string PortName { get; init; }

    /// <summary>Baud rate. Defaults to 115 200 bps.</summary>
    public int BaudRate { get; init; } = 115_200;

    /// <summary>How long to wait for the terminal's ACK (<c>!</c>) after sending a request.</summary>
    public TimeSpan AckTimeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Delay before closing the port after the terminal's final response.
    /// Gives proxy bridges (telnet clients) time to flush their transmit buffer.
    /// </summary>
    public TimeSpan PortCloseDelay { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Delay after opening the port before the first write (USB adapter warm-up).</summary>
    public TimeSpan OpenSettleDelay { get; init; } = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// How long the terminal has, after an abort has sent EOT, to confirm it before the exchange
    /// ends as <see cref="CatStatus.PosAborted"/>.
    /// </summary>
    public TimeSpan AbortGrace { get; init; } = TimeSpan.FromMilliseconds(1500);
}
