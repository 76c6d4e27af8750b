/*
 * Checks the agent's smaller pieces by their outputs. The child's view must parse day windows,
 * turn synced requests and quests into replies and a quest strip, and word durations in the UI
 * language. Child switching must check PINs, lock out after failures and file cached grants by
 * child. The remaining cases cover tamper signals, remaining time, status JSON, idle time, panic
 * codes, daily usage, the state file and the pipe and realtime wire formats. Fixed instants,
 * injected clock delegates and temporary files keep each case repeatable.
 */
using System.Globalization;
using EarnTime.Overlay;

namespace EarnTime.Tests;

public class ChildViewTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Day_windows_keep_the_spans_that_parse_and_place_them_on_the_axis()
    {
        // An en dash is accepted, 9:00-12:30 becomes minutes 540 to 750 and an end of 0:00 becomes
        // 1440; the overnight span, the garbage and the hours past 23 are dropped.
        var spans = DayWindows.Parse(["9:00–12:30", "18:00-0:00", "22:00-02:00", "bad", "24:30-25:00"]);

        Assert.Equal([new(540, 750), new(1080, 1440)], spans);
        // With spans starting at 09:00 and the time at 10:00, the axis starts at hour 6; a time of
        // 05:00, or a span starting at 05:00, pulls it back to 0.
        Assert.Equal(6, DayWindows.AxisStartHour(spans, 600));
        Assert.Equal(0, DayWindows.AxisStartHour(spans, 300));
        Assert.Equal(0, DayWindows.AxisStartHour(DayWindows.Parse(["05:00-07:00"]), 600));
        // 900 minutes is 15:00, nine of the eighteen hours from a 06:00 start to midnight, hence
        // 0.5.
        Assert.Equal(0.5, DayWindows.Fraction(900, 6));
    }

    [Fact]
    public void Synced_activities_become_the_reply_panel_and_the_quest_strip()
    {
        string Id() => Guid.NewGuid().ToString();
        var child = Id();
        var offered = new ChildQuest(Id(), "Dishes", 20, false, null, null, null, false);
        var revoked = new ChildQuest(Id(), "Bed", 10, false, null, Now, "  not done  ", false);
        ChildTimeRequest Request(string status, int hoursAgo, string? quest = null) =>
            new(Id(), child, 30, null, status, " ", quest!, Now.AddHours(-hoursAgo), Now.AddHours(1));
        var synced = new ChildActivities(child,
            [Request("denied", 4), Request("pending", 1), Request("task_assigned", 2, offered.Id), Request("expired", 3)],
            [revoked, offered]);

        // The views are fed what FromJson rebuilds from the serialized form, so the JSON round
        // trip is tested along the way.
        var activities = ChildActivities.FromJson(synced.ToJson())!;
        var replies = ActivitiesView.Replies(activities);
        var quests = ActivitiesView.Quests(activities);

        // Of four requests, the pending one, the one answered with the Dishes task and a single
        // closed entry are listed; the blank note " " comes back as null.
        Assert.Equal([ReplyKind.Waiting, ReplyKind.TaskOffered, ReplyKind.Closed], replies.Select(reply => reply.Kind));
        Assert.Equal("Dishes", replies[1].TaskTitle);
        Assert.Null(replies[0].Note);
        // The offered quest is listed first and marked as coming from a request, since a request
        // names it; the revoked quest keeps its trimmed note, and without a ChildId the second
        // quest shows as Locked.
        Assert.Equal([(QuestState.Open, true), (QuestState.Revoked, false)], quests.Select(quest => (quest.State, quest.FromRequest)));
        Assert.Equal("not done", quests[1].RevokeNote);
        Assert.Equal(QuestState.Locked, ActivitiesView.Quests(activities with { ChildId = null! })[1].State);
        // A requested figure of 4 minutes makes FromJson refuse the whole document and return
        // null.
        Assert.Null(ChildActivities.FromJson(synced.ToJson().Replace("\"requestedMinutes\":30", "\"requestedMinutes\":4")));
    }

    [Fact]
    public void The_time_labels_follow_the_ui_language()
    {
        // 7500 seconds is 2 hours 5 minutes.
        var status = AgentStatus.Unknown with { FreeSecondsRemaining = 7500 };
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("lt-LT");
            Assert.Equal("2 val. 5 min.", TimeShares.Free(status));
            CultureInfo.CurrentUICulture = new CultureInfo("en-GB");
            // In en-GB a single second still reads 1 min, and exactly two hours drops the zero
            // minutes.
            Assert.Equal(["2 h 5 min", "1 min", "2 h"], new[] { TimeShares.Free(status)!, TimeShares.Duration(1), TimeShares.Duration(7200) });
            Assert.Null(TimeShares.Earned(status));
            Assert.StartsWith("Today’s time is used first", TimeShares.Hint(status));
            Assert.StartsWith("While time is unlimited", TimeShares.Hint(AgentStatus.Unknown));
        }
        finally
        {
            // The UI culture belongs to the running thread, so it is put back even when an
            // assertion fails, and later tests see the original culture.
            CultureInfo.CurrentUICulture = culture;
        }
    }
}

