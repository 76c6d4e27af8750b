using System.Globalization;

namespace EarnTime.Core;

/// <summary>
/// Remaining reward time as HH:MM:SS.
/// </summary>
public static class RemainingTimeDisplay
{
    /// <summary>Formats a whole number of seconds as HH:MM:SS, clamping negatives to zero.</summary>
    public static string FormatSeconds(int seconds)
    {
        // The hours field is not capped at 24: 90061 seconds formats as "25:01:01".
        seconds = Math.Max(0, seconds);
        return string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}");
    }

    /// <summary>
    /// The whole seconds the service reports; the minute field is the fallback for a service that reports nothing
    /// else.
    /// </summary>
    public static int EffectiveSeconds(AgentStatus status) =>
        status.SecondsRemaining ?? (int)Math.Clamp((long)status.MinutesRemaining * 60, 0L, int.MaxValue);
}
