using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace EarnTime.Core;

/// <summary>One device's full enforcement loop: the effectful shell around the pure decisions.</summary>
/// <remarks>
/// The decisions live in <see cref="AgentLoop"/>; this class turns them into the effects the
/// host provides through its seams — the screen, the session monitor and the log — so the
/// whole loop runs under test.
/// </remarks>
public sealed class AgentService
{
    /// <summary>How often the loop wakes. Fast enough that a child cannot use the machine for a
    /// perceptible stretch past the end of their time; slow enough to be free.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(20);

    private readonly AgentLoop _loop;
    private readonly IScreenController _screen;
    private readonly ISessionMonitor _session;
    private readonly IAgentLogger _log;
    private readonly Func<string, string> _localDateFor;

    private bool _locked;
    private DenyReason _lastReason = DenyReason.None;

    /// <summary>Defaults to a plain <see cref="EnforcementAction.Allow"/> so a status
    /// request that lands before the first tick has something honest to report.</summary>
    private EnforcementState _lastState = new(EnforcementAction.Allow, DenyReason.None, 0, null, false);

    private readonly PanicUnlockState _panic = new();
    private readonly RequestThrottle _requests = new();

    public AgentService(
        AgentLoop loop,
        IScreenController screen,
        ISessionMonitor session,
        IAgentLogger log,
        Func<string, string> localDateFor)
    {
        _loop = loop;
        _screen = screen;
        _session = session;
        _log = log;
        _localDateFor = localDateFor;
    }

    /// <summary>Whether this service currently holds the screen locked.</summary>
    public bool IsLocked => _locked;

    /// <summary>Answer the pipe's <c>STATUS</c> from what the loop already knows — no network
    /// round trip, so the tray UI cannot be blocked by the server being slow.</summary>
    public AgentStatus CurrentStatus(DateTimeOffset now) => new(
        Locked: _locked,
        Reason: _lastState.Reason.ToString(),
        Message: _locked ? DescribeReason(_lastState.Reason) : string.Empty,
        MinutesRemaining: Math.Max(0, _lastState.MinutesRemaining),
        Windows: _loop.CurrentGrant?.Windows ?? Array.Empty<string>(),
        Fresh: !_lastState.RunningOnStaleGrant,
        CanRequest: _lastState.Reason is DenyReason.OutsideWindow or DenyReason.LimitReached or DenyReason.CapReached,
        UpdatedAt: now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));

    /// <summary>Ask the server for time. Throttled, and a refusal does not burn the
    /// window: only a report that actually left this machine starts the clock.</summary>
    public async Task<TimeRequestOutcome> RequestTimeAsync(
        int minutes, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // A throttled call never reaches the server and is reported as AlreadyPending.
        if (!_requests.TryAccept(now))
            return TimeRequestOutcome.AlreadyPending;

        var outcome = await _loop.RequestTimeAsync(minutes, cancellationToken);

        // A refused or failed request clears the throttle so the child can retry at once; only a
        // created or already-pending request keeps the two-minute wait.
        if (outcome is not (TimeRequestOutcome.Sent or TimeRequestOutcome.AlreadyPending))
            _requests.Reset();

        return outcome;
    }

    /// <summary>True while a panic unlock holds the screen open.</summary>
    public bool PanicUnlockActive(DateTimeOffset now) => _panic.IsActive(now);

    /// <summary>Verify a panic-unlock code and, if it matches, hold the screen open.</summary>
    public bool TryPanicUnlock(string deviceSecret, string code, DateTimeOffset now)
    {
        if (!PanicUnlock.Verify(deviceSecret, code, now))
            return false;

        // The screen is unlocked directly rather than through Release, so it happens even when
        // this service does not think it holds the lock.
        _panic.Activate(now);
        _screen.Unlock();
        _locked = false;
        _log.Warn("Panic unlock accepted", new { _panic.ActiveUntil });
        return true;
    }

    /// <summary>One pass of the enforcement loop, called once per tick by the host.</summary>
    /// <returns>The outcome, so a test can assert behaviour without inspecting the screen.</returns>
    public async Task<TickOutcome> RunOnceAsync(
        DateTimeOffset now, string timezone, CancellationToken cancellationToken = default)
    {
        // Recomputed on every tick from the timezone passed in, so a timezone change applies on
        // the next pass.
        var localDate = _localDateFor(timezone);
        var screenLocked = _session.IsScreenLocked;

        var outcome = await _loop.TickAsync(now, localDate, screenLocked, cancellationToken);

        // Checked *before* the panic window — deliberately: a revoked device must be let go of
        // even while this screen is being held open by hand.
        if (outcome.ShouldUninstall)
        {
            _log.Warn("Device revoked; releasing the screen", null);
            _screen.Unlock();
            _locked = false;
            return outcome;
        }

        if (outcome.ClockSkewSeconds is { } skew)
            _log.Warn("System clock moved", new { SkewSeconds = skew });

        // A server answer may mean a respawn under the same device id.
        if (outcome.ServerReachable && _panic.IsActive(now))
        {
            // Any server answer this tick counts, even one whose grant then failed verification.
            _panic.CancelOnFreshGrant();
            _log.Info("Panic unlock cancelled — server reachable again", null);
        }

        // A valid panic unlock holds the screen open. Block/limit/request state stays true on the
        // device and is reported in the status rather than enforced.
        if (_panic.IsActive(now))
        {
            // Reason and remaining minutes are kept so the status still shows why the screen would
            // be locked; only the action is overridden.
            _lastState = outcome.Enforcement with { Action = EnforcementAction.Allow };
            Release();
            return outcome;
        }

        _lastState = outcome.Enforcement;
        Apply(outcome.Enforcement);
        return outcome;
    }

    /// <summary>Turn a decision into the one effect the outside world can see.</summary>
    private void Apply(EnforcementState state)
    {
        switch (state.Action)
        {
            case EnforcementAction.Lock:
                // Called on every locked tick so the lock is reasserted; only a new lock or a
                // changed reason is logged.
                _screen.Lock(state.Reason, DescribeReason(state.Reason));
                if (!_locked || _lastReason != state.Reason)
                    _log.Info("Screen locked", new { Reason = state.Reason.ToString() });
                _locked = true;
                _lastReason = state.Reason;
                break;

            // Must stay above the plain Warn case, which would otherwise take warnings that carry
            // a threshold.
            case EnforcementAction.Warn when state.WarningAtMinutes is { } at:
                Release();
                // Release comes first, so a warning never shows over a held lock.
                _screen.Warn(at);
                break;

            // A warning with no threshold behaves exactly like Allow.
            case EnforcementAction.Warn:
            case EnforcementAction.Allow:
                Release();
                break;
        }
    }

    private void Release()
    {
        // The flag keeps a screen that is already released from being released again on
        // every tick.
        if (!_locked)
            return;

        _screen.Unlock();
        _locked = false;
        // Cleared so the next lock is logged even when it has the same reason as the last.
        _lastReason = DenyReason.None;
        _log.Info("Screen released", null);
    }

    /// <summary>Child-facing text for why the screen is locked.</summary>
    public static string DescribeReason(DenyReason reason) => reason switch
    {
        DenyReason.BlockedByParent => "Tėvai laikinai išjungė kompiuterį.",
        DenyReason.DayDisabled => "Šiandien prie kompiuterio nenumatyta.",
        DenyReason.OutsideWindow => "Dar ne laikas. Laikas dar liko — tik ne dabar.",
        DenyReason.LimitReached => "Šiandienos laikas baigėsi.",
        DenyReason.CapReached => "Pasiekta dienos riba.",
        _ => "Kompiuteris užrakintas.",
    };
}
