/*
 * Pairing state round-tripped through JSON with default options, so names stay Pascal-cased.
 */
using System.Text.Json;

namespace EarnTime.Core;

public sealed record AgentPairingStatus(
    bool Paired,
    bool Expired,
    string Link,
    string DeviceName
)
{
    public string ToJson() => JsonSerializer.Serialize(this);

    public static AgentPairingStatus? FromJson(string json)
    {
        // Blank or malformed input gives null rather than an exception.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<AgentPairingStatus>(json); }
        catch (JsonException) { return null; }
    }
}
