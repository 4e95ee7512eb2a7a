/*
 * Sends request frames to a card terminal over a serial port and reads back its reply, with one
 * request at a time. A single-slot gate serializes callers, and HoldAsync lets one caller run
 * several sends and writes under one hold. Each exchange opens the port anew, writes the frame,
 * waits for the first reply byte (ACK, NAK or EOT), then collects bytes up to ETX, hands them to
 * CatResponse.Parse and answers with ACKs. Caller cancellation becomes an EOT to the terminal,
 * followed by a short grace read.
 */
using System.IO.Ports;

namespace DorvoNex.Vpos.Core.Cat;

public sealed class SerialCatTerminal : ICatTerminal
{
    private const byte Etx = 0x03;
    private const byte Eot = 0x04;
    private const byte Ack = 0x06;
    private const byte Nak = 0x15;

    private readonly SemaphoreSlim _gate = new(1, 1);

    // True inside HoldAsync's sequence, whose sends and writes pass the gate that it already holds.
    private readonly AsyncLocal<bool> _holding = new();

    public SerialCatTerminal(SerialCatOptions options)
    {
        Options = options;
    }

    public SerialCatOptions Options { get; }

    /// <summary>
    /// The gate has one slot, so a count of zero means some request or held sequence owns the port
    /// right now.
    /// </summary>
    public bool IsBusy => _gate.CurrentCount == 0;

