namespace EarnTime.Core;

/// <summary>
/// The single access-decision policy. Pure: the same inputs always produce the same decision.
/// </summary>
public static class AccessPolicy
{
    private const int MinutesPerDay = 24 * 60;

    /// <summary>A clock-free description of one resolved allowance window (minutes since local midnight relative to the day).</summary>
    private sealed record ResolvedWindow(int Start, int End);

    /// <summary>Evaluates whether the child may use the machine right now and for how long.</summary>
    public static AccessDecision Evaluate(AccessInput input)
    {
        var local = TimeZoneInfo.ConvertTime(input.Now, input.Timezone);
        var today = (int)local.DayOfWeek;
        var nowMinutes = local.Hour * 60 + local.Minute;
        var todaySchedule = input.ScheduleByWeekday[today];

        // Bonus counts toward the day but never past the cap, and a negative sum floors at zero.
        // Base 60 plus bonus 45 under a cap of 90 gives 90.
        var allowance = Math.Max(0, Math.Min(todaySchedule.BaseMinutes + input.BonusAvailableMinutes, todaySchedule.DailyCapMinutes));
        var remaining = Math.Max(0, allowance - input.UsedTodayMinutes);

        var windows = ResolveWindows(input.ScheduleByWeekday, today);
        var active = windows.FirstOrDefault(w => nowMinutes >= w.Start && nowMinutes < w.End);

        // Computed up front so it can accompany any denial: the child sees when the window reopens or closes
        // rather than a bare "locked".
        var next = active is null ? NextOpening(windows, nowMinutes, local, input.Timezone) : null;

        AccessDecision Deny(DenyReason reason) =>
            new(false, reason, remaining, 0, allowance, next, active is null ? null : ToInstant(local, active.End, input.Timezone));

        // This is checked first, so a parental block is the reason reported even on a disabled day
        // or outside every window.
        if (IsBlocked(input.Permission, input.Now))
        {
            return Deny(DenyReason.BlockedByParent);
        }

        if (!todaySchedule.Enabled)
        {
            return Deny(DenyReason.DayDisabled);
        }

        // A day with no windows at all places no limit on the hours of use.
        if (windows.Count > 0 && active is null)
        {
            return Deny(DenyReason.OutsideWindow);
        }

        if (remaining <= 0)
        {
            // This tells the cap apart from plain use. With base 60, bonus 45 and cap 90, the 105
            // exceeds 90, so the denial names the cap.
            var exceededCap = todaySchedule.BaseMinutes + input.BonusAvailableMinutes > todaySchedule.DailyCapMinutes;
            return Deny(exceededCap ? DenyReason.CapReached : DenyReason.LimitReached);
        }

        // Without an active window, only the remaining quota bounds the session.
        var untilWindowEnd = active is not null ? active.End - nowMinutes : int.MaxValue;
        return new AccessDecision(
            true,
            DenyReason.None,
            remaining,
            Math.Max(0, Math.Min(remaining, untilWindowEnd)),
            allowance,
            null,
            active is null ? null : ToInstant(local, active.End, input.Timezone));
    }

    /// <summary>A block only counts while its optional expiry, when present, is still in the future.</summary>
    private static bool IsBlocked(PermissionState permission, DateTimeOffset now) =>
        permission.Blocked && (permission.Until is null || permission.Until > now);

    /// <summary>Flatten today's windows plus the late part of an overnight window from yesterday.</summary>
    private static List<ResolvedWindow> ResolveWindows(IReadOnlyDictionary<int, DaySchedule> schedule, int today)
    {
        var resolved = new List<ResolvedWindow>();
        foreach (var w in schedule[today].Windows)
        {
            var start = ToMinutes(w.StartTime);
            var end = ToMinutes(w.EndTime);
            // An end at or before the start runs past midnight, so 22:00 to 02:00 becomes 1320 to
            // 1560. Equal times give a full 24 hours.
            resolved.Add(new ResolvedWindow(start, end <= start ? end + MinutesPerDay : end));
        }

        // Adding 6 instead of subtracting 1 keeps Sunday (0) from going negative, and it maps to
        // Saturday (6).
        var yesterday = (today + 6) % 7;
        var overnight = schedule[yesterday];
        if (overnight.Enabled)
        {
            foreach (var w in overnight.Windows)
            {
                var start = ToMinutes(w.StartTime);
                var end = ToMinutes(w.EndTime);
                if (end <= start)
                {
                    // The window is shifted back a day so that today's early minutes fall inside
                    // it. 22:00 to 02:00 yesterday becomes -120 to 120.
                    resolved.Add(new ResolvedWindow(start - MinutesPerDay, end));
                }
            }
        }

        return resolved;
    }

    /// <summary>The earliest upcoming window opening, as an absolute instant, or null when none remain today.</summary>
    private static DateTimeOffset? NextOpening(List<ResolvedWindow> windows, int nowMinutes, DateTimeOffset local, TimeZoneInfo timezone)
    {
        var next = windows.Where(w => w.Start > nowMinutes).OrderBy(w => w.Start).FirstOrDefault();
        return next is null ? null : ToInstant(local, next.Start, timezone);
    }

    /// <summary>
    /// Converts an allowance minute-of-day, which may fall on yesterday or tomorrow, back to an absolute
    /// instant. Builds the wall-clock moment on the right day and lets the zone rules supply the offset;
    /// a moment inside a spring-forward gap yields no instant.
    /// </summary>
    private static DateTimeOffset? ToInstant(DateTimeOffset local, int minutes, TimeZoneInfo timezone)
    {
        // Floor rather than integer division makes negatives carry back a day. -120 gives carry -1
        // and wrapped 1320, and 1560 gives carry 1 and wrapped 120.
        var dayCarry = (int)Math.Floor((double)minutes / MinutesPerDay);
        var wrapped = ((minutes % MinutesPerDay) + MinutesPerDay) % MinutesPerDay;

        var date = local.Date.AddDays(dayCarry);
        var candidate = DateTime.SpecifyKind(date.AddMinutes(wrapped), DateTimeKind.Unspecified);

        // 02:30 on a spring-forward day does not exist. There is no real instant to bound the child's
        // remaining minutes against, so drop the hint rather than hand them a fictitious clock time.
        if (timezone.IsInvalidTime(candidate))
        {
            return null;
        }

        var offset = timezone.GetUtcOffset(candidate);
        return new DateTimeOffset(candidate, offset);
    }

    /// <summary>Parses an HH:mm string such as 06:30.</summary>
    public static int ToMinutes(string time)
    {
        var parts = time.Split(':');
        return int.Parse(parts[0]) * 60 + int.Parse(parts[1]);
    }
}
