/*
 * Checks the agent's decision rules by their results alone. GrantVerifier must accept only a
 * well-formed, correctly signed, unexpired grant for the device that asks. EnforcementEngine turns
 * a grant and the day's used minutes into allow, lock and warning results. AccessPolicy decides
 * from a weekly schedule, a parent block and bonus minutes. Cases run at a fixed instant, or at
 * the current time for the verifier, so windows and expiries meet known clock positions.
 */
using System.Buffers.Text;
using System.Text.Json;

namespace EarnTime.Tests;

public class GrantVerifierTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public void A_signed_grant_for_this_device_verifies()
    {
        var result = GrantVerifier.Verify(Grants.Sign(Grants.Payload(min: 45)), Grants.PublicKey, "dev-1", Now);

        Assert.True(result.Valid);
        Assert.Equal(45, result.Payload!.AllowedMinutes);
    }

    [Fact]
    public void Forged_foreign_expired_and_malformed_grants_are_rejected()
    {
        var token = Grants.Sign(Grants.Payload());
        var parts = token.Split('.');
        // Keeps the first and last parts of a genuine token and swaps in a payload raising the
        // minutes to 600, so only the signature check can catch it.
        var forged = $"{parts[0]}.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(Grants.Payload(min: 600)))}.{parts[2]}";
        // An expiry equal to the verifying instant already counts as expired, yet the rejected
        // result still carries the decoded payload.
        var expired = GrantVerifier.Verify(Grants.Sign(Grants.Payload(expires: Now)), Grants.PublicKey, "dev-1", Now);

        Assert.Equal(GrantRejection.BadSignature, GrantVerifier.Verify(forged, Grants.PublicKey, "dev-1", Now).Rejection);
        Assert.Equal(GrantRejection.WrongDevice, GrantVerifier.Verify(token, Grants.PublicKey, "dev-2", Now).Rejection);
        Assert.Equal(GrantRejection.Expired, expired.Rejection);
        Assert.NotNull(expired.Payload);
        // Two parts instead of three, and a '!' that is not a Base64Url character, both give
        // Malformed.
        Assert.Equal(GrantRejection.Malformed, GrantVerifier.Verify("a.b", Grants.PublicKey, "dev-1", Now).Rejection);
        Assert.Equal(GrantRejection.Malformed, GrantVerifier.Verify("a.!.c", Grants.PublicKey, "dev-1", Now).Rejection);
    }
}

public class EnforcementEngineTests
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    private static UsageTracker Used(int minutes)
    {
        // Both clocks stand still, so the used minutes come only from the Restore call, made for
        // the same date as Noon.
        var usage = new UsageTracker(() => TimeSpan.Zero, () => TimeSpan.Zero, "2026-12-14");
        usage.Restore("2026-12-14", minutes, 0);
        return usage;
    }

    private static EnforcementState Evaluate(GrantPayload grant, int used = 0, DateTimeOffset? now = null) =>
        new EnforcementEngine().Evaluate(grant, Used(used), now ?? Noon);

    [Fact]
    public void A_block_and_the_windows_lock_the_screen()
    {
        Assert.Equal(DenyReason.BlockedByParent, Evaluate(Grants.Payload(perm: "blocked")).Reason);
        // Noon falls outside 08:00-11:00 and outside the overnight 22:00-02:00, while Noon plus 13
        // hours, 01:00 the next day, falls inside the latter, so a window may cross midnight.
        Assert.Equal(DenyReason.OutsideWindow, Evaluate(Grants.Payload(win: ["08:00-11:00"])).Reason);
        Assert.Equal(DenyReason.OutsideWindow, Evaluate(Grants.Payload(win: ["22:00-02:00"])).Reason);
        Assert.Equal(EnforcementAction.Allow, Evaluate(Grants.Payload(win: ["22:00-02:00"]), now: Noon.AddHours(13)).Action);
    }

    [Fact]
    public void Used_up_time_names_the_cap_only_when_the_allowance_reaches_it()
    {
        // With 60 allowed under a cap of 120, using 60 is a plain limit; only when the allowance
        // equals the cap does the reason become CapReached.
        Assert.Equal(DenyReason.LimitReached, Evaluate(Grants.Payload(min: 60, cap: 120), used: 60).Reason);
        Assert.Equal(DenyReason.CapReached, Evaluate(Grants.Payload(min: 120, cap: 120), used: 120).Reason);
    }

    [Fact]
    public void Each_warning_threshold_is_given_once_until_reset()
    {
        var engine = new EnforcementEngine();
        // Every call goes to the same engine, so thresholds already warned are remembered between
        // calls.
        int? WarnAt(int used) => engine.Evaluate(Grants.Payload(min: 60), Used(used), Noon).WarningAtMinutes;

        // With 60 minutes allowed, 45 used leaves 15 and 55 leaves 5, each warned once; 46 and 56
        // fall between thresholds and give null, and 59 leaves the last, one-minute warning.
        Assert.Equal([15, null, 5, null, 1], new[] { WarnAt(45), WarnAt(46), WarnAt(55), WarnAt(56), WarnAt(59) });
        engine.ResetWarnings();
        Assert.Equal(5, WarnAt(55));
    }

    [Fact]
    public void A_grant_expired_past_the_grace_locks()
    {
        // Seven hours past expiry is beyond the grace and locks with LimitReached, while one hour
        // past still allows; both are flagged as running on a stale grant.
        var stale = Evaluate(Grants.Payload(expires: Noon.AddHours(-7)));
        var recent = Evaluate(Grants.Payload(expires: Noon.AddHours(-1)));

        Assert.Equal((EnforcementAction.Lock, DenyReason.LimitReached, true), (stale.Action, stale.Reason, stale.RunningOnStaleGrant));
        Assert.Equal((EnforcementAction.Allow, true), (recent.Action, recent.RunningOnStaleGrant));
    }
}

