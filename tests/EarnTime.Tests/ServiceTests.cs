/*
 * Drives AgentRunner through its pairing, pass, realtime, revoke, tray pipe and heartbeat paths.
 * Each test saves a paired or unpaired state in its own TempState, builds a runner whose HTTP
 * clients all share one FakeApi, and calls Start before PassAsync or AnswerAsync, or uses RunAsync
 * for the full loop. Results are read back from the saved state, the text written to the captured
 * screen and the recorded API calls. Api answers grants signed with Grants, an empty command list
 * and 200 for the rest, and its more hook can take over any call by returning a non-null response.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using EarnTime.Service;

namespace EarnTime.Tests;

/// <summary>The agent's jobs through <see cref="AgentRunner"/>, as its start joins the classes.</summary>
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// The UTC date, which Paired saves as the local date unless a test gives another.
    /// </summary>
    private static readonly string Today = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
    private readonly TempState _temp = new();
    /// <summary>
    /// Collects everything the console screen writes, so that tests can match screen lines.
    /// </summary>
    private readonly StringWriter _screen = new();
    /// <summary>
    /// A random suffix gives each test instance its own pipe name, so runs at the same time never
    /// connect to each other's tray pipe.
    /// </summary>
    private readonly string _pipe = "EarnTime.Test." + Guid.NewGuid().ToString("N")[..8];

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Saves credentials, an optional cached grant and the day's minutes, so the runner starts as a
    /// paired device.
    /// </summary>
    private void Paired(int activeMinutes = 0, string? localDate = null, string? grant = null) => _temp.Store().Save(new AgentState
    {
        DeviceId = "dev-1", DeviceToken = "token", DeviceSecret = "secret",
        GrantToken = grant, LocalDate = localDate ?? Today, ActiveMinutes = activeMinutes,
    });

    private AgentRunner Runner(FakeApi api, string apiUrl = "http://127.0.0.1:1")
    {
        // Synchronized because RunAsync writes from its own tasks while the test reads the text.
        // The same object serves as both screen arguments.
        var screen = new ConsoleScreen(TextWriter.Synchronized(_screen));
        // disposeHandler: false keeps the shared FakeApi alive when the runner disposes a client
        // it made, so later clients and the test's call list still work.
        return new AgentRunner(apiUrl, Grants.PublicKey, _temp.Store(), new UnsupportedSessionMonitor(), new ConsoleAgentLogger(),
            screen, screen, () => new HttpClient(api, disposeHandler: false), _pipe);
    }

    /// <summary>A paired device's control API: the grant given, no commands, and 200 to the rest.</summary>
    private static FakeApi Api(Func<GrantPayload>? grant = null, Func<string, HttpResponseMessage?>? more = null) =>
        new((_, call) => more?.Invoke(call) ?? call switch
        {
            "GET agent/grant" => FakeApi.Json(new { grant = Grants.Sign(grant?.Invoke() ?? Grants.Payload()), keyId = "k" }),
            "GET agent/commands" => FakeApi.Json(Array.Empty<DeviceCommand>()),
            _ => FakeApi.Json(new { clockSkewSeconds = 0 }),
        });

    /// <summary>
    /// The trailing space requires the exact call name before the body, so "POST agent/usage" does
    /// not also count longer paths.
    /// </summary>
    private static int Count(FakeApi api, string call) => api.Calls.Count(made => made.StartsWith(call + " "));

    /// <summary>
    /// Polls every 50 ms and fails the test once 10,000 ms have passed without the condition.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 10_000, "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task P1_an_unpaired_agent_shows_its_link_and_stores_the_claimed_credentials()
    {
        // Starting pairing returns a link, and every later call, that is each poll, reports the
        // code as claimed together with the child's name.
        var api = new FakeApi((_, call) => call == "POST agent/pair/start"
            ? FakeApi.Json(new { token = "t1", link = "http://api/pair/t1", expiresAt = DateTimeOffset.UtcNow.AddMinutes(10) })
            : FakeApi.Json(new { status = "claimed", deviceId = "dev-1", deviceToken = "token", panicSecret = "secret", childName = "Ona" }));

        Assert.True(await Runner(api).PairAsync(CancellationToken.None));

        var state = _temp.Store().Load();
        Assert.Equal(("dev-1", "token", "secret", "Ona"), (state.DeviceId, state.DeviceToken, state.DeviceSecret, state.ChildName));
        Assert.Contains("PAIRING open this link to pair: http://api/pair/t1", _screen.ToString());
    }

    [Fact]
    public async Task P1_a_refused_start_shows_no_code_and_an_expired_code_is_replaced()
    {
        var starts = 0;
        // The first start gets 503, giving "PAIRING no code"; the second issues t2, whose poll
        // query ends in t2 and reports expired; the third issues t3, which is claimed.
        var api = new FakeApi((request, call) => call == "POST agent/pair/start"
            ? ++starts == 1 ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                : FakeApi.Json(new { token = $"t{starts}", link = $"http://api/pair/t{starts}", expiresAt = DateTimeOffset.UtcNow.AddMinutes(10) })
            : request.RequestUri!.Query.EndsWith("t2") ? FakeApi.Json(new { status = "expired" })
            : FakeApi.Json(new { status = "claimed", deviceId = "dev-1", deviceToken = "token", panicSecret = "secret" }));
        var log = new ConsoleAgentLogger();
        var screen = new ConsoleScreen(_screen);
        // The delay does nothing, so the retries after the refused start and the expired code run
        // without waiting.
        var pairing = new FirstRunPairing(screen, new HttpPairingClient(new HttpClient(api), "http://api", "1.0", "os"),
            new AgentStatePairingStore(_temp.Store(), log), () => true, log, delay: (_, _) => Task.CompletedTask);

        var credentials = await pairing.RunAsync("PC", CancellationToken.None);

        Assert.Equal("dev-1", credentials!.DeviceId);
        // (?s) lets .* span line breaks, so this checks the order: no code, then t2, then t3, then
        // complete.
        Assert.Matches("(?s)PAIRING no code.*pair/t2.*pair/t3.*PAIRING complete", _screen.ToString());
    }

    [Fact]
    public async Task P2_a_pass_verifies_the_grant_and_locks_when_the_time_is_used_up()
    {
        Paired();
        // A grant of zero minutes leaves no time at all, so the first pass must lock.
        var runner = Runner(Api(() => Grants.Payload(min: 0)));
        runner.Start();

        var outcome = await runner.PassAsync(CancellationToken.None);

        Assert.Equal((EnforcementAction.Lock, DenyReason.LimitReached), (outcome.Enforcement.Action, outcome.Enforcement.Reason));
        Assert.Contains("SCREEN LOCKED LimitReached: " + AgentService.DescribeReason(DenyReason.LimitReached), _screen.ToString());
    }

    [Fact]
    public async Task P2_a_restart_resumes_the_days_minutes_and_windows_are_judged_on_the_grants_hour()
    {
        // Fourteen hours ahead of this machine, a window around the grant's local hour excludes this machine's.
        var local = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(14));
        // The window spans one hour from the grant's local hour, wrapping at midnight: at hour 23
        // it is 23:00-00:00.
        var grant = Grants.Payload(tz: "Pacific/Kiritimati", win: [$"{local.Hour:00}:00-{(local.Hour + 1) % 24:00}:00"]);
        // Fifty minutes saved for the grant zone's date stand for a restart partway through the
        // day.
        Paired(activeMinutes: 50, localDate: local.ToString("yyyy-MM-dd"), grant: Grants.Sign(grant));
        var api = Api(() => grant);
        var runner = Runner(api);
        runner.Start();

        var outcome = await runner.PassAsync(CancellationToken.None);

        // Sixty minutes, which STATUS reports for a fresh day in the pipe test, less the fifty
        // restored leaves 10, below the 15-minute warning point.
        Assert.Equal((EnforcementAction.Warn, 10, 15), (outcome.Enforcement.Action, outcome.Enforcement.MinutesRemaining, outcome.Enforcement.WarningAtMinutes));
        Assert.Contains("SCREEN WARNING 15 min left", _screen.ToString());
        // 50 restored minutes times 60 gives the 3000 seconds in the usage upload.
        Assert.Contains(api.Calls, call => call.StartsWith("POST agent/usage") && call.Contains("\"activeSeconds\":3000"));
    }

    [Fact]
    public async Task P3_lock_and_unlock_commands_take_effect_in_the_next_pass()
    {
        Paired();
        var permission = "allowed";
        var queued = new List<DeviceCommand>();
        // The grant's permission is read on each fetch, so changing permission below changes the
        // next grant.
        var runner = Runner(Api(() => Grants.Payload(perm: permission), call =>
        {
            if (call != "GET agent/commands") return null;
            // Commands are cleared once fetched, so each queued command is delivered in one pass
            // only.
            var commands = FakeApi.Json(queued.ToArray());
            queued.Clear();
            return commands;
        }));
        runner.Start();
        // A first pass with nothing queued, before the lock and unlock passes.
        await runner.PassAsync(CancellationToken.None);

        (permission, queued) = ("blocked", [new("c1", "lock", "")]);
        var locked = await runner.PassAsync(CancellationToken.None);
        (permission, queued) = ("allowed", [new("c2", "unlock", "")]);
        var released = await runner.PassAsync(CancellationToken.None);

        Assert.Equal(DenyReason.BlockedByParent, locked.Enforcement.Reason);
        Assert.Equal(EnforcementAction.Allow, released.Enforcement.Action);
        Assert.EndsWith("SCREEN UNLOCKED", _screen.ToString().Trim());
    }

    [Fact]
    public async Task P3_a_realtime_signal_runs_a_pass_at_once()
    {
        Paired();
        var api = Api();
        // Binding port 0 lets the system choose a free port; the probe is then stopped so that
        // HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        using var stop = new CancellationTokenSource();

        // The runner's API address is the listener, so its realtime connection arrives there as a
        // WebSocket request.
        var running = Runner(api, $"http://127.0.0.1:{port}").RunAsync(stop.Token);
        var context = await listener.GetContextAsync();
        using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        // One commands fetch means the first pass has run, so the signal below is sent after it.
        await WaitFor(() => Count(api, "GET agent/commands") == 1);
        await socket.SendAsync("""{"type":"commands"}"""u8.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None);

        // The next tick is twenty seconds away, so a second pass within the wait came from the signal.
        await WaitFor(() => Count(api, "GET agent/commands") == 2);
        // The realtime connection goes to /ws/agent and presents the saved device token in
        // x-device-token.
        Assert.Equal("/ws/agent", context.Request.Url!.AbsolutePath);
        Assert.Equal("token", context.Request.Headers["x-device-token"]);
        stop.Cancel();
        await running;
    }

    [Fact]
    public async Task P4_a_revoked_device_releases_the_screen_and_the_agent_stops()
    {
        Paired();
        // Every call gets 401, so RunAsync has to end by itself; WaitAsync fails the test after
        // ten seconds.
        var api = new FakeApi((_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized));

        await Runner(api).RunAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Contains("SCREEN UNLOCKED", _screen.ToString());
    }

    [Fact]
    public async Task P4_a_revoke_command_drops_the_pairing_and_the_cached_grant()
    {
        Paired();
        // Every commands fetch returns a revoke, which the pass must act on.
        var runner = Runner(Api(more: call => call == "GET agent/commands" ? FakeApi.Json(new[] { new DeviceCommand("c1", "revoke", "") }) : null));
        runner.Start();

        await runner.PassAsync(CancellationToken.None);

        var state = _temp.Store().Load();
        // Not paired and no grant means the revoke cleared the credentials and the cached grant.
        Assert.Equal((false, null), (state.IsPaired, state.GrantToken));
    }

    [Fact]
    public async Task P5_the_tray_pipe_answers_status_time_requests_and_panic_codes()
    {
        Paired();
        // Time requests get 201; everything else uses Api's defaults.
        var api = Api(more: call => call == "POST agent/request-time" ? new HttpResponseMessage(HttpStatusCode.Created) : null);
        using var stop = new CancellationTokenSource();
        var running = Runner(api).RunAsync(stop.Token);
        // The first heartbeat shows the runner has started its loop before the test connects to
        // the pipe.
        await WaitFor(() => Count(api, "POST agent/heartbeat") == 1);

        using (var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut))
        {
            await pipe.ConnectAsync(5_000);
            using var reader = new StreamReader(pipe);
            // The pipe speaks one command per line: AutoFlush sends each line at once, and "\n"
            // ends it.
            using var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
            async Task<string> Ask(string line)
            {
                await writer.WriteLineAsync(line);
                return await reader.ReadLineAsync() ?? "";
            }

            // A fresh day with no active minutes reports the full sixty minutes.
            Assert.Equal(60, AgentStatus.FromJson(await Ask("STATUS")).MinutesRemaining);
            Assert.Equal("OK", await Ask("REQUEST 30"));
            // The same request again right after an accepted one is refused as too soon.
            Assert.Equal("TOO_SOON", await Ask("REQUEST 30"));
            // A code generated now from "secret", the panic secret saved by Paired, unlocks.
            Assert.Equal("OK", await Ask("UNLOCK " + PanicUnlock.Generate("secret", DateTimeOffset.UtcNow)));
            Assert.Equal("DENIED", await Ask("UNLOCK AAAAAAAA"));
            // An unknown command gets ERROR.
            Assert.Equal("ERROR", await Ask("HELLO"));
        }
        stop.Cancel();
        await running;
    }

    [Fact]
    public async Task P5_request_answers_follow_the_server_and_only_a_request_that_went_out_holds_the_throttle()
    {
        Paired();
        // Each time request takes the next answer: 429, then 500, then 409.
        var answers = new Queue<HttpStatusCode>([HttpStatusCode.TooManyRequests, HttpStatusCode.InternalServerError, HttpStatusCode.Conflict]);
        var api = Api(more: call => call == "POST agent/request-time" ? new HttpResponseMessage(answers.Dequeue()) : null);
        var runner = Runner(api);
        runner.Start();

        var said = new List<string>();
        for (var i = 0; i < 4; i++) said.Add(await runner.AnswerAsync("REQUEST 15", CancellationToken.None));

        // 429 gives DENIED and 500 gives ERROR, and neither stops the next request from going out;
        // 409 gives TOO_SOON, and so does the fourth request.
        Assert.Equal(["DENIED", "ERROR", "TOO_SOON", "TOO_SOON"], said);
        // Three calls for four requests: the throttle held by the 409 answered the fourth without
        // a call.
        Assert.Equal(3, Count(api, "POST agent/request-time"));
    }

    [Fact]
    public async Task P6_each_pass_sends_a_heartbeat()
    {
        Paired();
        var api = Api();
        var runner = Runner(api);
        runner.Start();

        await runner.PassAsync(CancellationToken.None);
        await runner.PassAsync(CancellationToken.None);

        var beats = api.Calls.Where(call => call.StartsWith("POST agent/heartbeat ")).ToArray();
        Assert.Equal(2, beats.Length);
        // The heartbeat's local time begins with today's date followed by T.
        Assert.Contains($"\"localTime\":\"{Today}T", beats[0]);
        Assert.Contains("\"agentVersion\":\"1.0.0.0\"", beats[0]);
    }
}
