using System.Text.RegularExpressions;
using FlameSending.Services;
using Xunit;

namespace FlameSending.Tests;

public class LocalizationTests
{
    [Fact]
    public void LanguageSwitchesTextsAndFormats()
    {
        // The service is shared by all tests, so the finally block restores ru for the rest of the
        // run.
        var l = LocalizationService.Current;
        try
        {
            l.SetLanguage("uk-UA");
            // "uk-UA" is reduced to its language part, "uk".
            Assert.Equal(("uk", "Скасувати", "5 хв"), (l.Language, l["Cancel"], l.Format("{0} min", 5)));
            l.SetLanguage("en");
            Assert.Equal(("Cancel", "5 min"), (l["Cancel"], l.Format("{0} min", 5)));
            Assert.Equal("Додати 3 фрази", l.Catalog("uk").GetValueOrDefault("UI.Bulk.AddFew")?.Replace("{0}", "3"));
            // An unsupported language falls back to ru. A key missing from the catalog is returned
            // unchanged.
            l.SetLanguage("anything");
            Assert.Equal(("ru", "Отмена", "UI.0123456789ab"), (l.Language, l["Cancel"], l["UI.0123456789ab"]));
            Assert.Equal("Отмена", l.Translate("Cancel", "Отмена"));
        }
        finally { l.SetLanguage("ru"); }
    }

    [Fact]
    public void CatalogsHoldTheSameKeysAndPlaceholders()
    {
        var ru = LocalizationService.Current.Catalog("ru");
        var uk = LocalizationService.Current.Catalog("uk");
        // Comparing sorted key lists catches a key that exists in only one catalog.
        Assert.Equal(ru.Keys.Order(), uk.Keys.Order());
        foreach (var (key, text) in ru)
        {
            Assert.DoesNotMatch(@"\AUI\.[0-9a-f]{12}\z", key);
            var arguments = new object[10];
            Array.Fill(arguments, "x");
            // Every text formats with as many arguments as its key takes, and takes no more.
            var count = key.StartsWith("UI.") ? 10 : Regex.Matches(key, @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
            foreach (var translated in new[] { text, uk[key] }) _ = string.Format(translated, arguments[..count]);
        }
    }
}
