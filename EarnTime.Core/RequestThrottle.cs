using System;

namespace EarnTime.Core;

/// <summary>Keeps the child from asking for more time more often than once per interval.</summary>
public sealed class RequestThrottle
{
    /// <summary>Shortest gap between two accepted requests.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(2);

    private DateTimeOffset? _lastAccepted;

    /// <summary>True, and starts the interval, when a request may go out now.</summary>
    public bool TryAccept(DateTimeOffset now)
    {
        // A clock set back makes the gap negative, which counts as too soon until the clock passes
        // the last acceptance again.
        if (_lastAccepted is { } last && now - last < MinimumInterval)
            return false;

        _lastAccepted = now;
        return true;
    }

    /// <summary>How long until the next request would be accepted; zero when it would be now.</summary>
    public TimeSpan RetryAfter(DateTimeOffset now)
    {
        if (_lastAccepted is not { } last)
            return TimeSpan.Zero;

        // Accepted at 10:00:00 and asked at 10:01:30: 30 seconds remain.
        var remaining = MinimumInterval - (now - last);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>Forget the last accepted request, so the next one goes straight through.</summary>
    public void Reset() => _lastAccepted = null;
}