public class AccessPolicyTests
{
    // 2026-12-14 is a Monday.
    private static readonly DateTimeOffset Monday = new(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);

    private static AccessDecision Evaluate(int hour, DaySchedule monday, DaySchedule? sunday = null, PermissionState? permission = null, int used = 0, int bonus = 0)
    {
        var off = new DaySchedule(false, 0, 0, []);
        // Keys follow DayOfWeek numbering, 0 for Sunday and 1 for Monday; every other day is
        // disabled, with no minutes and no windows.
        var week = Enumerable.Range(0, 7).ToDictionary(day => day, day => day == 1 ? monday : day == 0 ? sunday ?? off : off);
        return AccessPolicy.Evaluate(new AccessInput(Monday.AddHours(hour), TimeZoneInfo.Utc, permission ?? new(false, null), week, used, bonus));
    }

    [Fact]
    public void Inside_a_window_the_session_is_bounded_by_quota_and_window_end()
    {
        // At 10:00 the 60-minute quota is untouched, but the 08:00-10:30 window leaves only 30, so
        // the effective figure is the smaller one.
        var decision = Evaluate(10, new DaySchedule(true, 60, 120, [new("08:00", "10:30")]));

        Assert.True(decision.Allowed);
        Assert.Equal((60, 30), (decision.MinutesRemaining, decision.EffectiveMinutesRemaining));
        Assert.Equal(Monday.AddHours(10.5), decision.WindowClosesAt);
    }

    [Fact]
    public void A_block_holds_until_its_expiry_and_a_disabled_day_denies()
    {
        var open = new DaySchedule(true, 60, 120, []);

        // A block until 11:00 and a block with no expiry both deny at 10:00; one that ended at
        // 09:00 no longer does.
        Assert.Equal(DenyReason.BlockedByParent, Evaluate(10, open, permission: new(true, Monday.AddHours(11))).DenyReason);
        Assert.Equal(DenyReason.BlockedByParent, Evaluate(10, open, permission: new(true, null)).DenyReason);
        Assert.True(Evaluate(10, open, permission: new(true, Monday.AddHours(9))).Allowed);
        Assert.Equal(DenyReason.DayDisabled, Evaluate(10, open with { Enabled = false }).DenyReason);
    }

    [Fact]
    public void Yesterdays_overnight_window_reaches_into_today()
    {
        var sunday = new DaySchedule(true, 60, 120, [new("22:00", "02:00")]);
        var monday = new DaySchedule(true, 60, 120, [new("18:00", "20:00")]);

        // At 01:00 Monday, Sunday's 22:00-02:00 window is still open and closes at 02:00; at 10:00
        // no window is open and the next is Monday's at 18:00.
        var early = Evaluate(1, monday, sunday);
        var morning = Evaluate(10, monday, sunday);

        Assert.True(early.Allowed);
        Assert.Equal(Monday.AddHours(2), early.WindowClosesAt);
        Assert.Equal(DenyReason.OutsideWindow, morning.DenyReason);
        Assert.Equal(Monday.AddHours(18), morning.WindowOpensAt);
    }

    [Fact]
    public void Bonus_stops_at_the_cap_and_the_denial_names_it()
    {
        var day = new DaySchedule(true, 60, 90, []);

        // The 60-minute quota plus a 45-minute bonus would be 105, cut to the cap of 90; with the
        // cap used, the denial names the cap, while 60 used without bonus is only the daily limit.
        Assert.Equal(90, Evaluate(10, day, bonus: 45).AllowanceMinutes);
        Assert.Equal(DenyReason.CapReached, Evaluate(10, day, used: 90, bonus: 45).DenyReason);
        Assert.Equal(DenyReason.LimitReached, Evaluate(10, day, used: 60).DenyReason);
    }
}
