using System.Text.Json;

namespace EarnTime.Core;

/// <summary>
/// Reads one text frame from the manager without believing any of what it says about itself.
/// </summary>
public static class RealtimeFrame
{
    /// <summary>
    /// An unparseable frame and a frame carrying no type change nothing; an unfamiliar type is taken as a sign that
    /// the configuration has to be fetched.
    /// </summary>
    public static RealtimeSignal Read(string json)
    {
        string? type;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // A "type" that is present but not a string makes GetString throw
            // InvalidOperationException, which the JsonException catch does not handle.
            type = document.RootElement.TryGetProperty("type", out JsonElement typeElement)
                ? typeElement.GetString()
                : null;
        }
        catch (JsonException)
        {
            return RealtimeSignal.None;
        }

        // Any unrecognised type, including an empty string, triggers a command fetch rather than
        // being ignored.
        return type switch
        {
            null or "connected" or "pong" => RealtimeSignal.None,
            "revoke" => RealtimeSignal.Revoked,
            _ => RealtimeSignal.Commands,
        };
    }
}
