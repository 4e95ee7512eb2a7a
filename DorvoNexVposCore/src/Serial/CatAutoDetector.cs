using DorvoNex.Vpos.Core.Cat;

namespace DorvoNex.Vpos.Core.Serial;

/// <summary>Sweep 총괄. <c>Found</c> = 유효 응답 포트 전부(포트당 1건). <c>First</c> = 처음 확정된 응답(없으면 null).</summary>
public sealed record CatSweepResult(CatDetectionAttempt? First, IReadOnlyList<CatDetectionAttempt> Found, IReadOnlyList<CatSweepCell> Cells, bool TimedOut);

/// <summary>
/// 카드 단말 포트/보드레이트 자동 탐색기. 포트×보드레이트 후보마다 상태 확인 요청을 보내
/// D5 응답만 유효 처리한다. 취소 시 예외 없이 결과를 반환한다.
/// </summary>
public sealed class CatAutoDetector
{
    /// <summary>
    /// Order sets probe order per port: 115200 is tried first and 19200 last. With the 700 ms
    /// settle delay, a port that never answers costs about 4 × 2 s + 3 × 0.7 s = 10.1 s.
    /// </summary>
    public static readonly int[] DefaultBaudRates = [115200, 9600, 38400, 19200];

    public TimeSpan SettleDelay { get; init; } = TimeSpan.FromMilliseconds(700);
    public TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(2);
    public bool StopAtFirstFound { get; init; } = true;
    public TimeSpan SweepBudget { get; init; } = TimeSpan.FromSeconds(45);
    public int MaxParallelPorts { get; init; } = 8;                              // 동시에 probe하는 포트 수 상한

    /// <summary>테스트 전용: 실 시리얼 probe 대신 주입.</summary>
    public Func<string, int, CancellationToken, Task<CatDetectionAttempt>>? ProbeOverride { get; init; }

    /// <summary>지정 포트/보드레이트로 상태 확인 요청을 1회 보내고 D5 응답이면 <c>Ok</c>로 판정한다.</summary>
    public async Task<CatDetectionAttempt> ProbeAsync(string portName, int baudRate, CancellationToken ct = default)
    {
        var options = new SerialCatOptions { PortName = portName, BaudRate = baudRate, AckTimeout = ProbeTimeout };
        var terminal = new SerialCatTerminal(options);
        CatResult result = await terminal.SendAsync(CatRequest.StatusCheck(), ProbeTimeout, ct).ConfigureAwait(false);
        // Only a D5 reply counts as a match. An Ok transport result with any other reply becomes
        // PortOpenError, so that port is not probed at further rates.
        CatStatus status = result.IsOk && result.Response.Matches(CatService.StatusCheck)
            ? CatStatus.Ok
            : result.Status == CatStatus.Ok ? CatStatus.PortOpenError : result.Status;
        return new CatDetectionAttempt(portName, baudRate, status, result.Detail);
    }

