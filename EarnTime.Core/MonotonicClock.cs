using System.Diagnostics;

namespace EarnTime.Core;

/// <summary>
/// Compares the wall clock against a stopwatch started with it, so that a wall clock
/// moved while the agent runs shows up as skew.
/// </summary>
public sealed class MonotonicClock
{
    private readonly DateTimeOffset _startedWallClock;
    private readonly Func<DateTimeOffset> _wallClock;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public MonotonicClock(Func<DateTimeOffset>? wallClock = null)
    {
        _wallClock = wallClock ?? (() => DateTimeOffset.UtcNow);
        _startedWallClock = _wallClock();
    }

    public TimeSpan Elapsed => _stopwatch.Elapsed;

    public TimeSpan ClockSkew()
    {
        // Example: started at 10:00 with 5 minutes elapsed, a wall clock reading 11:05 gives a
        // skew of +1h.
        var expected = _startedWallClock + _stopwatch.Elapsed;
        return _wallClock() - expected;
    }

    public bool ClockLooksTampered(TimeSpan tolerance)
    {
        // Either direction counts, and a skew equal to the tolerance passes.
        return ClockSkew().Duration() > tolerance;
    }
}
