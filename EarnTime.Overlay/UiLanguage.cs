using System.Globalization;

namespace EarnTime.Overlay;

/// <summary>The overlay's text in the child's language: Lithuanian, else English.</summary>
internal static class UiLanguage
{
    /// <summary>The Lithuanian text when the current UI culture is Lithuanian, else the English.</summary>
    public static string Copy(string lithuanian, string english) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "lt" ? lithuanian : english;
}
