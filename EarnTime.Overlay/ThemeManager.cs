namespace EarnTime.Overlay;

/// <summary>
/// The overlay's palette. Panels listen to <see cref="Changed"/> to take the new palette's brushes.
/// </summary>
internal static class ThemeManager
{
    /// <summary>Raised after the palette has been swapped.</summary>
    public static event EventHandler? Changed;
}
