using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>The children a profile switch can pick from.</summary>
public sealed record SwitchRosterResponse(
    [property: JsonPropertyName("children")] List<SwitchRosterChild> Children);

/// <summary>The child a switch landed on, with the grant and key it issued.</summary>
public sealed record SwitchOutcomeResponse(
    [property: JsonPropertyName("childId")] string ChildId,
    [property: JsonPropertyName("childName")] string ChildName,
    [property: JsonPropertyName("grant")] string Grant,
    [property: JsonPropertyName("keyId")] string KeyId);

/// <summary>A pending switch session: its token, the link to approve it, and when it expires.</summary>
public sealed record SwitchSessionResponse(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("link")] string Link,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);