    /// <summary>
    /// Runs a caller's sequence of sends and writes (an approval and its receipt) under one hold of
    /// the gate, so that no other request comes between them.
    /// </summary>
    public async Task<T> HoldAsync<T>(Func<Task<T>> sequence)
    {
        // No ConfigureAwait(false): the sequence goes on in the caller's context.
        await _gate.WaitAsync();
        try
        {
            // Changes to an AsyncLocal inside an async method do not flow back to its caller, so
            // the flag lasts only for this sequence and needs no reset.
            _holding.Value = true;
            return await sequence();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CatResult> SendAsync(byte[] frame, TimeSpan responseTimeout, CancellationToken ct = default)
    {
        var held = _holding.Value;
        // SemaphoreSlim is not reentrant: inside HoldAsync a second wait would block forever. The
        // wait sits before the try, so a cancelled wait throws to the caller without releasing a
        // slot it never took.
        if (!held) await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Serial reads block, so the exchange runs on a pool thread. A token already cancelled
            // makes Task.Run throw, which ends as Cancelled below.
            return await Task.Run(() => SendCore(frame, responseTimeout, ct), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new CatResult(CatStatus.Cancelled, null, frame, Array.Empty<byte>(), "호출자 취소");
        }
        finally
        {
            if (!held) _gate.Release();
        }
    }

    // 원본 바이트를 그대로 보낸다 — 응답은 읽지 않는다.
    public async Task<CatStatus> WriteRawAsync(byte[] bytes, CancellationToken ct = default)
    {
        var held = _holding.Value;
        if (!held) await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                SerialPort? sp;
                try { sp = Open(); }
                catch (Exception) { return CatStatus.PortOpenError; }

                try
                {
                    // The port is opened per call and closed in the finally, so nothing stays open
                    // between requests.
                    Thread.Sleep(Options.OpenSettleDelay);
                    sp.Write(bytes, 0, bytes.Length);
                    Thread.Sleep(Options.PortCloseDelay);
                    return CatStatus.Ok;
                }
                finally
                {
                    Close(sp);
                }
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return CatStatus.Cancelled;
        }
        finally
        {
            if (!held) _gate.Release();
        }
    }

    private CatResult SendCore(byte[] frame, TimeSpan responseTimeout, CancellationToken ct)
    {
        SerialPort sp;
        try
        {
            sp = Open();
        }
        catch (Exception ex)
        {
            return new CatResult(CatStatus.PortOpenError, null, frame, Array.Empty<byte>(), ex.Message);
        }

        try
        {
            Thread.Sleep(Options.OpenSettleDelay);
            // Stale bytes from an earlier exchange are dropped so that the first byte read answers
            // this frame.
            sp.DiscardInBuffer();
            sp.Write(frame, 0, frame.Length);

            // ACK 대기. 호출자가 취소하면 EOT 를 보내 단말의 거래를 끝낸다.
            var deadline = DateTime.UtcNow + Options.AckTimeout;
            var ackByte = ReadByteUntil(sp, deadline, ct);
            // ReadByteUntil also returns null on cancellation, so cancellation is checked first to
            // tell an abort apart from a silent terminal.
            if (ct.IsCancellationRequested)
            {
                WriteEot(sp);
                Drain(sp, Options.AbortGrace);
                return new CatResult(CatStatus.PosAborted, null, frame, Array.Empty<byte>(),
                    "이쪽에서 거래를 중단했습니다(EOT 전송).");
            }
            if (ackByte is null)
            {
                return new CatResult(CatStatus.AckTimeout, null, frame, Array.Empty<byte>(),
                    "ACK 없음 — 단말이 직전 화면에 붙잡혀 있을 수 있습니다. 단말 화면을 비운 뒤 다시 시도하세요.");
            }
            if (ackByte == Nak)
            {
                return new CatResult(CatStatus.Nak, null, frame, new[] { Nak },
                    "NAK — 단말이 전문을 «듣고 거부»했습니다(형식 불일치).");
            }
            if (ackByte == Eot)
            {
                // 단말에서 거래가 종료(취소)되었다.
                return new CatResult(CatStatus.TerminalAborted, null, frame, new[] { Eot },
                    "단말에서 거래가 종료(취소)되었습니다.");
            }

            // ACK 가 아닌 첫 바이트는 응답의 일부로 둔다.
            var buffer = new List<byte>(CatResponse.RecommendedBufferSize);
            // If the terminal skips the ACK and starts its reply at once, for example with STX,
            // that byte is the frame's first byte and must be kept.
            if (ackByte != Ack) buffer.Add((byte)ackByte);
            var receiveDeadline = DateTime.UtcNow + responseTimeout;
            var readCt = ct;
            var abortSent = false;
            while (DateTime.UtcNow < receiveDeadline)
            {
                var next = ReadByteUntil(sp, receiveDeadline, readCt);
                // The EOT is sent only once. After that the loop keeps reading so the terminal's
                // own EOT can be seen.
                if (!abortSent && ct.IsCancellationRequested)
                {
                    // 응답 대기 중 취소 — EOT 를 보내고 유예 시간 동안 단말의 확인을 기다린다.
                    abortSent = true;
                    WriteEot(sp);
                    // The original token stays cancelled, so reading with it would stop at once.
                    // Using None and a new deadline of now plus AbortGrace gives the terminal that
                    // window to confirm.
                    readCt = CancellationToken.None;
                    receiveDeadline = DateTime.UtcNow + Options.AbortGrace;
                    continue;
                }
                if (next is null) break;
                // EOT counts as an abort only before any reply byte. Inside a frame it is stored
                // as data.
                if (next == Eot && buffer.Count == 0)
                {
                    return abortSent
                        ? new CatResult(CatStatus.PosAborted, null, frame, new[] { Eot },
                            "이쪽에서 거래를 중단했습니다(단말이 EOT 로 확인).")
                        : new CatResult(CatStatus.TerminalAborted, null, frame, new[] { Eot },
                            "단말에서 거래가 종료(취소)되었습니다.");
                }
                buffer.Add((byte)next);
                // Reading stops at the first ETX, so any LRC byte after it is never read. Parse
                // needs only STX through ETX.
                if (next == Etx) break;
            }

            if (buffer.Count == 0)
            {
                return abortSent
                    ? new CatResult(CatStatus.PosAborted, null, frame, Array.Empty<byte>(),
                        "이쪽에서 거래를 중단했습니다(EOT 전송).")
                    : new CatResult(CatStatus.ResponseTimeout, null, frame, Array.Empty<byte>(), "응답 전문 없음(타임아웃)");
            }

            var received = buffer.ToArray();
            // Parse returns null when STX or a later ETX is missing, for example when the deadline
            // cut the frame short.
            var parsed = CatResponse.Parse(received);
            if (parsed is null)
            {
                return abortSent
                    ? new CatResult(CatStatus.PosAborted, null, frame, received,
                        "이쪽에서 거래를 중단했습니다(EOT 전송, 불완전한 바이트 수신).")
                    : new CatResult(CatStatus.ResponseTimeout, null, frame, received, "STX/ETX 를 찾지 못함");
            }

            // 응답을 받았음을 ACK 로 알린다.
            try
            {
                // Three ACKs confirm receipt. A write failure is swallowed because the reply is
                // already in hand.
                sp.Write(new[] { Ack, Ack, Ack }, 0, 3);
            }
            catch
            {
                // ACK 쓰기 실패는 무시한다(이미 응답을 받았다).
            }

            Thread.Sleep(Options.PortCloseDelay);
            return new CatResult(CatStatus.Ok, parsed, frame, received, null);
        }
        finally
        {
            Close(sp);
        }
    }

    private SerialPort Open()
    {
        // The port is set to 8 data bits, no parity and one stop bit. The 200 ms read timeout
        // makes each ReadByte return often enough for ReadByteUntil to check its deadline and
        // token, so a wait can overrun its deadline by about that much.
        var sp = new SerialPort(Options.PortName, Options.BaudRate, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 200,
            WriteTimeout = 2000,
        };
        sp.Open();
        return sp;
    }

    private static void Close(SerialPort sp)
    {
        try
        {
            if (sp.IsOpen) sp.Close();
        }
        catch
        {
            // 포트 닫기 실패는 무시한다.
        }
        // Dispose runs even when Close threw, so the handle is released either way.
        sp.Dispose();
    }

    // 마감 시각까지 한 바이트를 읽는다. 읽기 타임아웃은 다시 시도하고, 취소나 마감이면 null.
    private static int? ReadByteUntil(SerialPort sp, DateTime deadline, CancellationToken ct)
    {
        // A read timeout only restarts the loop. Null comes back just on cancellation or when the
        // deadline passes.
        while (DateTime.UtcNow < deadline)
        {
            if (ct.IsCancellationRequested) return null;
            int rb;
            try { rb = sp.ReadByte(); }
            catch (TimeoutException) { continue; }
            return rb;
        }
        return null;
    }

    // EOT 를 보내 거래를 중단한다.
    private static void WriteEot(SerialPort sp)
    {
        try { sp.Write(new[] { Eot }, 0, 1); }
        catch (Exception) { /* 쓰기 실패는 무시한다. */ }
    }

    /// <summary>
    /// The deadline is fixed, and any byte read keeps the loop going, so Drain discards everything
    /// that arrives during the whole window.
    /// </summary>
    private static void Drain(SerialPort sp, TimeSpan window)
    {
        var deadline = DateTime.UtcNow + window;
        while (ReadByteUntil(sp, deadline, CancellationToken.None) is not null)
        {
        }
    }
}
