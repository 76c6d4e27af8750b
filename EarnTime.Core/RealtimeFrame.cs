using System.Text.Json;

namespace EarnTime.Core;

/// <summary>What a frame from the manager asks the agent to do.</summary>
public enum RealtimeSignal { None, Revoked, Commands }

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
            // InvalidOperationException; like a frame that does not parse, it changes nothing.
            type = document.RootElement.TryGetProperty("type", out JsonElement typeElement)
                ? typeElement.GetString()
                : null;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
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
