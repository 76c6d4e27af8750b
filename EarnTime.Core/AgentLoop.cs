using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EarnTime.Core;

/// <summary>What one pass of the enforcement loop concluded.</summary>
/// <param name="ShouldUninstall">The server revoked this device — the caller must let go of
/// the screen and stop running.</param>
/// <param name="ClockSkewSeconds">How far the wall clock moved since the last pass, or null
/// when it behaved. Reported so it shows up in the parent's history.</param>
/// <param name="ServerReachable">Whether this pass reached the server at all. Feeds the
/// panic-unlock cancellation: one successful answer may mean a respawn under the same id.</param>
public sealed record TickOutcome(
    EnforcementState Enforcement,
    bool ShouldUninstall,
    int? ClockSkewSeconds,
    bool ServerReachable);

/// <summary>One device's enforcement loop: keeps a grant, counts this device's own screen
/// time, uploads it, and decides lock or release on a schedule.</summary>
/// <remarks>
/// Deliberately free of effects — no screen to cover, no timer to own, no red panel to
/// recolour — so the whole loop runs under test. The platform host owns those.
/// The host supplies the clock, the monitor, and the periodic tick; this class supplies
/// every decision.
///
/// Network calls are best-effort: a fetch that fails is retried on a later tick, and
/// `RunningOnStaleGrant` lets an already-running session be cut off before the grant expires.
/// </remarks>
public sealed class AgentLoop
{
    /// <summary>How often a fresh grant is fetched.</summary>
    public static readonly TimeSpan GrantRefreshInterval = TimeSpan.FromMinutes(15);

    /// <summary>How often this device's usage is uploaded while it is running.</summary>
    public static readonly TimeSpan UsageFlushInterval = TimeSpan.FromMinutes(5);

    /// <summary>A clock change beyond this is reported as a skew, not a normal tick length.</summary>
    public static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromMinutes(2);

    private readonly AgentApiClient _api;
    private readonly AgentStateStore _store;
    private readonly EnforcementEngine _engine;
    private readonly UsageTracker _usage;
    private readonly MonotonicClock _clock;
    private readonly byte[] _grantPublicKey;
    private readonly string _deviceId;
    private readonly string _agentVersion;

    private GrantPayload? _grant;
    private string? _grantToken;

    /// <summary>Whether the server has answered at all this pass. Cleared at the start of a
    /// tick, set by whichever fetch succeeds, read at the end to feed the panic-unlock
    /// reachability signal.</summary>
    private bool _serverAnsweredThisTick;

    private DateTimeOffset _lastGrantFetch = DateTimeOffset.MinValue;
    private DateTimeOffset _lastUsageFlush = DateTimeOffset.MinValue;

    public AgentLoop(
        AgentApiClient api,
        AgentStateStore store,
        UsageTracker usage,
        MonotonicClock clock,
        byte[] grantPublicKey,
        string deviceId,
        string agentVersion)
    {
        _api = api;
        _store = store;
        _engine = new EnforcementEngine();
        _usage = usage;
        _clock = clock;
        _grantPublicKey = grantPublicKey;
        _deviceId = deviceId;
        _agentVersion = agentVersion;
    }

    /// <summary>What is enforcing right now — null until the first grant lands. Exposed so the
    /// status command and the tray can show the used/limit the engine is acting on, which is a
    /// different number from the usage tracker's raw count.</summary>
    public GrantPayload? CurrentGrant => _grant;

    /// <summary>Ask the server for more time. Returns its answer verbatim.</summary>
    public Task<TimeRequestOutcome> RequestTimeAsync(int minutes, CancellationToken cancellationToken = default)
        => _api.RequestTimeAsync(minutes, cancellationToken);

