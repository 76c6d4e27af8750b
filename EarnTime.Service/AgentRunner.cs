using System.Globalization;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using EarnTime.Core;

namespace EarnTime.Service;

/// <summary>
/// The agent as its start joins it: pairs this computer when it is not paired yet, then runs the
/// enforcement passes, the realtime channel and the tray's pipe until it is stopped or revoked.
/// </summary>
public sealed class AgentRunner
{
    private static readonly string Version = typeof(AgentRunner).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    private readonly string _apiUrl;
    private readonly byte[] _grantPublicKey;
    private readonly AgentStateStore _store;
    private readonly ISessionMonitor _session;
    private readonly IAgentLogger _log;
    private readonly IScreenController _screen;
    private readonly IPairingScreen _pairingScreen;
    private readonly Func<HttpClient> _newHttp;
    private readonly string _pipeName;

    // A pass, a pipe command and a realtime signal never run on the agent at the same time.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _revoked = new();
    private AgentApiClient? _api;
    private AgentLoop? _loop;
    private AgentService? _service;
    private string _deviceSecret = string.Empty;
    private bool _realtimeConnected;

    public AgentRunner(
        string apiUrl,
        byte[] grantPublicKey,
        AgentStateStore store,
        ISessionMonitor session,
        IAgentLogger log,
        IScreenController screen,
        IPairingScreen pairingScreen,
        Func<HttpClient>? newHttp = null,
        string pipeName = AgentProtocol.PipeName)
    {
        _apiUrl = apiUrl;
        _grantPublicKey = grantPublicKey;
        _store = store;
        _session = session;
        _log = log;
        _screen = screen;
        _pairingScreen = pairingScreen;
        _newHttp = newHttp ?? (() => new HttpClient());
        _pipeName = pipeName;
    }

    /// <summary>Runs until <paramref name="cancellationToken"/> is cancelled or the device is revoked.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (!await PairAsync(cancellationToken))
        {
            return;
        }

        var state = Start();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _revoked.Token);
        using var realtime = new RealtimeChannel(_apiUrl, state.DeviceToken!, (_, token) => PassAsync(token), OnConnectionChanged);
        try
        {
            await Task.WhenAll(realtime.RunAsync(stop.Token), ServePipeAsync(stop.Token), TickAsync(stop.Token));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
    }

    /// <summary>True once this computer is paired, pairing it first when it is not.</summary>
    public async Task<bool> PairAsync(CancellationToken cancellationToken)
    {
        var store = new AgentStatePairingStore(_store, _log);
        if (store.IsPaired)
        {
            return true;
        }

        var client = new HttpPairingClient(_newHttp(), _apiUrl, Version, Environment.OSVersion.ToString());
        // Nobody can scan a code in a session without a user, so the code waits for one.
        var pairing = new FirstRunPairing(_pairingScreen, client, store, () => _session.CurrentUser is not null, _log);
        await pairing.RunAsync(Environment.MachineName, cancellationToken);
        return store.IsPaired;
    }

    /// <summary>Creates the enforcement classes from the stored pairing and picks up the last run's state.</summary>
    public AgentState Start()
    {
        var state = _store.Load();
        var clock = new MonotonicClock();
        var usage = new UsageTracker(() => clock.Elapsed, () => _session.IdleTime, LocalDate(TimeZoneInfo.Local.Id));
        _api = new AgentApiClient(_newHttp(), _apiUrl, state.DeviceToken!);
        _loop = new AgentLoop(_api, _store, usage, clock, _grantPublicKey, state.DeviceId!, Version);
        _loop.RestoreFromDisk(DateTimeOffset.UtcNow);
        _service = new AgentService(_loop, _screen, _session, _log, LocalDate);
        _deviceSecret = state.DeviceSecret ?? string.Empty;
        return state;
    }

    /// <summary>One enforcement pass and a heartbeat; a revoked device stops the agent.</summary>
    public async Task<TickOutcome> PassAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The grant's windows are judged on its local hour, so now is taken in its timezone.
            var timezone = _loop!.CurrentGrant?.Timezone ?? TimeZoneInfo.Local.Id;
            var now = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, timezone);
            var outcome = await _service!.RunOnceAsync(now, timezone, cancellationToken);
            await _api!.HeartbeatAsync(Version, now, cancellationToken);
            var enforcement = outcome.Enforcement;
            _log.Info("Pass", new { enforcement.Action, enforcement.Reason, enforcement.MinutesRemaining, Grant = _loop.CurrentGrant is not null });
            if (outcome.ShouldUninstall)
            {
                _revoked.Cancel();
            }
            return outcome;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The answer to one line from the tray, as <see cref="AgentProtocol"/> describes.</summary>
    public async Task<string> AnswerAsync(string line, CancellationToken cancellationToken)
    {
        var parsed = AgentProtocol.Parse(line);
        if (parsed.Command == AgentProtocol.Command.Invalid)
        {
            return AgentProtocol.Error;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var now = DateTimeOffset.UtcNow;
            return parsed.Command switch
            {
                AgentProtocol.Command.Status => _service!.CurrentStatus(now).ToJson(),
                AgentProtocol.Command.Request => await _service!.RequestTimeAsync(parsed.Minutes, now, cancellationToken) switch
                {
                    TimeRequestOutcome.Sent => AgentProtocol.Ok,
                    TimeRequestOutcome.AlreadyPending => AgentProtocol.TooSoon,
                    TimeRequestOutcome.LimitReached => AgentProtocol.Denied,
                    _ => AgentProtocol.Error,
                },
                _ => _service!.TryPanicUnlock(_deviceSecret, parsed.Code, now) ? AgentProtocol.Ok : AgentProtocol.Denied,
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task TickAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await PassAsync(cancellationToken);
            await Task.Delay(AgentService.TickInterval, cancellationToken);
        }
    }

    private async Task ServePipeAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await using var pipe = CreatePipe();
            await pipe.WaitForConnectionAsync(cancellationToken);
            try
            {
                using var reader = new StreamReader(pipe);
                await using var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
                while (await reader.ReadLineAsync(cancellationToken) is { } line)
                {
                    await writer.WriteLineAsync(await AnswerAsync(line, cancellationToken));
                }
            }
            catch (IOException)
            {
                // A tray that hangs up mid-answer ends only its own connection.
            }
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        // The agent runs as LocalSystem and the tray as the logged-in user, who may only read and write.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            _pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private void OnConnectionChanged(bool connected)
    {
        // The channel reports a disconnect after every failed attempt; only a change is logged.
        if (connected != _realtimeConnected)
        {
            _realtimeConnected = connected;
            _log.Info(connected ? "Realtime channel connected" : "Realtime channel disconnected");
        }
    }

    private static string LocalDate(string timezone) =>
        TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, timezone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
