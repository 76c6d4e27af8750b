/*
 * Decides on each tick whether the screen is allowed, warned or locked, from a grant, the local
 * usage count and a time passed in by the caller. The checks run in a fixed order and the first
 * match wins: no grant allows, a grant expired past the grace locks, a blocked permission locks,
 * being outside every window locks, an exhausted budget locks, and a newly crossed threshold
 * warns. The only state kept between calls is the last warning threshold, which ResetWarnings
 * clears.
 */
namespace EarnTime.Core;

/// <summary>
/// Pure decision logic: given a signed grant, local clock and local usage, decide
/// what the child must see and, if appropriate, what to warn about.
///
/// No Win32, no network, no clock reads of its own so every branch is testable.
/// This engine only decides what to DO with the facts it is handed.
/// </summary>
public sealed class EnforcementEngine
{
    public static readonly int[] WarningThresholds = { 15, 5, 1 };

    /// <summary>
    /// A grant that has expired by longer than this locks the screen, so a
    /// child who has been offline for days cannot keep counting old minutes.
    /// </summary>
    public static readonly TimeSpan StaleGrantGrace = TimeSpan.FromHours(6);

    // Track the previous tick so we only inform again when a NEW threshold is
    // crossed rather than nagging on every tick.
    private int _lastWarningIssued;

    public EnforcementState Evaluate(GrantPayload? grant, UsageTracker usage, DateTimeOffset now, bool screenLocked = false)
    {
        // With no grant nothing is enforced, and the stale flag stays false.
        if (grant is null)
            return new EnforcementState(EnforcementAction.Allow, DenyReason.None, 0, null, false);

        var expiry = DateTimeOffset.FromUnixTimeSeconds(grant.ExpiresAt);
        var expired = now > expiry;

        // Example: with expiry at 12:00 and six hours of grace, the screen locks from just after
        // 18:00; between 12:00 and 18:00 the grant still counts but carries the expired flag.
        if (expired && now > expiry + StaleGrantGrace)
        {
            return new EnforcementState(EnforcementAction.Lock, DenyReason.LimitReached, 0, null, true);
        }

        if (grant.Permission == "blocked")
        {
            return new EnforcementState(EnforcementAction.Lock, DenyReason.BlockedByParent, 0, null, expired);
        }

        if (!IsInsideAnyWindow(grant.Windows, now))
        {
            return new EnforcementState(EnforcementAction.Lock, DenyReason.OutsideWindow, grant.AllowedMinutes, null, expired);
        }

        var remaining = grant.AllowedMinutes - usage.ActiveMinutes;
        if (remaining <= 0)
        {
            // Running out when the allowed minutes already reach the cap reports CapReached;
            // otherwise it reports LimitReached.
            var reason = grant.AllowedMinutes >= grant.CapMinutes ? DenyReason.CapReached : DenyReason.LimitReached;
            return new EnforcementState(EnforcementAction.Lock, reason, 0, null, expired);
        }

        // Warn only at a newly-crossed threshold, and never over a locked screen -
        // a child cannot read a notification there.
        var crossed = WarningThresholds.Where(t => remaining <= t).ToArray();
        // The smallest crossed threshold wins. With 4 minutes left, 15 and 5 are crossed, so
        // warnAt is 5. A later tick that again gives 5 is not below the last threshold, so that
        // tick allows.
        var warnAt = crossed.Length > 0 ? crossed.Min() : 0;
        if (warnAt != 0 && (_lastWarningIssued == 0 || warnAt < _lastWarningIssued) && !screenLocked)
        {
            _lastWarningIssued = warnAt;
            return new EnforcementState(EnforcementAction.Warn, DenyReason.None, remaining, warnAt, expired);
        }

        return new EnforcementState(EnforcementAction.Allow, DenyReason.None, remaining, null, expired);
    }

    /// <summary>
    /// Clear the remembered warning threshold. Call when a fresh grant arrives so a
    /// child who earns more minutes is informed about the new budget.
    /// </summary>
    public void ResetWarnings() => _lastWarningIssued = 0;

    public static bool IsInsideAnyWindow(IReadOnlyList<string> windows, DateTimeOffset localNow)
    {
        if (windows.Count == 0) return true;

        // Only the hour and minute of the given offset are used, so the caller must pass local
        // time.
        var minutes = localNow.Hour * 60 + localNow.Minute;
        foreach (var window in windows)
        {
            var parts = window.Split('-');
            if (parts.Length != 2) continue;

            var start = AccessPolicy.ToMinutes(parts[0]);
            var end = AccessPolicy.ToMinutes(parts[1]);

            // Example: "22:00-06:00" ends before it starts, so 23:30 and 05:00 match but 12:00
            // does not. Equal start and end covers the whole day.
            if (end <= start)
            {
                // overnight window wraps midnight
                if (minutes >= start || minutes < end) return true;
            }
            else if (minutes >= start && minutes < end)
            {
                return true;
            }
        }
        return false;
    }
}
