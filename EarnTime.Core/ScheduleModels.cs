/*
 * Immutable records that bundle an access check's inputs (time, time zone, block state,
 * integer-keyed day schedules, used and bonus minutes) and the decision it yields.
 */
namespace EarnTime.Core;

public sealed record ScheduleWindow(string StartTime, string EndTime);

public sealed record DaySchedule(
    bool Enabled,
    int BaseMinutes,
    int DailyCapMinutes,
    IReadOnlyList<ScheduleWindow> Windows);

/// <summary>
/// Until is nullable, so a block can be stored with no end time.
/// </summary>
public sealed record PermissionState(bool Blocked, DateTimeOffset? Until);

public sealed record AccessInput(
    DateTimeOffset Now,
    TimeZoneInfo Timezone,
    PermissionState Permission,
    IReadOnlyDictionary<int, DaySchedule> ScheduleByWeekday,
    int UsedTodayMinutes,
    int BonusAvailableMinutes);

public sealed record AccessDecision(
    bool Allowed,
    DenyReason DenyReason,
    int MinutesRemaining,
    int EffectiveMinutesRemaining,
    int AllowanceMinutes,
    DateTimeOffset? WindowOpensAt,
    DateTimeOffset? WindowClosesAt);
