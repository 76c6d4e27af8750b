/*
 * Round-trips a child's time requests and quests as web-style JSON; parsing rejects the whole
 * payload when any entry fails validation.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>
/// A child's pending time requests and open quests.
/// </summary>
public sealed record ChildActivities(
    string ChildId,
    IReadOnlyList<ChildTimeRequest> Requests,
    IReadOnlyList<ChildQuest> Quests
)
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, shared by both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static ChildActivities? FromJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<ChildActivities>(value, Json);
            // Absent lists deserialize to null, so both are checked first; one null or invalid
            // entry, such as a 3-minute request, discards everything.
            return parsed?.Requests is not null && parsed.Quests is not null
                && parsed.Requests.All(r => r is not null && r.IsValid)
                && parsed.Quests.All(q => q is not null && q.IsValid)
                ? parsed
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>One time request of a child.</summary>
public sealed record ChildTimeRequest(
    string Id,
    string ChildId,
    int RequestedMinutes,
    int? GrantedMinutes,
    string Status,
    string Note,
    string AssignedQuestId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt
)
{
    /// <summary>
    /// Kept out of the JSON; requires GUID ids, 5 to 240 minutes inclusive and one of six known
    /// statuses.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Guid.TryParse(Id, out _)
        && Guid.TryParse(ChildId, out _)
        && RequestedMinutes is >= 5 and <= 240
        && Status is "pending" or "approved" or "denied" or "expired" or "cancelled" or "task_assigned";
}
