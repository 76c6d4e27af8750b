/*
 * Runs the device side of QR pairing. A random verifier stays local, and only its SHA-256 hex hash
 * goes to the start endpoint. The returned link can be drawn as terminal QR art. The status
 * endpoint is then polled with the raw verifier in a header until it reports claimed credentials
 * or expiry. Callers keep one verifier from NewVerifier, pass its hash to StartAsync and the
 * verifier itself to PollAsync.
 */
namespace EarnTime.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QRCoder;

public static class QrPairing
{
    public static string NewVerifier()
    {
        // 32 random bytes become 64 lowercase hex characters.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }

    public static string HashVerifier(string verifier)
    {
        // Hashes the UTF-8 bytes of the verifier. The digest comes out as 64 lowercase hex
        // characters, the same shape as a verifier.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(verifier));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public static async Task<PairingSession?> StartAsync(
        HttpClient http,
        string apiUrl,
        string deviceName,
        string agentVersion,
        string osVersion,
        string verifierHash,
        CancellationToken cancellationToken = default)
    {
        // Platform is fixed to "windows". The JSON names come from the attributes on StartRequest.
        var payload = JsonSerializer.Serialize(new StartRequest(
            Platform: "windows",
            DeviceName: deviceName,
            AgentVersion: agentVersion,
            OsVersion: osVersion,
            VerifierHash: verifierHash));

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await http
            .PostAsync($"{apiUrl}/agent/pair/start", content, cancellationToken)
            .ConfigureAwait(false);

        // A failed status returns null without reading the body. A body that does not parse also
        // ends as null at the return below.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var body = await response.Content
            .ReadFromJsonSafeAsync<StartResponse>(cancellationToken)
            .ConfigureAwait(false);

        return body is null ? null : new PairingSession(body.Token, body.Link, body.ExpiresAt);
    }

    public static async Task<(PairingPollResult Result, PairingCredentials? Credentials)> PollAsync(
        HttpClient http,
        string apiUrl,
        string token,
        string verifier,
        CancellationToken cancellationToken = default)
    {
        // The token is escaped so that characters such as & or + cannot break the query string.
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{apiUrl}/agent/pair/status?token={Uri.EscapeDataString(token)}");
        request.Headers.Add("x-pair-verifier", verifier);

        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // An HTTP failure counts as Pending, so callers keep polling. Only an explicit "expired"
        // status ends the session.
        if (!response.IsSuccessStatusCode)
        {
            return (PairingPollResult.Pending, null);
        }

        var status = await response.Content
            .ReadFromJsonSafeAsync<StatusResponse>(cancellationToken)
            .ConfigureAwait(false);

        // "claimed" counts only when deviceId, deviceToken and panicSecret are all present.
        // Otherwise it falls through to Pending, as does an unparseable body. Missing child or
        // family names become an em dash.
        return status?.Status switch
        {
            "claimed" when status.DeviceId is { } deviceId
                && status.DeviceToken is { } deviceToken
                && status.PanicSecret is { } panicSecret
                => (PairingPollResult.Claimed, new PairingCredentials(
                    deviceId,
                    deviceToken,
                    panicSecret,
                    status.ChildName ?? "—",
                    status.FamilyName ?? "—")),
            "expired" => (PairingPollResult.Expired, null),
            _ => (PairingPollResult.Pending, null),
        };
    }

    /// <summary>
    /// Encodes the payload with medium error correction. Each output line holds two module rows,
    /// drawn with half-block glyphs. quietZone adds that many light modules on every side.
    /// </summary>
    public static string RenderAscii(string payload, int quietZone = 2)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);

        var modules = data.ModuleMatrix;
        var size = modules.Count;

        // Maps padded coordinates back into the matrix and treats anything outside it as light.
        // With quietZone 2, row 0 gives r = -2, so it is light.
        bool Module(int row, int column)
        {
            var r = row - quietZone;
            var c = column - quietZone;
            if (r < 0 || c < 0 || r >= size || c >= size)
            {
                return false;
            }

            return modules[r][c];
        }

        var builder = new StringBuilder();
        var total = size + quietZone * 2;
        // Rows step by two. If total is 25, rows pair as 0–1 up to 22–23, and row 24 prints alone
        // as an upper half, giving 13 lines.
        for (var row = 0; row < total; row += 2)
        {
            for (var column = 0; column < total; column++)
            {
                var upper = Module(row, column);
                var lower = row + 1 < total && Module(row + 1, column);

                // Both dark gives a full block, upper only gives an upper half, lower only gives a
                // lower half, and neither gives a space.
                builder.Append(upper && lower ? '█' : upper ? '▀' : lower ? '▄' : ' ');
            }

            builder.Append('\n');
        }

        return builder.ToString();
    }

    private sealed record StartRequest(
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("deviceName")] string DeviceName,
        [property: JsonPropertyName("agentVersion")] string AgentVersion,
        [property: JsonPropertyName("osVersion")] string OsVersion,
        [property: JsonPropertyName("verifierHash")] string VerifierHash);

    private sealed record StartResponse(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("link")] string Link,
        [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

    /// <summary>
    /// The credential fields are nullable because the poll switch reads them only for a claimed
    /// status.
    /// </summary>
    private sealed record StatusResponse(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("deviceId")] string? DeviceId,
        [property: JsonPropertyName("deviceToken")] string? DeviceToken,
        [property: JsonPropertyName("panicSecret")] string? PanicSecret,
        [property: JsonPropertyName("childName")] string? ChildName,
        [property: JsonPropertyName("familyName")] string? FamilyName);
}
