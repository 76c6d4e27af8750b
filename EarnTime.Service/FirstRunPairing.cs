using EarnTime.Core;

namespace EarnTime.Service;

/// <summary>
/// Pairs this computer on first run. The agent is a Windows Service, and Session 0 has nobody in
/// it, so the code is only shown once somebody is logged in to an interactive session. The backend
/// is polled until the link is claimed, and the credentials are then handed to the pairing store.
/// </summary>
public sealed class FirstRunPairing
{
    /// <summary>How long we wait between asking the backend whether this device has been linked.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>How long we sleep between checks for a logged-in session while not yet paired.</summary>
    public static readonly TimeSpan LogonPollInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Each failed open, failed poll, expiry or failed save doubles the wait from 2s: 2, 4, 8, 16,
    /// 32, then held at 60s.
    /// </summary>
    private static readonly TimeSpan RetryFloor = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryCeiling = TimeSpan.FromMinutes(1);

    // Stop displaying the link this far ahead of the backend expiring it, so the child never tries
    // to use a QR that expires mid-scan.
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(1);

    // Bounds on how long one link is shown. The floor keeps a backend that hands back an
    // already-expired link from spinning us in a loop.
    private static readonly TimeSpan MinimumDisplay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MaximumDisplay = TimeSpan.FromMinutes(15);

