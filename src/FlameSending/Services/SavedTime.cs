namespace FlameSending.Services;

/// <summary>One saved-time contribution.</summary>
public sealed record SavedTimeEvent(DateTimeOffset Timestamp, string Feature, int Characters, long SavedMilliseconds);

/// <summary>Pure, side-effect-free saved-time formulas.</summary>
public static class SavedTime
{
    /// <summary>Count Unicode scalar values.</summary>
    public static int Characters(string text) => text.EnumerateRunes().Count();

    /// <summary>Typing time at the given words per minute (five characters a word), minus recording and processing time, never below zero; invalid input gives zero.</summary>
    public static long Estimate(int characters, int wordsPerMinute, double recordingMs = 0, double processingMs = 0)
    {
        // Zero or negative counts, zero or negative speeds, and NaN or infinite durations give 0.
        if (characters <= 0 || wordsPerMinute <= 0 || !double.IsFinite(recordingMs) || !double.IsFinite(processingMs)) return 0;
        // At five characters a word, 300 characters at 60 wpm is 300 × 60000 / 300 = 60000 ms.
        // With 10000 ms of recording this gives 50000. Negative durations count as zero.
        return (long)Math.Round(Math.Max(0, characters * 60000.0 / (wordsPerMinute * 5.0) - Math.Max(0, recordingMs) - Math.Max(0, processingMs)));
    }

    /// <summary>Sum events for the local day and month of now in the given zone.</summary>
    public static (long Today, long Month) Aggregate(IEnumerable<SavedTimeEvent> events, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Day and month boundaries follow the given zone, not UTC. An entry stamped exactly at now
        // is counted.
        var today = TimeZoneInfo.ConvertTime(now, zone);
        long day = 0, month = 0;
        foreach (var e in events)
        {
            // Future or negative entries are skipped.
            if (e.Timestamp > now || e.SavedMilliseconds < 0) continue;
            var local = TimeZoneInfo.ConvertTime(e.Timestamp, zone);
            // The month and day sums are checked independently, so a same-day entry adds to both.
            if (local.Year == today.Year && local.Month == today.Month) month += e.SavedMilliseconds;
            if (local.Date == today.Date) day += e.SavedMilliseconds;
        }
        return (day, month);
    }

    /// <summary>Hours and whole minutes, minutes only below an hour; Russian uses ч and мин.</summary>
    public static string Format(long milliseconds, bool russian)
    {
        // Minutes are truncated and negative values show as 0. For example, 3599999 ms is "59 min"
        // and 5400000 ms is "1 h 30 min".
        var minutes = Math.Max(0, milliseconds) / 60000;
        if (minutes >= 60) return $"{minutes / 60} {(russian ? "ч" : "h")} {minutes % 60} {(russian ? "мин" : "min")}";
        return $"{minutes} {(russian ? "мин" : "min")}";
    }
    /// <summary>Localized display of the same whole minutes.</summary>
    public static string FormatLocalized(long milliseconds)
    {
        var minutes = Math.Max(0, milliseconds) / 60000;
        return minutes < 60 ? LocalizationService.Current.Format("{0} min", minutes) : LocalizationService.Current.Format("{0} h {1} min", minutes / 60, minutes % 60);
    }
}