public class ChildSwitchTests
{
    private static readonly SwitchRosterChild Ona = new("A1", "Ona", true, true, "salt", ChildSwitchPolicy.HashPin("salt", "1234"));
    private static readonly SwitchRosterChild Jonas = new("b2", "Jonas", false, false, null, null);

    [Fact]
    public void A_pin_is_checked_against_the_roster_and_the_picker_never_sees_the_hash()
    {
        var roster = new ChildSwitchRoster([Ona, Jonas]);
        var screenJson = roster.ToScreen().ToJson();

        Assert.Equal(
            [SwitchPinResult.Accepted, SwitchPinResult.WrongPin, SwitchPinResult.Malformed, SwitchPinResult.PhoneOnly],
            new[] { ChildSwitchPolicy.VerifyPin(Ona, "1234"), ChildSwitchPolicy.VerifyPin(Ona, "4321"), ChildSwitchPolicy.VerifyPin(Ona, "12a4"), ChildSwitchPolicy.VerifyPin(Jonas, "12a4") });
        // The active child is found by id without regard to case, "B2" matching "b2".
        Assert.Equal("Jonas", roster.WithActive("B2").ActiveChild!.Name);
        // The picker JSON carries names but neither salt nor hash.
        Assert.DoesNotContain("salt", screenJson);
        Assert.Equal(["Ona", "Jonas"], SwitchScreenRoster.FromJson(screenJson)!.Children.Select(child => child.Name));
        Assert.Null(SwitchScreenRoster.FromJson("""{"Children":[]}"""));
    }

    [Fact]
    public void Five_wrong_pins_lock_for_ten_minutes_and_a_grant_belongs_to_its_child()
    {
        var now = DateTimeOffset.UtcNow;
        var lockout = new SwitchPinLockout();
        // Four failures leave switching open; the fifth locks it for a span that still holds at
        // 599 seconds and has ended at 600.
        for (var i = 0; i < 4; i++) lockout.RecordFailure(now);
        Assert.False(lockout.IsLocked(now));
        lockout.RecordFailure(now);
        Assert.True(lockout.IsLocked(now.AddSeconds(599)));
        Assert.False(lockout.IsLocked(now.AddSeconds(600)));
        lockout.RecordFailure(now);
        Assert.False(lockout.IsLocked(now));

        var grants = new Dictionary<string, string>();
        // A grant naming child c2 is cached under c2 although c1 is passed, while the default
        // payload lands under the passed c1.
        ChildSwitchPolicy.CacheGrant(grants, Grants.Payload() with { ChildId = "c2" }, "c1", "t2");
        ChildSwitchPolicy.CacheGrant(grants, Grants.Payload(), "c1", "t1");
        Assert.Equal(new Dictionary<string, string> { ["c2"] = "t2", ["c1"] = "t1" }, grants);
    }
}

