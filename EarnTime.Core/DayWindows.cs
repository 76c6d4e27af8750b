namespace EarnTime.Core;

/// <summary>
/// Presence hours as displayed by the app.
///
/// A span whose end is 0:00 is one running to midnight; it is the same kind of span, never a zero-length error.
/// </summary>
public static class DayWindows
{
    private const int MinutesInDay = 24 * 60;

    /// <summary>
    /// The hour the axis starts at on an ordinary day.
    /// </summary>
    public const int DefaultAxisStartHour = 6;

    public readonly record struct Span(int StartMinute, int EndMinute);

    /// <summary>
    /// Spans that fail to parse, are blank, or end at or before their start are skipped, so the
    /// result may be empty; a null input gives an empty list.
    /// </summary>
    public static IReadOnlyList<Span> Parse(IEnumerable<string>? windows)
    {
        List<Span> spans = [];
        if (windows is null)
        {
            return spans;
        }

        foreach (string text in windows)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Hyphen, en dash and em dash all separate the two bounds, so "9:00–12:30" and
            // "9:00-12:30" parse alike.
            string[] bounds = text.Split(['-', '–', '—'], StringSplitOptions.TrimEntries);
            if (bounds.Length != 2)
            {
                continue;
            }

            if (ParseClock(bounds[0]) is not { } start || ParseClock(bounds[1]) is not { } end)
            {
                continue;
            }

            // A span ending exactly at midnight runs through the end of the day. Treating it as zero-length would
            // drop it.
            if (end == 0)
            {
                end = MinutesInDay;
            }

            // A span ending before its start, such as "22:00-02:00", is dropped rather than
            // wrapped past midnight.
            if (end > start)
            {
                spans.Add(new Span(start, end));
            }
        }

        // Sorted by start only; overlapping spans are kept as they are, not merged.
        spans.Sort((a, b) => a.StartMinute.CompareTo(b.StartMinute));
        return spans;
    }

    /// <summary>
    /// The hour the axis starts at: 6:00 on an ordinary day, midnight when a span starts before 6:00 or the current
    /// time is earlier than that.
    /// </summary>
    public static int AxisStartHour(IReadOnlyList<Span> spans, int nowMinute)
    {
        const int EarliestUsableMinute = DefaultAxisStartHour * 60;

        if (nowMinute >= EarliestUsableMinute &&
            !spans.Any(span => span.StartMinute < EarliestUsableMinute))
        {
            return DefaultAxisStartHour;
        }

        return 0;
    }

    /// <summary>Where a clock time sits on an axis beginning at <paramref name="axisStartHour"/> and ending at midnight.</summary>
    public static double Fraction(int minute, int axisStartHour)
    {
        int start = axisStartHour * 60;
        // Example: with the axis at 6:00, 15:00 is (900 - 360) / (1440 - 360) = 0.5; times before
        // the axis start clamp to 0.
        return Math.Clamp((double)(minute - start) / (MinutesInDay - start), 0d, 1d);
    }

    private static int? ParseClock(string text)
    {
        string[] parts = text.Split(':');
        if (parts.Length != 2)
        {
            return null;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 9" fail instead of
        // parsing.
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int hour) ||
            !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int minute))
        {
            return null;
        }

        // 24 is allowed so "24:00" means end of day; the check below then rejects anything past
        // it, such as "24:30".
        if (hour is < 0 or > 24 || minute is < 0 or > 59)
        {
            return null;
        }

        int value = hour * 60 + minute;
        return value <= MinutesInDay ? value : null;
    }
}
