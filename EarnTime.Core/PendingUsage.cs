/*
 * One usage session's id, its start and optional end stamps, and its active and idle second
 * counts, under fixed JSON names.
 */
using System.Text.Json.Serialization;

namespace EarnTime.Core;

public sealed record PendingUsage(
    [property: JsonPropertyName("clientSessionId")] string ClientSessionId,
    [property: JsonPropertyName("startedAt")] string StartedAt,
    [property: JsonPropertyName("endedAt")] string? EndedAt,
    [property: JsonPropertyName("activeSeconds")] int ActiveSeconds,
    [property: JsonPropertyName("idleSeconds")] int IdleSeconds);