public class AgentPartsTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Tamper_signals_are_reported_once_an_episode()
    {
        var detector = new TamperDetector();
        // Four starts a minute apart and a fifth two hours later stay below the restart signal,
        // and being offline one second short of three days stays below that one.
        for (var i = 0; i < 4; i++) detector.RecordStart(Now.AddMinutes(i));
        detector.RecordStart(Now.AddHours(2));
        detector.RecordOfflineSince(Now.AddDays(-3).AddSeconds(1), Now);
        Assert.Empty(detector.Pending);

        // Four more starts within minutes of the later start make five close together; exactly
        // three days offline now counts, and two clock jumps give only one ClockMoved.
        for (var i = 0; i < 4; i++) detector.RecordStart(Now.AddHours(2).AddMinutes(i));
        detector.RecordOfflineSince(Now.AddDays(-3), Now);
        detector.RecordClockSkew(300, Now);
        detector.RecordClockSkew(600, Now);

        Assert.Equal([TamperSignal.FrequentRestarts, TamperSignal.ExtendedOffline, TamperSignal.ClockMoved], detector.Drain().Select(report => report.Signal));
        Assert.Empty(detector.Pending);
    }

    [Fact]
    public void Remaining_time_and_the_status_json_keep_what_the_tray_shows()
    {
        var status = new AgentStatus(false, "None", "", 75, ["08:00-10:00"], true, false, "2026-12-14T12:00:00Z", SecondsRemaining: 4500);

        // 90061 seconds is 25 h 1 min 1 s; hours do not wrap at 24, and negative input shows as
        // zero.
        Assert.Equal("25:01:01", RemainingTimeDisplay.FormatSeconds(90061));
        Assert.Equal("00:00:00", RemainingTimeDisplay.FormatSeconds(-5));
        Assert.Equal(4500, RemainingTimeDisplay.EffectiveSeconds(status));
        // Without SecondsRemaining the figure comes from the 75 minutes, which is 4500 seconds.
        Assert.Equal(4500, RemainingTimeDisplay.EffectiveSeconds(status with { SecondsRemaining = null }));
        Assert.Equal(status, AgentStatus.FromJson(status.ToJson()));
        Assert.NotEqual(status, status with { SecondsRemaining = 1 });
        // Unreadable status JSON yields AgentStatus.Unknown, whereas the pairing status below
        // yields null.
        Assert.Equal(AgentStatus.Unknown, AgentStatus.FromJson("{"));
        // The description gives the 75 remaining minutes in Lithuanian followed by the window;
        // once locked, only the message is shown.
        Assert.Equal("Liko 1 val. 15 min. · 08:00-10:00", status.Describe());
        Assert.Equal("Užrakinta", (status with { Locked = true, Message = "Užrakinta" }).Describe());
    }

    [Fact]
    public void Pairing_status_json_round_trips_with_pascal_case_names()
    {
        var status = new AgentPairingStatus(false, true, "https://pair/x", "PC");

        Assert.Contains("\"Expired\":true", status.ToJson());
        Assert.Equal(status, AgentPairingStatus.FromJson(status.ToJson()));
        Assert.Null(AgentPairingStatus.FromJson("{"));
    }

    [Fact]
    public void Idle_time_counts_only_for_the_session_it_was_read_in_and_only_while_fresh()
    {
        var elapsed = TimeSpan.Zero;
        var activity = new InteractiveActivity(() => elapsed);
        // Idle of 3000 ms reported for session 2 grows with the clock, reaching 8 seconds 5
        // seconds later; another session sees none, and at 13 seconds the reading no longer
        // counts.
        activity.Report(2, 3000);
        elapsed = TimeSpan.FromSeconds(5);

        Assert.Equal(TimeSpan.FromSeconds(8), activity.IdleTime(2));
        Assert.Equal(TimeSpan.Zero, activity.IdleTime(3));
        elapsed = TimeSpan.FromSeconds(13);
        Assert.Equal(TimeSpan.Zero, activity.IdleTime(2));
    }

    [Fact]
    public void A_panic_code_opens_in_its_own_and_the_next_period_only()
    {
        var code = PanicUnlock.Generate("secret", Now);

        // Codes compare without regard to case; six hours on the code still opens, twelve hours on
        // it does not, and another secret rejects it.
        Assert.True(PanicUnlock.Verify("secret", code.ToLowerInvariant(), Now));
        Assert.True(PanicUnlock.Verify("secret", code, Now.AddHours(6)));
        Assert.False(PanicUnlock.Verify("secret", code, Now.AddHours(12)));
        Assert.False(PanicUnlock.Verify("other", code, Now));
    }

    [Fact]
    public void Usage_is_split_into_active_and_idle_and_rolls_over_with_the_day()
    {
        var elapsed = TimeSpan.Zero;
        var idle = TimeSpan.Zero;
        var usage = new UsageTracker(() => elapsed, () => idle, "2026-12-13");

        // The day gets 90 seconds of use, a minute with six minutes of idle, a minute with the
        // screen locked and a clock step back of 30 seconds.
        elapsed += TimeSpan.FromSeconds(90);
        usage.Sample();
        idle = TimeSpan.FromMinutes(6);
        elapsed += TimeSpan.FromSeconds(60);
        usage.Sample();
        idle = TimeSpan.Zero;
        elapsed += TimeSpan.FromSeconds(60);
        usage.Sample(screenLocked: true);
        elapsed -= TimeSpan.FromSeconds(30);
        usage.Sample();

        // Asking with the same date closes nothing; a new date returns the finished day and
        // restarts the active count at zero under the new date.
        Assert.Null(usage.RollOverIfNeeded("2026-12-13"));
        Assert.Equal(new ClosedDay("2026-12-13", 1, 2), usage.RollOverIfNeeded("2026-12-14"));
        Assert.Equal((0, "2026-12-14"), (usage.ActiveMinutes, usage.LocalDate));
    }

    [Fact]
    public void A_corrupt_state_file_reads_as_unpaired_and_is_written_over()
    {
        using var temp = new TempState();
        // The state file holds text that is not JSON.
        File.WriteAllText(temp.Path, "not json");
        var store = temp.Store();

        Assert.False(store.Load().IsPaired);
        store.Save(new AgentState { DeviceId = "dev-1", DeviceToken = "token" });
        Assert.True(store.Load().IsPaired);
        store.Clear();
        Assert.False(File.Exists(temp.Path));
    }
}