    /// <summary>Pick up where the previous run stopped.</summary>
    /// <remarks>A persisted grant is only used again after it has been reverified here.</remarks>
    public void RestoreFromDisk(DateTimeOffset now)
    {
        // Usage is restored only when a date was saved; otherwise the tracker keeps its starting
        // state.
        var state = _store.Load();
        if (state.LocalDate is not null)
            _usage.Restore(state.LocalDate, state.ActiveMinutes, state.IdleMinutes);

        if (state.GrantToken is null)
            return;

        // Judged against the time passed in, so after a long power-off the cached grant may come
        // back Expired.
        var result = GrantVerifier.Verify(state.GrantToken, _grantPublicKey, _deviceId, now);

        // `Expired` is fine here and worth understanding: the signature verified, so this grant
        // was genuine. It stays in use while the server is unreachable — a child with a running
        // timer is not cut off because the network dropped — and `RunningOnStaleGrant` is what
        // lets that timer be killed later. Only a forged signature is refused outright.
        if (result.Payload is not null && result.Rejection != GrantRejection.BadSignature)
        {
            _grant = result.Payload;
            _grantToken = state.GrantToken;
        }
    }

    /// <summary>One pass of the enforcement loop, called once per tick by the host.</summary>
    /// <param name="now">Wall-clock now. Validity of the grant window is judged against this —
    /// the window has to be true in the child's timezone, not the server's.</param>
    /// <param name="localDate">yyyy-MM-dd in the child's timezone, for rolling the usage day.</param>
    /// <param name="screenLocked">The interactive desktop's lock state, from the session
    /// monitor. Never inferred from time away.</param>
    public async Task<TickOutcome> TickAsync(
        DateTimeOffset now, string localDate, bool screenLocked, CancellationToken cancellationToken = default)
    {
        // Cleared first so a reachable flag from an earlier tick never carries over; only a fetch
        // in this tick can set it.
        _serverAnsweredThisTick = false;

        _usage.Sample(screenLocked);

        var closedDay = _usage.RollOverIfNeeded(localDate);
        // A closed day is flushed at once, outside the five-minute interval, so its totals are
        // queued before today's count replaces them.
        if (closedDay is not null)
            await FlushUsageAsync(closedDay, now, cancellationToken);

        if (now - _lastGrantFetch >= GrantRefreshInterval)
            await RefreshGrantAsync(now, cancellationToken);

        await ApplyPendingCommandsAsync(now, cancellationToken);

        // Timed from the last attempt, so a failed upload waits the full five minutes while its
        // report stays queued.
        if (now - _lastUsageFlush >= UsageFlushInterval)
            await FlushUsageAsync(null, now, cancellationToken);

        // Decide with what we know now, even if the fetches above failed.
        var state = _engine.Evaluate(_grant, _usage, now, screenLocked);

        // Runs after any flush has saved its pending list; Persist reloads the file, so that list
        // is kept.
        Persist();

        var skew = _clock.ClockSkew();
        // Skew is only reported beyond two minutes in either direction, and the cast truncates
        // toward zero: -150.7 s is reported as -150, and 90 s as null.
        return new TickOutcome(
            state,
            _api.DeviceRevoked,
            Math.Abs(skew.TotalSeconds) > ClockSkewTolerance.TotalSeconds ? (int)skew.TotalSeconds : null,
            _serverAnsweredThisTick);
    }

    private async Task RefreshGrantAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Stamped before the call, so a failed or unverifiable fetch is not retried until the next
        // 15-minute interval comes round.
        _lastGrantFetch = now;

        var response = await _api.GetGrantAsync(cancellationToken);
        if (response is null)
            return;

        // Any answer counts as reaching the server, even one that fails verification below.
        _serverAnsweredThisTick = true;

        // Verified here and not by the server: the device is the enforcement point, and this
        // public key ships in the same install as the code that calls it.
        var result = GrantVerifier.Verify(response.Grant, _grantPublicKey, _deviceId, now);
        // An answer that fails verification leaves the grant already held in force; a bad answer
        // never clears it.
        if (!result.Valid)
            return;

        // A grant that grew re-arms the warnings — otherwise extending the child's time yields
        // no "time is up" message for the rest of the day.
        var previousAllowed = _grant?.AllowedMinutes;
        _grant = result.Payload;
        _grantToken = response.Grant;

