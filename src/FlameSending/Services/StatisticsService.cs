/*
 * Keeps usage counters: Record bumps a shortcut, its phrase and the configuration totals once per
 * send, and Reset zeroes them across every profile.
 */
using FlameSending.Models;
namespace FlameSending.Services;
public static class StatisticsService
{
    public static void Record(Configuration c,Shortcut s)
    {
        s.Uses++;
        if(s.Phrase is{} phrase){phrase.UsageCount++;phrase.LastUsedAt=DateTimeOffset.UtcNow;phrase.Changed(nameof(Phrase.UsageCount));}
        c.TotalSends++;
        var today=DateTime.Today.ToString("yyyy-MM-dd");
        // The stored local date string rolls the daily counter, e.g. the first send on a new day
        // sets TodaySends to 1.
        if(c.Today!=today){c.Today=today;c.TodaySends=0;}
        c.TodaySends++;
    }
    public static void Reset(Configuration c)
    {
        c.TotalSends=c.TodaySends=0;
        foreach(var p in c.Profiles)
        {
            foreach(var s in p.Shortcuts) s.Uses=0;
            foreach(var phrase in p.Phrases)
            {
                phrase.UsageCount=0;
                phrase.LastUsedAt=null;
                // Delivery is optional per phrase, so its count is cleared only when present.
                if(phrase.Delivery is not null) phrase.Delivery.Uses=0;
                phrase.Changed(nameof(Phrase.UsageCount));
                phrase.Changed(nameof(Phrase.LastUsedAt));
            }
        }
    }
}
