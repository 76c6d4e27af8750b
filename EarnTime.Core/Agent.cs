/*
 * Defines the deny reasons, enforcement actions and platform seams, plus UsageTracker, which
 * splits elapsed time into active and idle seconds for one local date. Each Sample call assigns
 * the whole gap since the previous sample to one bucket. RollOverIfNeeded closes the day when the
 * date string changes, and Restore reloads saved minutes.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace EarnTime.Core;

public enum DenyReason
{
    None,
    BlockedByParent,
    DayDisabled,
    OutsideWindow,
    LimitReached,
    CapReached,
}

public enum EnforcementAction
{
    Allow,
    Warn,
    Lock,
}

public interface IScreenController
{
    void Lock(DenyReason reason, string message);
    void Unlock();
    void Warn(int minutesRemaining);
}

public interface ISessionMonitor
{
    bool IsScreenLocked { get; }
    TimeSpan IdleTime { get; }
    string? CurrentUser { get; }
}

/// <summary>Counts real use. Sleep, shutdown and lock do not count as active use.</summary>
public sealed class UsageTracker
{
    private readonly Func<TimeSpan> _elapsedSource;
    private readonly Func<TimeSpan> _idleSource;
    private readonly TimeSpan _idleThreshold;

    private TimeSpan _lastSample;
    private double _activeSeconds;
    private double _idleSeconds;
    private string _localDate;

    public UsageTracker(
        Func<TimeSpan> elapsedSource,
        Func<TimeSpan> idleSource,
        string localDate,
        TimeSpan? idleThreshold = null)
    {
        _elapsedSource = elapsedSource;
        _idleSource = idleSource;
        _localDate = localDate;
        _idleThreshold = idleThreshold ?? TimeSpan.FromMinutes(5);
        // Baseline reading, so the first Sample counts only time since construction.
        _lastSample = elapsedSource();
    }

    public int ActiveMinutes => (int)Math.Floor(_activeSeconds / 60);
    public int IdleMinutes => (int)Math.Floor(_idleSeconds / 60);
    public string LocalDate => _localDate;

    /// <summary>Count the time since the last sample once.</summary>
    public void Sample(bool screenLocked = false)
    {
        TimeSpan now = _elapsedSource();
        TimeSpan sinceLast = now - _lastSample;
        _lastSample = now;
        // A zero or backwards reading is dropped, but _lastSample still moves to it, so the next
        // gap is measured from there.
        if (sinceLast <= TimeSpan.Zero) return;

        // The gap is judged by the state at sample time. With a 5-minute threshold, a 10-minute
        // gap that ends 6 minutes idle counts entirely as idle.
        bool idle = screenLocked || _idleSource() >= _idleThreshold;
        if (idle) _idleSeconds += sinceLast.TotalSeconds;
        else _activeSeconds += sinceLast.TotalSeconds;
    }

    public ClosedDay? RollOverIfNeeded(string currentLocalDate)
    {
        // Any differing date string closes the day, even an earlier one.
        if (currentLocalDate == _localDate) return null;

        // Minutes are floored, so 179 active seconds close as 2.
        var closed = new ClosedDay(_localDate, ActiveMinutes, IdleMinutes);
        _localDate = currentLocalDate;
        _activeSeconds = 0;
        _idleSeconds = 0;
        return closed;
    }

    /// <summary>Resume the persisted accumulation after a restart.</summary>
    public void Restore(string localDate, int activeMinutes, int idleMinutes)
    {
        _localDate = localDate;
        // Only whole minutes come back, and _lastSample is left unchanged.
        _activeSeconds = activeMinutes * 60.0;
        _idleSeconds = idleMinutes * 60.0;
    }
}

public sealed record ClosedDay(string LocalDate, int ActiveMinutes, int IdleMinutes);
