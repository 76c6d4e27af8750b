// Stand-in for the parents' control API, the server that commands the devices. The real server
// cannot be had here, so this one keeps everything in memory and answers exactly the calls that
// EarnTime.Core and EarnTime.Service make, plus a few parent calls so that a run can act as the
// parent. It signs grants with a test key whose private half stays in this folder's
// appsettings.json; the agent's settings ship the public half.
using System.Buffers.Text;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using NSec.Cryptography;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var keyId = app.Configuration["GrantKeyId"]!;
using var signingKey = Key.Import(
    SignatureAlgorithm.Ed25519, Base64Url.DecodeFromChars(app.Configuration["GrantPrivateKey"]), KeyBlobFormat.RawPrivateKey);

// Every piece of state below is guarded by this one lock.
var gate = new object();
var pairings = new Dictionary<string, PairingSession>();
var devices = new Dictionary<string, Device>();
var codes = new HashSet<string>();

app.UseWebSockets();
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTimeOffset.UtcNow:O} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

// Pairing, before the device has a token.
app.MapPost("/agent/pair/start", (PairStart body, HttpContext context) =>
{
    var session = new PairingSession(NewSecret(), body.VerifierHash, body.DeviceName, DateTimeOffset.UtcNow.AddMinutes(10));
    lock (gate) pairings[session.Token] = session;
    var link = $"{context.Request.Scheme}://{context.Request.Host}/pair/{session.Token}";
    return Results.Ok(new { token = session.Token, link, expiresAt = session.ExpiresAt });
});

app.MapGet("/agent/pair/status", (string token, HttpContext context) =>
{
    lock (gate)
    {
        if (!pairings.TryGetValue(token, out var session))
        {
            return Results.NotFound();
        }
        var verifier = context.Request.Headers["x-pair-verifier"].ToString();
        if (Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(verifier))) != session.VerifierHash)
        {
            return Results.StatusCode(403);
        }
        if (session.Device is { } device)
        {
            return Results.Ok(new
            {
                status = "claimed", deviceId = device.Id, deviceToken = device.Token, panicSecret = device.PanicSecret,
                childName = "Child", familyName = "Family",
            });
        }
        return Results.Ok(new { status = DateTimeOffset.UtcNow > session.ExpiresAt ? "expired" : "pending" });
    }
});

app.MapPost("/agent/pair", (PairByCode body) =>
{
    lock (gate)
    {
        // A code pairs one device, once.
        if (body.Code is null || !codes.Remove(body.Code))
        {
            return Results.BadRequest();
        }
        var device = AddDevice(body.DeviceName);
        return Results.Ok(new { deviceId = device.Id, deviceToken = device.Token, panicSecret = device.PanicSecret });
    }
});

// The device's own calls, each with a token that is known and not revoked.
var agent = app.MapGroup("/agent").AddEndpointFilter(async (context, next) =>
{
    var device = DeviceByToken(context.HttpContext);
    if (device is null)
    {
        return Results.Unauthorized();
    }
    context.HttpContext.Items[nameof(Device)] = device;
    return await next(context);
});

agent.MapGet("/grant", (HttpContext context) =>
{
    var device = DeviceOf(context);
    string signingInput;
    lock (gate)
    {
        var now = DateTimeOffset.UtcNow;
        var policy = device.Policy;
        var date = LocalDate(device, now);
        // Approved requests add to the day, never past its cap.
        var minutes = Math.Min(policy.Minutes + device.ExtraMinutes.GetValueOrDefault(date), policy.Cap);
        signingInput = Encode(new { alg = "EdDSA", typ = "JWT", kid = keyId }) + "." + Encode(new
        {
            dev = device.Id, d = date, min = minutes, cap = policy.Cap, perm = policy.Permission, win = policy.Windows,
            tz = policy.Timezone, iat = now.ToUnixTimeSeconds(), exp = now.AddHours(1).ToUnixTimeSeconds(), jti = Guid.NewGuid().ToString(),
        });
    }
    var signature = SignatureAlgorithm.Ed25519.Sign(signingKey, Encoding.UTF8.GetBytes(signingInput));
    return Results.Ok(new { grant = signingInput + "." + Base64Url.EncodeToString(signature), keyId });
});

agent.MapGet("/commands", (HttpContext context) =>
{
    var device = DeviceOf(context);
    lock (gate)
    {
        var handedOut = device.Queue.ToArray();
        device.Queue.Clear();
        // Once the device has its revoke, its token is refused and its sockets are closed.
        if (handedOut.Any(command => command.Type == "revoke"))
        {
            device.Revoked = true;
            device.Listeners.ForEach(listener => listener.TryComplete());
        }
        return Results.Ok(handedOut);
    }
});