public class WireTests
{
    [Fact]
    public void Pipe_lines_parse_into_commands_and_anything_else_is_invalid()
    {
        // Command words ignore case, extra spaces and trailing words, 030 reads as 30, and the
        // unlock code keeps its case.
        Assert.Equal(new AgentProtocol.ParsedCommand(AgentProtocol.Command.Status), AgentProtocol.Parse("status extra"));
        Assert.Equal(new AgentProtocol.ParsedCommand(AgentProtocol.Command.Request, Minutes: 30), AgentProtocol.Parse("  REQUEST   030 "));
        Assert.Equal(new AgentProtocol.ParsedCommand(AgentProtocol.Command.Unlock, Code: "abCD1234"), AgentProtocol.Parse("unlock abCD1234"));
        // Refused are no line, an empty line, 45 minutes, a request without minutes, unlock codes
        // of 5 or 11 characters, an unknown word and a 516-character line.
        foreach (var line in new[] { null, "", "REQUEST 45", "REQUEST", "UNLOCK 12345", "UNLOCK 12345678901", "HELLO", "STATUS" + new string(' ', 510) })
        {
            Assert.Equal(AgentProtocol.ParsedCommand.Invalid, AgentProtocol.Parse(line));
        }
    }

    [Fact]
    public void Realtime_frames_signal_only_what_they_name_and_odd_frames_change_nothing()
    {
        // Only revoke means Revoked, and a type such as lock asks for commands; the connected
        // greeting, a missing or non-string type, bad JSON and an array signal nothing.
        Assert.Equal(RealtimeSignal.Revoked, RealtimeFrame.Read("""{"type":"revoke"}"""));
        Assert.Equal(RealtimeSignal.Commands, RealtimeFrame.Read("""{"type":"lock"}"""));
        foreach (var frame in new[] { """{"type":"connected"}""", "{}", "not json", """{"type":5}""", """{"type":{}}""", "[1]" })
        {
            Assert.Equal(RealtimeSignal.None, RealtimeFrame.Read(frame));
        }
    }
}
