using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Documents;

namespace EarnTime.Overlay;

/// <summary>
/// Attached property that flips a UI surface into the light Panel* theme.
/// When true, the element gets local resources that remap every Surface/Ink/
/// Border/Accent/Warning/Error resource it reads to its Panel* counterpart.
/// <see cref="FrameworkElement.Loaded"/>/<see cref="FrameworkElement.Unloaded"/>
/// keep the panel reactive to theme changes.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class PanelScope
{
    public static readonly DependencyProperty IsPanelProperty =
        DependencyProperty.RegisterAttached(
            "IsPanel",
            typeof(bool),
            typeof(PanelScope),
            new PropertyMetadata(false, OnIsPanelChanged));

    public static bool GetIsPanel(DependencyObject element)
        => (bool)element.GetValue(IsPanelProperty);

    public static void SetIsPanel(DependencyObject element, bool value)
        => element.SetValue(IsPanelProperty, value);

    private static void OnIsPanelChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true does anything; false and non-FrameworkElement targets are ignored.
        if (target is not FrameworkElement panel || e.NewValue is not true)
        {
            return;
        }

        Apply(panel);
        // Re-apply when the palette swaps.
        EventHandler onThemeChanged = (_, _) => Apply(panel);
        panel.Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription when Loaded fires more than once,
            // so a theme change never applies twice.
            ThemeManager.Changed -= onThemeChanged;
            ThemeManager.Changed += onThemeChanged;
            // The theme may have changed while the panel was unloaded and unsubscribed, so it
            // catches up here.
            Apply(panel);
        };
        // Dropping the handler from the static event stops updates while the panel is not shown.
        panel.Unloaded += (_, _) => ThemeManager.Changed -= onThemeChanged;
    }

    private static void Apply(FrameworkElement panel)
    {
        // Nothing to remap without the app's own resources.
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        foreach (var remap in Map)
        {
            // A missing Panel* key is skipped, and the inherited resource stays in effect.
            if (app.TryFindResource(remap.Source) is { } target)
            {
                // The found value is stored, not referenced, so it goes stale until Apply runs
                // again.
                panel.Resources[remap.Target] = target;
            }
        }

        // Default ink colour for unstyled text in a panel.
        panel.SetResourceReference(TextElement.ForegroundProperty, "OnPanelBrush");
    }

    /// <summary>
    /// Target is the key set on the panel, and Source is the key looked up in the app. Several
    /// targets can share one source.
    /// </summary>
    private static readonly (string Target, string Source)[] Map =
    {
        ("SurfaceBrush", "PanelBrush"),
        ("SurfaceRaisedBrush", "PanelBrush"),
        ("SurfaceSunkenBrush", "PanelTrackBrush"),
        ("InkBrush", "OnPanelBrush"),
        ("MutedBrush", "OnPanelMutedBrush"),
        ("FaintBrush", "OnPanelMutedBrush"),
        ("BorderBrush", "PanelBorderBrush"),
        ("ControlBorderBrush", "PanelControlBorderBrush"),
        ("AccentBrush", "PanelAccentBrush"),
        ("AccentSoftBrush", "PanelSoftBrush"),
        ("AccentTrackBrush", "PanelAccentTrackBrush"),
        ("OnAccentBrush", "OnPanelAccentBrush"),
        ("AccentHoverBrush", "PanelAccentHoverBrush"),
        ("AccentPressedBrush", "PanelAccentPressedBrush"),
        ("WarningBrush", "PanelWarningBrush"),
        ("ErrorBrush", "PanelErrorBrush"),
    };
}
