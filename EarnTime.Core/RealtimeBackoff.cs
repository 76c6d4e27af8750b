namespace EarnTime.Core;

/// <summary>
/// Reconnect timing for the manager's socket.
/// </summary>
/// <remarks>
/// A manager that restarts must not be met with every device reconnecting at once, and a device whose network is
/// down must not reconnect in a tight loop. Jitter spreads the instant, and the wait never exceeds the ceiling.
/// </remarks>
public static class RealtimeBackoff
{
    /// <summary>The shortest wait, before any failure.</summary>
    public static readonly TimeSpan Minimum = TimeSpan.FromSeconds(2);

    /// <summary>The longest wait.</summary>
    public static readonly TimeSpan Maximum = TimeSpan.FromMinutes(5);

    /// <summary>How long to wait before the given attempt, where attempt 0 is just after a clean connection.</summary>
    public static TimeSpan Delay(int attempt, double jitter)
    {
        // Capping the exponent keeps Math.Pow finite; 2 s × 2^8 already exceeds the five-minute
        // ceiling.
        int capped = Math.Min(attempt, 12);
        double ceiling = Math.Min(Minimum.TotalSeconds * Math.Pow(2, capped), Maximum.TotalSeconds);
        // The factor ranges from 0.5 to 1.5, so a wait lies between half and one and a half times
        // the ceiling, then is cut to Maximum. Example: attempt 3, jitter 0.25 gives 16 s × 0.75 =
        // 12 s.
        double factor = 0.5 + Math.Clamp(jitter, 0d, 1d);
        return TimeSpan.FromSeconds(Math.Min(ceiling * factor, Maximum.TotalSeconds));
    }
}