agent.MapPost("/usage", (UsageReport body, HttpContext context) =>
{
    var device = DeviceOf(context);
    lock (gate)
    {
        // A re-sent report replaces the one it repeats.
        foreach (var session in body.Sessions)
        {
            device.Usage[session.ClientSessionId] = session;
        }
    }
    return Results.Ok();
});

agent.MapPost("/request-time", (TimeRequestBody body, HttpContext context) =>
{
    var device = DeviceOf(context);
    lock (gate)
    {
        var date = LocalDate(device, DateTimeOffset.UtcNow);
        if (device.Requests.Any(request => request.Status == "pending"))
        {
            return Results.StatusCode(409);
        }
        if (device.Requests.Count(request => request.LocalDate == date) >= 3)
        {
            return Results.StatusCode(429);
        }
        device.Requests.Add(new TimeRequest { Id = Guid.NewGuid().ToString(), Minutes = body.Minutes, LocalDate = date, CreatedAt = DateTimeOffset.UtcNow });
        return Results.StatusCode(201);
    }
});

agent.MapPost("/heartbeat", (Heartbeat body, HttpContext context) =>
{
    var device = DeviceOf(context);
    var now = DateTimeOffset.UtcNow;
    lock (gate) device.LastHeartbeat = body with { ReceivedAt = now };
    return Results.Ok(new { clockSkewSeconds = (int)(body.LocalTime - now).TotalSeconds });
});

app.Map("/ws/agent", async (HttpContext context) =>
{
    var device = DeviceByToken(context);
    if (device is null || !context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = device is null ? 401 : 400;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var outbox = Channel.CreateUnbounded<string>();
    outbox.Writer.TryWrite("""{"type":"connected"}""");
    lock (gate) device.Listeners.Add(outbox.Writer);
    // Reading is how a device hanging up is noticed; it ends the outbox too.
    _ = Task.Run(async () =>
    {
        try
        {
            var buffer = new byte[1024];
            while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
            {
            }
        }
        catch (Exception)
        {
        }
        outbox.Writer.TryComplete();
    });
    try
    {
        await foreach (var message in outbox.Reader.ReadAllAsync(context.RequestAborted))
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, context.RequestAborted);
        }
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
    {
    }
    finally
    {
        lock (gate) device.Listeners.Remove(outbox.Writer);
    }
});

// The parent's side, so that a run can act as the parent.
app.MapGet("/pair/{token}", (string token) =>
{
    lock (gate)
    {
        if (!pairings.TryGetValue(token, out var session))
        {
            return Results.Text("No such pairing link.\n", statusCode: 404);
        }
        if (session.Device is { } paired)
        {
            return Results.Text($"Already paired as device {paired.Id}.\n");
        }
        if (DateTimeOffset.UtcNow > session.ExpiresAt)
        {
            return Results.Text("This pairing link has expired.\n", statusCode: 410);
        }
        session.Device = AddDevice(session.DeviceName);
        return Results.Text($"Paired {session.DeviceName} as device {session.Device.Id}.\n");
    }
});

app.MapPost("/parent/codes", () =>
{
    var code = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
    lock (gate) codes.Add(code);
    return Results.Ok(new { code });
});

var parent = app.MapGroup("/parent/devices/{deviceId}");

parent.MapPut("/policy", (string deviceId, PolicyChange body) => WithDevice(deviceId, device =>
{
    var policy = new Policy(
        body.Minutes ?? device.Policy.Minutes, body.Cap ?? device.Policy.Cap, body.Permission ?? device.Policy.Permission,
        body.Windows ?? device.Policy.Windows, body.Timezone ?? device.Policy.Timezone);
    if (!policy.Windows.All(window => Regex.IsMatch(window, @"^([01]\d|2[0-3]):[0-5]\d-([01]\d|2[0-3]):[0-5]\d$"))
        || !TimeZoneInfo.TryFindSystemTimeZoneById(policy.Timezone, out _))
    {
        return Results.BadRequest("windows are HH:mm-HH:mm and the timezone must be known\n");
    }
    device.Policy = policy;
    Queue(device, "permission_changed");
    return Results.Ok(policy);
}));

