/*
 * Checks a three-part, dot-separated grant token and reports why it fails instead of throwing for
 * bad input. It decodes the signature and JSON payload first, verifies the Ed25519 signature over
 * the first two parts, and then checks the device id and expiry. Each failure returns a
 * GrantResult carrying a GrantRejection, and only the expired case keeps the payload.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EarnTime.Core;

public sealed record GrantPayload(
    [property: JsonPropertyName("dev")] string DeviceId,
    [property: JsonPropertyName("d")] string LocalDate,
    [property: JsonPropertyName("min")] int AllowedMinutes,
    [property: JsonPropertyName("cap")] int CapMinutes,
    [property: JsonPropertyName("perm")] string Permission,
    [property: JsonPropertyName("win")] string[] Windows,
    [property: JsonPropertyName("tz")] string Timezone,
    [property: JsonPropertyName("iat")] long IssuedAt,
    [property: JsonPropertyName("exp")] long ExpiresAt,
    [property: JsonPropertyName("jti")] string TokenId,
    [property: JsonPropertyName("cid")] string? ChildId = null);

public sealed record GrantResult(GrantPayload? Payload, GrantRejection Rejection)
{
    /// <summary>
    /// An expired grant still carries its payload, so callers must test this rather than Payload
    /// alone.
    /// </summary>
    public bool Valid => Rejection == GrantRejection.None && Payload is not null;
}

public static class GrantVerifier
{
    public static GrantResult Verify(string token, byte[] publicKey, string expectedDeviceId, DateTimeOffset now)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return new GrantResult(null, GrantRejection.Malformed);
        }

        byte[] signature;
        GrantPayload? payload;

        try
        {
            signature = Base64UrlDecode(parts[2]);
            var json = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
            payload = JsonSerializer.Deserialize<GrantPayload>(json);
        }
        catch
        {
            // Any base64 or JSON error ends here as Malformed, and the first part is never
            // decoded.
            return new GrantResult(null, GrantRejection.Malformed);
        }

        if (payload is null)
        {
            return new GrantResult(null, GrantRejection.Malformed);
        }

        // The signature covers the first two parts exactly as received, not re-encoded JSON.
        var signingInput = Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}");

        if (!Ed25519.Verify(signingInput, signature, publicKey))
        {
            return new GrantResult(null, GrantRejection.BadSignature);
        }

        if (!string.Equals(payload.DeviceId, expectedDeviceId, StringComparison.Ordinal))
        {
            return new GrantResult(null, GrantRejection.WrongDevice);
        }

        // A grant whose expiry second equals now is already expired.
        if (DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAt) <= now)
        {
            return new GrantResult(payload, GrantRejection.Expired);
        }

        return new GrantResult(payload, GrantRejection.None);
    }

    public static byte[] Base64UrlDecode(string input)
    {
        var normalized = input.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding: a 22-character input gets (4 - 2) % 4 = 2 '=' signs, and a
        // 24-character input gets none.
        var padded = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }
}
