using System.Text.Json;
using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>One day's active, idle and free time of a child.</summary>
public sealed record ChildDayMinutes(
    [property: JsonPropertyName("activeMinutes")] int ActiveMinutes,
    [property: JsonPropertyName("idleMinutes")] int IdleMinutes,
    [property: JsonPropertyName("activeSeconds")] int? ActiveSeconds = null,
    [property: JsonPropertyName("idleSeconds")] int? IdleSeconds = null,
    [property: JsonPropertyName("freeSeconds")] int? FreeSeconds = null
);

/// <summary>One grace claim: the local date it belongs to and the time it lasts until.</summary>
public sealed record GraceClaim(
    [property: JsonPropertyName("localDate")] string LocalDate,
    [property: JsonPropertyName("until")] DateTimeOffset Until
);