    private readonly IPairingScreen _screen;
    private readonly IPairingClient _client;
    private readonly IPairingStore _store;
    private readonly Func<bool> _interactiveSessionReady;
    private readonly IAgentLogger _log;
    private readonly Action<PairingProgress> _report;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Clock and delay are injectable so the loop's timing can be driven without real waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public FirstRunPairing(
        IPairingScreen screen,
        IPairingClient client,
        IPairingStore store,
        Func<bool> interactiveSessionReady,
        IAgentLogger log,
        Action<PairingProgress>? report = null,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _screen = screen;
        _client = client;
        _store = store;
        _interactiveSessionReady = interactiveSessionReady;
        _log = log;
        _report = report ?? (_ => { });
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _delay = delay ?? ((d, t) => Task.Delay(d, t));
    }

    /// <summary>
    /// Waits until this computer is paired, returning the credentials it minted, or null when it
    /// was already paired. When the wait is cancelled the window is dismissed and null comes back.
    /// </summary>
    public async Task<PairingCredentials?> RunAsync(string deviceName, CancellationToken cancellationToken)
    {
        // Cancellation is mapped to a closed window and a null result, so the caller never sees
        // OperationCanceledException from here.
        try
        {
            return await PairAsync(deviceName, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _screen.Close();
            return null;
        }
    }

    private async Task<PairingCredentials?> PairAsync(string deviceName, CancellationToken cancellationToken)
    {
        LiveSession? live = null;
        // One backoff value is shared by every failure kind, so a run of mixed failures keeps
        // growing it; only a Pending answer resets it.
        var retry = RetryFloor;
        var waitingForLogon = false;

        while (!cancellationToken.IsCancellationRequested)
        {
            // Checked every pass, not once at start: the device can be paired elsewhere while this
            // window is open, and what is already stored is never overwritten.
            if (_store.IsPaired)
            {
                _log.Info("This computer was paired elsewhere; completing the pairing screen");
                _report(PairingProgress.Paired);
                _screen.Complete();
                return null;
            }

            // Session 0 has nobody logged in, so the code is only shown once an interactive
            // session exists.
            if (!_interactiveSessionReady())
            {
                // The flag only keeps the log to one line per logged-off stretch; the check itself
                // repeats every 10 seconds.
                if (!waitingForLogon)
                {
                    _log.Info("Not paired; waiting for somebody to log in before showing the code");
                    waitingForLogon = true;
                }
                // Dropping the live session means a new code and a new verifier are requested
                // after the next logon, not the one shown before.
                live = null;
                _screen.Close();
                await _delay(LogonPollInterval, cancellationToken);
                continue;
            }
            waitingForLogon = false;

            // A new request is opened when there is none live or the current one is due for refresh.
            if (live is null || _now() >= live.RefreshAt)
            {
                var opened = await OpenSessionAsync(deviceName, cancellationToken);
                // Null covers both a null session from the backend and any error other than
                // cancellation; the "no code" screen stays until an open succeeds.
                if (opened is null)
                {
                    _screen.ShowNoCode();
                    await _delay(retry, cancellationToken);
                    retry = Backoff(retry);
                    continue;
                }
                live = opened;
                _report(PairingProgress.Waiting);
            }

            // Shown on every pass, including each 2-second Pending poll, with the same link until
            // the session is replaced.
            _screen.ShowCode(live.Link);

            var result = await PollAsync(live, cancellationToken);
            if (result is null)
            {
                await _delay(retry, cancellationToken);
                retry = Backoff(retry);
                continue;
            }

            switch (result.Value.Result)
            {
                // A Claimed answer without credentials matches no case before default and is
                // treated as Pending.
                case PairingPollResult.Claimed when result.Value.Credentials is not null:
                    // Completed only once the credentials are stored; if they cannot be, start over
                    // with a new request rather than report a pairing that was never saved.
                    if (_store.TrySave(result.Value.Credentials))
                    {
                        _report(PairingProgress.Paired);
                        _screen.Complete();
                        return result.Value.Credentials;
                    }
                    _log.Error("Paired but could not store the credentials; starting over");
                    // Clearing live forces a fresh session with a new verifier; the claimed
                    // credentials are dropped.
                    live = null;
                    await _delay(retry, cancellationToken);
                    retry = Backoff(retry);
                    continue;

                case PairingPollResult.Expired:
                    _log.Info("Pairing code expired; showing a new one");
                    _report(PairingProgress.Expired);
                    live = null;
                    await _delay(retry, cancellationToken);
                    retry = Backoff(retry);
                    continue;

                case PairingPollResult.Pending:
                default:
                    // Pending is a normal answer and not a trouble, so it clears any backed-off
                    // delay: a connection that came back should be ridden, not waited out.
                    retry = RetryFloor;
                    await _delay(PollInterval, cancellationToken);
                    continue;
            }
        }

        // Reached only when cancellation is seen at the loop check rather than inside an awaited
        // call.
        _screen.Close();
        return null;
    }

    private async Task<LiveSession?> OpenSessionAsync(string deviceName, CancellationToken cancellationToken)
    {
        // A random verifier, sent only as a hash when the session opens; the raw value is presented
        // when polling, so only this process can collect the result.
        var verifier = QrPairing.NewVerifier();
        try
        {
            // Only the hash goes out here; the raw verifier stays in LiveSession for PollAsync.
            var session = await _client.StartAsync(deviceName, QrPairing.HashVerifier(verifier), cancellationToken);
            if (session is null)
            {
                return null;
            }
            // RefreshAt is computed from the local clock at open time, so clock skew against the
            // backend's ExpiresAt shifts how long the code is shown.
            return new LiveSession(session.Token, session.Link, verifier, RefreshAt(_now(), session.ExpiresAt));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _log.Warn("Could not open a pairing session", new { error = ex.Message });
            return null;
        }
    }

    private async Task<(PairingPollResult Result, PairingCredentials? Credentials)?> PollAsync(LiveSession live, CancellationToken cancellationToken)
    {
        try
        {
            return await _client.PollAsync(live.Token, live.Verifier, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Anything the client throws is logged and retried, so a broken poll can never take
            // the whole pairing loop down.
            _log.Warn("Pairing poll failed", new { error = ex.Message });
            return null;
        }
    }

    // Pulled out so it is testable on its own and readable at the call site – the backend says when
    // a link expires, and we honour that rather than inventing our own lifetime, but we act a little
    // early so a child never gets a QR that has died in their hand.
    internal static DateTimeOffset RefreshAt(DateTimeOffset now, DateTimeOffset expiresAt)
    {
        // Example: expires 10 minutes out gives 9 minutes shown; 30 minutes out is clamped to 15;
        // 30 seconds out or already past is raised to 1 minute.
        var lifetime = (expiresAt - now) - ExpiryMargin;
        if (lifetime < MinimumDisplay)
        {
            // The 1-minute floor can outlast the backend's expiry, in which case the poll reports
            // Expired before this refresh time.
            lifetime = MinimumDisplay;
        }
        if (lifetime > MaximumDisplay)
        {
            lifetime = MaximumDisplay;
        }
        return now + lifetime;
    }

    // Doubling until it is about a minute, so a family with no internet reconnects quickly once it
    // comes back but we do not hammer anything while it stays down.
    internal static TimeSpan Backoff(TimeSpan current)
    {
        // Doubling a value at or above the ceiling still returns the ceiling, so calls past one
        // minute stay at one minute.
        var next = current + current;
        return next > RetryCeiling ? RetryCeiling : next;
    }

    /// <summary>Everything needed while one on-screen code is alive – its own random verifier, its
    /// own link, and when to stop showing it.</summary>
    private sealed record LiveSession(string Token, string Link, string Verifier, DateTimeOffset RefreshAt);
}