        // Only growth re-arms the warnings. A first grant, with no previous allowance, re-arms
        // nothing, and neither does an equal or smaller one: 60 to 90 re-arms, 90 to 60 does not.
        if (previousAllowed is int old && result.Payload!.AllowedMinutes > old)
            _engine.ResetWarnings();
    }

    private async Task ApplyPendingCommandsAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Polled on every tick rather than on the grant interval, so a parent's command takes
        // effect within one tick.
        var commands = await _api.GetCommandsAsync(cancellationToken);
        if (commands is null)
            return;

        // An answer with no commands still counts as reaching the server.
        _serverAnsweredThisTick = true;
        foreach (var command in commands)
        {
            switch (command.Type)
            {
                // These three force a refetch and always re-arm the warnings, even when the
                // allowance did not grow.
                case "unlock":
                case "permission_changed":
                case "refresh_grant":
                    _lastGrantFetch = DateTimeOffset.MinValue;
                    await RefreshGrantAsync(now, cancellationToken);
                    _engine.ResetWarnings();   // newly granted time re-arms the warnings
                    break;

                // Only refetches; the lock itself comes from the engine evaluating the new grant
                // later in this tick.
                case "lock":
                    _lastGrantFetch = DateTimeOffset.MinValue;
                    await RefreshGrantAsync(now, cancellationToken);
                    break;

                case "revoke":
                    // Handled by _api.DeviceRevoked on the next call; drop local state now so a
                    // restart after an uninstall cannot re-enforce off a cached grant.
                    _store.Clear();
                    // With no grant held, the engine evaluates against null for the rest of this
                    // tick.
                    _grant = null;
                    _grantToken = null;
                    break;
            }
        }
    }

    private async Task FlushUsageAsync(ClosedDay? closedDay, DateTimeOffset now, CancellationToken cancellationToken)
    {
        _lastUsageFlush = now;

        // Reloaded from disk so that reports left by an earlier failed upload go out together with
        // this one.
        var state = _store.Load();
        var pending = new List<PendingUsage>(state.PendingUsage);

        var date = closedDay?.LocalDate ?? _usage.LocalDate;
        var active = closedDay?.ActiveMinutes ?? _usage.ActiveMinutes;
        var idle = closedDay?.IdleMinutes ?? _usage.IdleMinutes;

        // A day with no recorded minutes queues nothing new, but reports already queued are still
        // sent.
        if (active > 0 || idle > 0)
        {
            // Not idempotent server-side — each report is stored. So a totals-so-far snapshot
            // collapses onto a single queued session per local date rather than accumulating one
            // report per flush, and a re-send after an ambiguous failure simply overwrites it.
            pending.RemoveAll(p => p.ClientSessionId == SessionId(date));
            // Minutes become seconds: 42 active minutes are sent as 2520. An open day has no end
            // time; a closed day ends at 23:59:59.
            pending.Add(new PendingUsage(
                SessionId(date),
                StartedAt: date + "T00:00:00Z",
                EndedAt: closedDay is null ? null : date + "T23:59:59Z",
                ActiveSeconds: active * 60,
                IdleSeconds: idle * 60));
        }

        if (pending.Count == 0)
            return;

        // On failure the whole list is kept and saved, so everything queued is re-sent on the next
        // flush.
        if (await _api.ReportUsageAsync(pending, cancellationToken))
            pending.Clear();

        _store.Save(state with { PendingUsage = pending });
    }

    /// <summary>Stable per device and per day, so a re-send is recognisably the same report.</summary>
    private string SessionId(string localDate) => _deviceId + ":" + localDate;

    /// <summary>Rewrite the state file, preserving what this class does not own.</summary>
    /// <remarks>Read-modify-write rather than a fresh object: the file also holds the pairing
    /// fields, which this class never touches.</remarks>
    private void Persist()
    {
        var state = _store.Load();
        _store.Save(state with
        {
            GrantToken = _grantToken,
            LocalDate = _usage.LocalDate,
            ActiveMinutes = _usage.ActiveMinutes,
            IdleMinutes = _usage.IdleMinutes,
        });
    }
}