parent.MapPost("/commands", (string deviceId, CommandBody body) => WithDevice(deviceId, device =>
{
    switch (body.Type)
    {
        case "lock":
            device.Policy = device.Policy with { Permission = "blocked" };
            break;
        case "unlock":
            device.Policy = device.Policy with { Permission = "allowed" };
            break;
        case "refresh_grant":
        case "revoke":
            break;
        default:
            return Results.BadRequest("type is lock, unlock, refresh_grant or revoke\n");
    }
    return Results.Ok(Queue(device, body.Type));
}));

parent.MapPost("/requests/approve", (string deviceId) => WithDevice(deviceId, device =>
{
    var request = device.Requests.FirstOrDefault(candidate => candidate.Status == "pending");
    if (request is null)
    {
        return Results.NotFound("no pending request\n");
    }
    request.Status = "approved";
    device.ExtraMinutes[request.LocalDate] = device.ExtraMinutes.GetValueOrDefault(request.LocalDate) + request.Minutes;
    Queue(device, "refresh_grant");
    return Results.Ok(request);
}));

parent.MapGet("", (string deviceId) => WithDevice(deviceId, device => Results.Ok(new
{
    device.Id, device.Name, device.Policy, device.Revoked, usage = device.Usage.Values.ToArray(),
    requests = device.Requests.ToArray(), extraMinutes = new Dictionary<string, int>(device.ExtraMinutes),
    queued = device.Queue.ToArray(), device.LastHeartbeat,
})));

app.Run();

Device AddDevice(string name)
{
    // A new device may use an hour a day, at most two, at any hour, on this machine's clock.
    var device = new Device(Guid.NewGuid().ToString(), NewSecret(), NewSecret(), name, new Policy(60, 120, "allowed", [], TimeZoneInfo.Local.Id));
    devices[device.Id] = device;
    return device;
}

Device? DeviceByToken(HttpContext context)
{
    var token = context.Request.Headers["x-device-token"].ToString();
    lock (gate) return devices.Values.FirstOrDefault(device => device.Token == token && !device.Revoked);
}

Device DeviceOf(HttpContext context) => (Device)context.Items[nameof(Device)]!;

IResult WithDevice(string deviceId, Func<Device, IResult> act)
{
    lock (gate) return devices.TryGetValue(deviceId, out var device) ? act(device) : Results.NotFound("no such device\n");
}

DeviceCommand Queue(Device device, string type)
{
    var command = new DeviceCommand(Guid.NewGuid().ToString(), type, DateTimeOffset.UtcNow.ToString("O"));
    device.Queue.Add(command);
    var signal = type == "revoke" ? """{"type":"revoke"}""" : """{"type":"commands"}""";
    device.Listeners.ForEach(listener => listener.TryWrite(signal));
    return command;
}

static string LocalDate(Device device, DateTimeOffset now) =>
    TimeZoneInfo.ConvertTimeBySystemTimeZoneId(now, device.Policy.Timezone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

record PairStart(string DeviceName, string VerifierHash);
record PairByCode(string? Code, string DeviceName);
record UsageSession(string ClientSessionId, string StartedAt, string? EndedAt, int ActiveSeconds, int IdleSeconds);
record UsageReport(UsageSession[] Sessions);
record TimeRequestBody(int Minutes);
record Heartbeat(string AgentVersion, DateTimeOffset LocalTime, DateTimeOffset? ReceivedAt);
record CommandBody(string Type);
record PolicyChange(int? Minutes, int? Cap, string? Permission, string[]? Windows, string? Timezone);
record Policy(int Minutes, int Cap, string Permission, string[] Windows, string Timezone);
record DeviceCommand(string Id, string Type, string CreatedAt);

class PairingSession(string token, string verifierHash, string deviceName, DateTimeOffset expiresAt)
{
    public string Token { get; } = token;
    public string VerifierHash { get; } = verifierHash;
    public string DeviceName { get; } = deviceName;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public Device? Device { get; set; }
}

class TimeRequest
{
    public required string Id { get; init; }
    public required int Minutes { get; init; }
    public required string LocalDate { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public string Status { get; set; } = "pending";
}

class Device(string id, string token, string panicSecret, string name, Policy policy)
{
    public string Id { get; } = id;
    public string Token { get; } = token;
    public string PanicSecret { get; } = panicSecret;
    public string Name { get; } = name;
    public Policy Policy { get; set; } = policy;
    public bool Revoked { get; set; }
    public List<DeviceCommand> Queue { get; } = [];
    public Dictionary<string, UsageSession> Usage { get; } = [];
    public List<TimeRequest> Requests { get; } = [];
    public Dictionary<string, int> ExtraMinutes { get; } = [];
    public Heartbeat? LastHeartbeat { get; set; }
    public List<ChannelWriter<string>> Listeners { get; } = [];
}
