using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>The response to a successful pairing: the credentials the agent uses from then on.</summary>
public sealed record PairingResult(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceToken")] string DeviceToken,
    [property: JsonPropertyName("panicSecret")] string PanicSecret);

/// <summary>A signed access grant for the current local day.</summary>
public sealed record GrantResponse(
    [property: JsonPropertyName("grant")] string Grant,
    [property: JsonPropertyName("keyId")] string KeyId);

/// <summary>The clock skew the control API measured against the agent's local time.</summary>
public sealed record HeartbeatResponse([property: JsonPropertyName("clockSkewSeconds")] int ClockSkewSeconds);

/// <summary>An instruction delivered from the cloud to this device.</summary>
public sealed record DeviceCommand(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("createdAt")] string CreatedAt);

/// <summary>
/// The device agent's client for the control API: pairing, grants, heartbeat, commands, and usage. Marks
/// itself revoked when the control API answers 401 or 403.
/// </summary>
public sealed class AgentApiClient
{
    private readonly HttpClient _http;
    private readonly string _deviceToken;
    public bool DeviceRevoked { get; private set; }

    public AgentApiClient(HttpClient http, string baseUrl, string deviceToken)
    {
        _http = http;
        // The trailing slash makes relative paths such as agent/grant append to the base path
        // instead of replacing its last segment.
        _http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        _deviceToken = deviceToken;
        _http.DefaultRequestHeaders.Add("x-device-token", deviceToken);
        // BaseAddress and Timeout can only be set before the HttpClient sends its first request,
        // so the client passed in must not have been used yet.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>Exchanges a one-time code for a device credential. Returns null when the code is invalid.</summary>
    public static async Task<PairingResult?> PairAsync(
        HttpClient http, string baseUrl, string code, string deviceName, string agentVersion, string osVersion,
        CancellationToken cancellationToken = default)
    {
        // This uses a bare URL and no device token because none exists yet. Network errors are not
        // caught here and reach the caller.
        var response = await http.PostAsJsonAsync(
            baseUrl.TrimEnd('/') + "/agent/pair",
            new { code, platform = "windows", deviceName, agentVersion, osVersion },
            cancellationToken);

        // Any non-success status, not only a rejected code, comes back as null.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<PairingResult>(cancellationToken)
            : null;
    }

    public Task<GrantResponse?> GetGrantAsync(CancellationToken cancellationToken = default) =>
        GetAsync<GrantResponse>("agent/grant", cancellationToken);

    public async Task<HeartbeatResponse?> HeartbeatAsync(string agentVersion, DateTimeOffset localTime, CancellationToken cancellationToken = default)
    {
        try
        {
            // The round-trip format carries the local offset along with the time.
            var response = await _http.PostAsJsonAsync("agent/heartbeat", new { agentVersion, localTime = localTime.ToString("o") }, cancellationToken);
            // Revocation is checked before the success test. Once set, DeviceRevoked is never
            // cleared by this class.
            if (NoteRevocation(response))
            {
                return null;
            }
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<HeartbeatResponse>(cancellationToken)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // This is reached on the 20-second timeout as well as on caller cancellation, since
            // both raise TaskCanceledException.
            return null;
        }
    }

    /// <summary>
    /// Offline, revoked and failed replies become null, so callers can tell them from an answer
    /// with no commands.
    /// </summary>
    public async Task<IReadOnlyList<DeviceCommand>?> GetCommandsAsync(CancellationToken cancellationToken = default) =>
        await GetAsync<List<DeviceCommand>>("agent/commands", cancellationToken);

    /// <summary>Reports usage sessions; an empty batch succeeds without a request.</summary>
    public async Task<bool> ReportUsageAsync(IReadOnlyList<PendingUsage> sessions, CancellationToken cancellationToken = default)
    {
        if (sessions.Count == 0)
        {
            return true;
        }
        try
        {
            var response = await _http.PostAsJsonAsync("agent/usage", new { sessions }, cancellationToken);
            if (NoteRevocation(response))
            {
                return false;
            }
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    public async Task<TimeRequestOutcome> RequestTimeAsync(int minutes, CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("agent/request-time", new { minutes }, cancellationToken);
            if (NoteRevocation(response))
            {
                return TimeRequestOutcome.Failed;
            }
            // A revoked device reports Failed and a thrown exception reports Offline, while 409
            // and 429 get their own outcomes.
            return response.IsSuccessStatusCode ? TimeRequestOutcome.Sent : (int)response.StatusCode switch
            {
                409 => TimeRequestOutcome.AlreadyPending,
                429 => TimeRequestOutcome.LimitReached,
                _ => TimeRequestOutcome.Failed,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return TimeRequestOutcome.Offline;
        }
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _http.GetAsync(path, cancellationToken);
            if (NoteRevocation(response))
            {
                return default;
            }
            // A success whose body is JSON null also yields default.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(cancellationToken) : default;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return default;
        }
    }

    /// <summary>
    /// Only 401 and 403 count here, and other failures leave DeviceRevoked untouched.
    /// </summary>
    private bool NoteRevocation(HttpResponseMessage response)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            DeviceRevoked = true;
            return true;
        }
        return false;
    }
}
