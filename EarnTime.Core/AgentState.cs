using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>Everything the agent needs to pick up where it left off, and survive losing power.</summary>
/// <remarks>
/// A process that can be killed at any moment has to treat the disk as the only thing it
/// actually knows: a grant the agent already holds lets it lock the screen before the network
/// answers, and time in progress has to survive a crash or it is handed back to the child for
/// free. The grant's own expiry caps how stale a cached one can be.
/// </remarks>
public sealed record AgentState
{
    /// <summary>
    /// Persist in AgentLoop copies these pairing fields through unchanged.
    /// </summary>
    [JsonPropertyName("deviceId")] public string? DeviceId { get; init; }
    [JsonPropertyName("deviceToken")] public string? DeviceToken { get; init; }
    [JsonPropertyName("deviceSecret")] public string? DeviceSecret { get; init; }
    [JsonPropertyName("childName")] public string? ChildName { get; init; }

    /// <summary>The last grant the server handed out, as its signed token. Re-verified on every read.</summary>
    [JsonPropertyName("grant")] public string? GrantToken { get; init; }

    /// <summary>yyyy-MM-dd in the child's timezone — this device's own day, not the server's.</summary>
    [JsonPropertyName("localDate")] public string? LocalDate { get; init; }

    /// <summary>
    /// Whole minutes, as restored into the usage tracker; an upload multiplies them by 60.
    /// </summary>
    [JsonPropertyName("activeMinutes")] public int ActiveMinutes { get; init; }
    [JsonPropertyName("idleMinutes")] public int IdleMinutes { get; init; }

    /// <summary>Usage not yet accepted by the server, keyed by clientSessionId so a re-send overwrites.</summary>
    [JsonPropertyName("pendingUsage")] public List<PendingUsage> PendingUsage { get; init; } = new();

    /// <summary>
    /// Pairing needs both the token and the id; the secret is not part of this check.
    /// </summary>
    public bool IsPaired => !string.IsNullOrEmpty(DeviceToken) && !string.IsNullOrEmpty(DeviceId);
}
