using System.Diagnostics;

namespace EarnTime.Core;

/// <summary>
/// The latest input activity reported by the session process.
/// </summary>
/// <remarks>
/// Each sample carries the session it was read in, so a sample from a session that is no longer the console
/// session's is never added.
/// </remarks>
public sealed class InteractiveActivity
{
    /// <summary>
    /// The idle a sample may add, counted from the moment it was received.
    /// </summary>
    /// <remarks>
    /// Without this bound a process that stopped reporting would leave its last reading adding idle time forever.
    /// </remarks>
    public static readonly TimeSpan MaximumSampleAge = TimeSpan.FromSeconds(12);

    public const string PipeName = "EarnTime.Activity";

    private readonly Func<TimeSpan> _elapsed;
    private readonly object _gate = new();
    private uint? _sessionId;
    private TimeSpan _received;
    private TimeSpan _idle;

    public InteractiveActivity(Func<TimeSpan>? elapsed = null)
    {
        // Against its own start, not DateTime.UtcNow, which a clock change would move.
        Stopwatch clock = Stopwatch.StartNew();
        _elapsed = elapsed ?? (() => clock.Elapsed);
    }

    /// <summary>
    /// Records the latest reading. It counts only for the session it was taken in.
    /// </summary>
    public void Report(uint verifiedSessionId, uint idleMilliseconds)
    {
        // The session, time and idle value are replaced together under the lock so IdleTime never
        // sees a mix of two samples.
        lock (_gate)
        {
            _sessionId = verifiedSessionId;
            _received = _elapsed();
            _idle = TimeSpan.FromMilliseconds(idleMilliseconds);
        }
    }

    /// <summary>
    /// Interactive idle time as of now. Zero when there is no sample for <paramref name="activeSessionId"/> or it
    /// is too old to trust.
    /// </summary>
    public TimeSpan IdleTime(uint activeSessionId)
    {
        lock (_gate)
        {
            // A negative gap can only come from a clock that ran backwards, which is why it is
            // treated as untrustworthy like a stale one.
            TimeSpan sinceSample = _elapsed() - _received;
            if (_sessionId != activeSessionId || sinceSample < TimeSpan.Zero || sinceSample > MaximumSampleAge)
            {
                return TimeSpan.Zero;
            }

            // The reading is extended by the time since it arrived: 3 s idle reported 5 s ago
            // counts as 8 s, until the sample is older than MaximumSampleAge.
            return _idle + sinceSample;
        }
    }
}
