using System;

namespace DorvoNex.Vpos.Core.Billing;

/// <summary>재연결 규칙: 지수 백오프, 60초 상한.</summary>
public static class ReconnectRules
{
    public const int MaxDelaySeconds = 60;
    public const double Jitter = 0.2;

    /// <summary>다음 재시도까지의 지연(초, 지터 제외).</summary>
    public static int RestoreDelaySeconds(int attempt)
    {
        // Attempts below 1 are treated as the first attempt.
        int n = attempt < 1 ? 1 : attempt;
        // The exponent is capped at 5, so the shift cannot overflow however large the attempt
        // count is.
        int k = Math.Min(n - 1, 5);
        int delay = 2 * (1 << k);                       // 2,4,8,16,32,64
        // Only the sixth and later attempts reach the cap. For example, 64 becomes 60.
        return delay <= MaxDelaySeconds ? delay : MaxDelaySeconds;
    }
    /// <summary>다음 백오프 대기 — 처음일 때(1초) 되돌리거나, 2배로 늘리되 상한(60초)을 넘지 않는다.</summary>
    public static TimeSpan NextHubBackoff(TimeSpan current, bool reset)
    {
        TimeSpan Double(TimeSpan v, TimeSpan max)
        {
            var next = v + v;
            return next > max ? max : next;
        }
        if (reset) return TimeSpan.FromSeconds(1);
        var max = TimeSpan.FromSeconds(MaxDelaySeconds);
        // A zero or negative current value restarts at 1 second, because doubling it would never
        // grow.
        if (current <= TimeSpan.Zero) return TimeSpan.FromSeconds(1);
        // For example, the sequence runs 1, 2, 4, 8, 16, 32, 60, and then stays at 60.
        if (current >= max) return max;
        return Double(current, max);
    }
}