    /// <param name="portNames">null이면 <see cref="SerialPortCatalog.List"/> 순서.</param>
    /// <param name="baudRates">null이면 <see cref="DefaultBaudRates"/>.</param>
    /// <remarks>
    /// 포트별 병렬 probe. 동시에 probe되는 포트 수는 <see cref="MaxParallelPorts"/>로 제한(SemaphoreSlim).
    /// <c>StopAtFirstFound=true</c>이면 첫 Ok 이후 나머지 보드레이트는 건너뛴다.
    /// 포트당 첫 유효 응답에서 그 포트의 sweep은 항상 중단. 전체 상한은 <see cref="SweepBudget"/>.
    /// </remarks>
    public async Task<CatSweepResult> SweepAsync(
        IEnumerable<string>? portNames = null, IEnumerable<int>? baudRates = null,
        IProgress<CatSweepCell>? progress = null, CancellationToken ct = default)
    {
        // Port names are copied once, so the cell indexes and the found array stay fixed for the
        // whole sweep.
        var ports = portNames?.ToArray() ?? SerialPortCatalog.List().Select(p => p.PortName).ToArray();
        var bauds = baudRates?.ToArray() ?? DefaultBaudRates;
        Func<string, int, CancellationToken, Task<CatDetectionAttempt>> probe = ProbeOverride ?? ProbeAsync;
        // Cells are laid out row-major, one row per port: port pi and rate index b sit at pi *
        // bauds.Length + b. With 3 ports and 4 rates there are 12 slots.
        var cells = new CatSweepCell[ports.Length * bauds.Length];
        // Each port writes only its own slot, so no lock is needed. Null means no valid reply.
        var found = new CatDetectionAttempt?[ports.Length];     // 포트별 유효 응답
        // 0 until some port responds Ok. CompareExchange makes exactly one responder the first.
        int firstGate = 0;
        CatDetectionAttempt? first = null;
        // A value below 1 is raised to 1, so a semaphore of zero cannot block every port forever.
        var slots = new SemaphoreSlim(Math.Max(1, MaxParallelPorts));
        // Linked to the caller's token so that both caller cancellation and the budget timeout
        // stop probes, settle delays and semaphore waits.
        var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var bct = budget.Token;
        Task all = Task.WhenAll(Enumerable.Range(0, ports.Length).Select(async pi =>
        {
            // A port still waiting for a slot when the sweep is cancelled gets all its cells
            // marked Skipped.
            try { await slots.WaitAsync(bct).ConfigureAwait(false); }
            catch (OperationCanceledException) { FillSkipped(pi, 0); return; }
            try
            {
                for (int b = 0; b < bauds.Length; b++)
                {
                    if (bct.IsCancellationRequested) { FillSkipped(pi, b); return; }
                    // Another port already responded. The remaining rates here are skipped without
                    // probing.
                    if (StopAtFirstFound && Volatile.Read(ref firstGate) != 0) { FillSkipped(pi, b); return; }
                    Report(pi, b, CatProbeState.Probing);
                    CatDetectionAttempt att;
                    try { att = await probe(ports[pi], bauds[b], bct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { FillSkipped(pi, b); return; }
                    catch (Exception ex) { Report(pi, b, CatProbeState.PortOpenError, ex.Message); FillSkipped(pi, b + 1); return; }
                    if (att.Status == CatStatus.Ok)
                    {
                        // Only the first port to reach here sets the gate. Others still record
                        // their result in found, but with isFirst false.
                        bool isFirst = Interlocked.CompareExchange(ref firstGate, 1, 0) == 0;
                        if (isFirst) first = att;
                        found[pi] = att;
                        Report(pi, b, CatProbeState.Responded, att.Detail, isFirst);
                        // Once a port has a valid reply, its higher-index rates are not tried,
                        // whatever StopAtFirstFound is set to.
                        FillSkipped(pi, b + 1);
                        return;
                    }
                    if (att.Status == CatStatus.Cancelled) { FillSkipped(pi, b); return; }
                    if (att.Status == CatStatus.PortOpenError) { Report(pi, b, CatProbeState.PortOpenError, att.Detail); FillSkipped(pi, b + 1); return; }
                    Report(pi, b, CatProbeState.NoResponse, att.Detail);
                    if (b + 1 < bauds.Length)
                    {
                        // No delay runs after the last rate, so a port's time ends with its last
                        // probe.
                        try { await Task.Delay(SettleDelay, bct).ConfigureAwait(false); }     // 보드레이트 간 취소 가능한 settle 지연
                        catch (OperationCanceledException) { FillSkipped(pi, b + 1); return; }
                    }
                }
            }
            finally { slots.Release(); }
        }));

        void Report(int pi, int bi, CatProbeState st, string? detail = null, bool isFirst = false)
        {
            var c = new CatSweepCell(ports[pi], bauds[bi], st, detail, isFirst);
            // The cell is stored before it is reported, so the final Cells list holds the last
            // state seen by progress.
            cells[pi * bauds.Length + bi] = c;
            progress?.Report(c);
        }
        // 아직 확정되지 않은 셀(미채움/Probing)만 Skipped로 채운다 — 확정된 셀은 덮어쓰지 않음
        void FillSkipped(int pi, int from)
        {
            for (int b = from; b < bauds.Length; b++)
            {
                // Cells already in a final state are kept. Only empty or Probing cells become
                // Skipped.
                var c = cells[pi * bauds.Length + b];
                if (c is null || !IsTerminal(c.State)) Report(pi, b, CatProbeState.Skipped);
            }
        }

        bool timedOut = false;
        var timerCts = new CancellationTokenSource();
        try
        {
            // A separate token is used so this timer can be cancelled when the probes finish
            // first, without cancelling the probes.
            Task timer = Task.Delay(SweepBudget, timerCts.Token);
            Task done = await Task.WhenAny(all, timer).ConfigureAwait(false);
            if (ReferenceEquals(done, all))
            {
                timerCts.Cancel();
                await all.ConfigureAwait(false);
                budget.Dispose();
            }
            else
            {
                // On timeout the probes are cancelled and awaited, so no probe still writes the cells,
                // found or first while the result is read. Any cell still unmarked becomes Skipped.
                budget.Cancel();
                await all.ConfigureAwait(false);
                budget.Dispose();
                timedOut = true;
                for (int pi = 0; pi < ports.Length; pi++) FillSkipped(pi, 0);
            }
            // First can still be null here, either because no port responded or because the budget
            // ran out first.
            CatDetectionAttempt? firstEffective = Volatile.Read(ref first);
            // Found keeps port order, not response order.
            IReadOnlyList<CatDetectionAttempt> foundList = [.. found.Where(f => f is not null)!];
            return new CatSweepResult(firstEffective, foundList, [.. cells.Where(c => c is not null)!], timedOut);
        }
        finally { timerCts?.Dispose(); }
    }

    static bool IsTerminal(CatProbeState s) => s is CatProbeState.Responded or CatProbeState.NoResponse or CatProbeState.PortOpenError or CatProbeState.Skipped;
}
