/*
 * Carries the status snapshot the agent sends to the tray UI as JSON, with a fixed property name
 * on every member. Equality is written by hand because a record compares the Windows array by
 * reference. Here two statuses are equal when their window strings match in the same order, and
 * GetHashCode folds in each string so it agrees with Equals. FromJson falls back to Unknown on
 * blank or malformed input.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>
/// What the agent exposes to the local tray UI. Never contains the device token,
/// the grant or the public key - only what a child is allowed to see of their own
/// time.
/// </summary>
public sealed record AgentStatus(
    [property: JsonPropertyName("locked")] bool Locked,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("minutesRemaining")] int MinutesRemaining,
    [property: JsonPropertyName("windows")] string[] Windows,
    [property: JsonPropertyName("fresh")] bool Fresh,
    [property: JsonPropertyName("canRequest")] bool CanRequest,
    [property: JsonPropertyName("updatedAt")] string UpdatedAt,
    [property: JsonPropertyName("secondsRemaining")] int? SecondsRemaining = null,
    [property: JsonPropertyName("freeSecondsRemaining")] int? FreeSecondsRemaining = null,
    [property: JsonPropertyName("earnedSecondsRemaining")] int? EarnedSecondsRemaining = null)
{
    /// <summary>
    /// Fallback for empty or unparsable JSON: unlocked, nothing remaining, no windows and not
    /// fresh.
    /// </summary>
    public static readonly AgentStatus Unknown = new(
        Locked: false,
        Reason: "None",
        Message: string.Empty,
        MinutesRemaining: 0,
        Windows: Array.Empty<string>(),
        Fresh: false,
        CanRequest: false,
        UpdatedAt: "1970-01-01T00:00:00Z");

    public bool Equals(AgentStatus? other) =>
        other is not null
        && Locked == other.Locked
        && Reason == other.Reason
        && Message == other.Message
        && MinutesRemaining == other.MinutesRemaining
        && Fresh == other.Fresh
        && CanRequest == other.CanRequest
        && UpdatedAt == other.UpdatedAt
        && SecondsRemaining == other.SecondsRemaining
        && FreeSecondsRemaining == other.FreeSecondsRemaining
        && EarnedSecondsRemaining == other.EarnedSecondsRemaining
        && Windows.AsSpan().SequenceEqual(other.Windows);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Locked);
        hash.Add(Reason);
        hash.Add(Message);
        hash.Add(MinutesRemaining);
        hash.Add(Fresh);
        hash.Add(CanRequest);
        hash.Add(UpdatedAt);
        hash.Add(SecondsRemaining);
        hash.Add(FreeSecondsRemaining);
        hash.Add(EarnedSecondsRemaining);
        foreach (var window in Windows) hash.Add(window);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Because defaults are never ignored, optional seconds that are null are written as explicit
    /// nulls.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static AgentStatus FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Unknown;
        // A literal JSON null also deserializes to null and maps to Unknown. Only JsonException is
        // caught, so other exceptions propagate.
        try { return JsonSerializer.Deserialize<AgentStatus>(json, Json) ?? Unknown; }
        catch (JsonException) { return Unknown; }
    }

    public string Describe()
    {
        // When locked, the message is returned as it is, and minutes and windows are left out.
        if (Locked) return Message;
        // At 60 minutes or more the count splits into hours and the rest: 135 gives "2 val. 15
        // min.", while 45 gives "45 min.".
        var minutes = MinutesRemaining >= 60
            ? $"{MinutesRemaining / 60} val. {MinutesRemaining % 60} min."
            : $"{MinutesRemaining} min.";
        return Windows.Length == 0 ? $"Liko {minutes}" : $"Liko {minutes} · {string.Join(", ", Windows)}";
    }
}
