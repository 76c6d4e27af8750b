/*
 * Formats an agent status's remaining free and earned seconds as short duration text, and picks a
 * hint that depends on whether free seconds are present. Every string passes both language
 * variants to UiLanguage.Copy.
 */
namespace EarnTime.Overlay;

internal static class TimeShares
{
    public static string FreeLabel => UiLanguage.Copy("Šiandienos laiko liko", "Left of today’s time");
    public static string EarnedLabel => UiLanguage.Copy("Uždirbta, kaupiasi", "Earned, carries over");

    /// <summary>
    /// Returns null instead of a duration when the status carries no value, leaving the caller to
    /// decide how to show that.
    /// </summary>
    public static string? Free(EarnTime.Core.AgentStatus status) => status.FreeSecondsRemaining is { } seconds ? Duration(seconds) : null;
    public static string? Earned(EarnTime.Core.AgentStatus status) => status.EarnedSecondsRemaining is { } seconds ? Duration(seconds) : null;

    public static string Hint(EarnTime.Core.AgentStatus status)
    {
        // A null free count selects the unlimited-time hint instead.
        if (status.FreeSecondsRemaining is not null)
        {
            return UiLanguage.Copy(
                "Pirma naudojamas šiandienos laikas. Uždirbtas pradedamas, kai jis baigiasi.",
                "Today’s time is used first. Earned time starts when it runs out.");
        }

        return UiLanguage.Copy(
            "Kol laikas neribojamas, uždirbtas laikas nenaudojamas ir lieka sukauptas.",
            "While time is unlimited, earned time is not used and stays saved.");
    }

    public static string Duration(int seconds)
    {
        // Negative input clamps to zero and partial minutes round up, so 61 seconds gives 2
        // minutes.
        var minutes = (int)Math.Ceiling(Math.Max(0, seconds) / 60d);
        if (minutes < 60)
        {
            return UiLanguage.Copy($"{minutes} min.", $"{minutes} min");
        }

        // For example, 3601 seconds rounds up to 61 minutes, giving 1 hour and 1 leftover minute;
        // exactly 7200 seconds gives 2 hours with no minute part.
        var hours = minutes / 60;
        var leftover = minutes % 60;
        if (leftover != 0)
        {
            return UiLanguage.Copy($"{hours} val. {leftover} min.", $"{hours} h {leftover} min");
        }

        return UiLanguage.Copy($"{hours} val.", $"{hours} h");
    }
}
