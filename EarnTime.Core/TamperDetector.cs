namespace EarnTime.Core;

public enum TamperSignal
{
    ClockMoved,
    FrequentRestarts,
    StateLost,
    ExtendedOffline,
}

/// <summary>
/// Notices behaviour that suggests circumvention and queues it for the
/// parent dashboard. It never punishes the user live, because a false
/// positive must not lock anyone's computer.
/// </summary>
public sealed class TamperDetector
{
    public const int RestartThreshold = 5;
    public static readonly TimeSpan RestartWindow = TimeSpan.FromHours(1);
    public static readonly TimeSpan OfflineThreshold = TimeSpan.FromDays(3);

    private readonly List<DateTimeOffset> _restarts = new();
    private readonly List<TamperReport> _pending = new();

    public IReadOnlyList<TamperReport> Pending => _pending;

    public void RecordStart(DateTimeOffset now)
    {
        _restarts.Add(now);
        // Five starts within one hour trigger a report, and the list is then cleared so the next
        // one needs five more.
        _restarts.RemoveAll(t => now - t > RestartWindow);
        if (_restarts.Count >= RestartThreshold)
        {
            // If this signal is already pending, Report drops it, but the restarts are still
            // cleared.
            Report(TamperSignal.FrequentRestarts, $"{_restarts.Count} restarts within {RestartWindow.TotalMinutes:0} minutes", now);
            _restarts.Clear();
        }
    }

    public void RecordClockSkew(int seconds, DateTimeOffset now) =>
        Report(TamperSignal.ClockMoved, $"{seconds}s", now);

    public void RecordStateLost(DateTimeOffset now) =>
        Report(TamperSignal.StateLost, "state file missing or unreadable", now);

    public void RecordOfflineSince(DateTimeOffset lastContact, DateTimeOffset now)
    {
        // Under three days nothing is reported, and exactly three days is reported.
        if (now - lastContact < OfflineThreshold) return;
        Report(TamperSignal.ExtendedOffline, $"{(now - lastContact).TotalDays:0} days", now);
    }

    /// <summary>Hand the queued reports to the caller and clear them.</summary>
    public IReadOnlyList<TamperReport> Drain()
    {
        // The reports are copied first, so clearing the queue leaves the returned list intact.
        var reports = _pending.ToArray();
        _pending.Clear();
        return reports;
    }

    private void Report(TamperSignal signal, string detail, DateTimeOffset now)
    {
        // One of each per episode is enough for the parent.
        if (_pending.Any(r => r.Signal == signal)) return;
        _pending.Add(new TamperReport(signal, detail, now));
    }
}
