/*
 * Tests the phrase library and the services around it: hotkey and radial assignment, search and
 * sort, bulk import and bulk actions, profile copy and import, send statistics, and saved-time
 * estimates. Every test builds its own profile through Library(), so no state is shared except the
 * localization language, which ProfileCopyRenewsIdsAndImportValidates sets to ru.
 */
using System.Text.Json;
using FlameSending.Models;
using FlameSending.Services;
using Xunit;

namespace FlameSending.Tests;

public class PhraseLibraryTests
{
    static (Profile Profile, Phrase A, Phrase B) Library()
    {
        var profile = Profile.Create("Work");
        var a = PhraseLibrary.Create(profile, "A");
        var b = PhraseLibrary.Create(profile, "B");
        a.Text = "alpha"; b.Text = "beta";
        return (profile, a, b);
    }

    [Fact]
    public void HotkeysConflictAcrossSpellingsUntilReplaced()
    {
        var (p, a, b) = Library();
        Assert.True(PhraseLibrary.AssignKey(p, a, "Ctrl+Alt+K"));
        // Reassigning the same key in another spelling updates the phrase's existing shortcut and
        // does not add a second one.
        Assert.True(PhraseLibrary.AssignKey(p, a, "ctrl+alt+k"));
        Assert.Single(p.Shortcuts);
        Assert.Same(p.Shortcuts[0], PhraseLibrary.KeyConflict(p, "Alt+Ctrl+K", b));
        // A conflicting key is refused without the replace flag. With the flag, a key that does
        // not parse is still refused.
        Assert.False(PhraseLibrary.AssignKey(p, b, "Alt+Ctrl+K"));
        Assert.False(PhraseLibrary.AssignKey(p, b, "Ctrl+Nope", true));
        // Replacing moves the key to b. The old shortcut is kept with an empty hotkey, and b gets
        // a new shortcut that copies b's title and text.
        Assert.True(PhraseLibrary.AssignKey(p, b, "Alt+Ctrl+K", true));
        Assert.Equal("", p.Shortcuts[0].Hotkey);
        var delivery = p.Shortcuts.Single(s => s.PhraseId == b.Id);
        Assert.Equal(("B", "beta", "Alt+Ctrl+K"), (delivery.Name, delivery.Text, delivery.Hotkey));
        // A bound shortcut edits its phrase.
        delivery.Text = "beta 2";
        Assert.Equal("beta 2", b.Text);
    }

    [Fact]
    public void RadialSlotsAndDeleteClearReferences()
    {
        var (p, a, b) = Library();
        // The arguments are layout size and slot index. Re-assigning the same phrase to its own
        // slot succeeds, and an occupied slot needs the replace flag.
        Assert.True(PhraseLibrary.AssignRadial(p, a, 8, 0));
        Assert.False(PhraseLibrary.AssignRadial(p, b, 8, 0));
        Assert.True(PhraseLibrary.AssignRadial(p, a, 8, 0));
        // A layout of 6 sectors and index 4 in a 4-sector layout are both refused.
        Assert.False(PhraseLibrary.AssignRadial(p, a, 6, 0));
        Assert.False(PhraseLibrary.AssignRadial(p, a, 4, 4));
        Assert.True(PhraseLibrary.AssignRadial(p, b, 8, 0, true));
        Assert.True(PhraseLibrary.AssignRadial(p, b, 4, 3));
        Assert.True(PhraseLibrary.AssignKey(p, b, "F2"));
        // Slot indexes are shown 1-based, so index 0 of 8 appears as 1 / 8 and index 3 of 4 as 4 /
        // 4.
        Assert.Equal(["F2", "Radial · сектор 1 / 8", "Radial · сектор 4 / 4"], PhraseLibrary.Assignments(p, b));

        // b held every shortcut and every radial slot at this point, so deleting it empties the
        // shortcut list and nulls every slot while a stays in the library.
        PhraseLibrary.Delete(p, b);
        Assert.Empty(p.Shortcuts);
        Assert.All(p.RadialLayouts.Values.SelectMany(x => x), slot => Assert.Null(slot));
        Assert.Equal([a], p.Phrases);
    }

    [Fact]
    public void SearchFiltersAndSorts()
    {
        var (p, a, b) = Library();
        var c = PhraseLibrary.Create(p, "c");
        // The folder name is trimmed, and search later matches it regardless of case.
        var folder = PhraseLibrary.AddFolder(p, "  Sales ");
        // SetTags splits on commas, trims and drops case-insensitive duplicates, keeping the first
        // spelling: "greet, Greet ,vip" becomes greet and vip.
        a.FolderId = folder.Id; a.IsFavorite = true; PhraseLibrary.SetTags(a, "greet, Greet ,vip");
        a.CreatedAt = DateTimeOffset.UnixEpoch.AddDays(2); b.CreatedAt = DateTimeOffset.UnixEpoch.AddDays(1); c.CreatedAt = DateTimeOffset.UnixEpoch.AddDays(3);
        b.LastUsedAt = DateTimeOffset.UnixEpoch; b.UsageCount = 5; c.LastUsedAt = DateTimeOffset.UnixEpoch.AddDays(9);
        var rows = PhraseLibrary.Snapshot(p);

        Assert.Equal(["greet", "vip"], a.Tags);
        Assert.Equal([a], PhraseLibrary.Search(rows, "SALES vip", "all", null, 0));
        Assert.Equal([a], PhraseLibrary.Search(rows, "", "favorites", null, 0));
        Assert.Equal([a], PhraseLibrary.Search(rows, "", "all", folder.Id, 0));
        // Every search term must match. No phrase contains both alpha and beta, so the result is
        // empty.
        Assert.Empty(PhraseLibrary.Search(rows, "alpha beta", "all", null, 0));
        // The library's choices in order: last used, title, created (newest first).
        Assert.Equal([c, b, a], PhraseLibrary.Search(rows, "", "all", null, 0));
        Assert.Equal([a, b, c], PhraseLibrary.Search(rows, "", "all", null, 1));
        Assert.Equal([c, a, b], PhraseLibrary.Search(rows, "", "all", null, 2));
        // Recent keeps only phrases with LastUsedAt set. Sort 4 puts b first, the only phrase with
        // a usage count.
        Assert.Equal([c, b], PhraseLibrary.Search(rows, "", "recent", null, 0));
        Assert.Equal(b, PhraseLibrary.Search(rows, "", "all", null, 4)[0]);
    }

    [Fact]
    public void BulkImportParsesAndBuilds()
    {
        // Of the 6 input lines, one is empty and 5 are parsed. "one" repeats within the input and
        // "three" matches the existing "three " once trimmed, giving 2 duplicates, both skipped.
        // Numbering is stripped from "1. one" and "2) two", while a bare "3." is kept as text.
        var plan = PhraseBulkImport.Parse("1. one\r\n\r\n2) two\none\n  three  \n3.", ["three "], new(StripNumbering: true));
        Assert.Equal(["one", "two", "3."], plan.Texts);
        Assert.Equal((6, 5, 1, 2, 2), (plan.InputLines, plan.Parsed, plan.EmptySkipped, plan.DuplicatesFound, plan.DuplicatesSkipped));
        Assert.Equal(["one", "two", "one"], PhraseBulkImport.Parse("one\ntwo\none", [], new(KeepDuplicates: true)).Texts);
        // In blank-line mode a whitespace-only line separates phrases, so a and b become one
        // two-line text.
        Assert.Equal(["a\nb", "c"], PhraseBulkImport.Parse("a\nb\n \nc\n", [], new(BlankLineMode: true)).Texts);

        var folder = Guid.NewGuid();
        var long_ = new string('x', 60) + "\nend";
        // The joined text is 64 characters, so its title is cut to 56 characters plus an ellipsis.
        // Folder and deduplicated tags apply to every built phrase.
        var built = PhraseBulkImport.Build(PhraseBulkImport.Parse("short\n" + long_.Replace("\n", " "), [], new()), folder, "a, A, b");
        Assert.Equal(["short", new string('x', 56) + "…"], built.Select(x => x.Title));
        Assert.All(built, x => { Assert.Equal(folder, x.FolderId); Assert.Equal(["a", "b"], x.Tags); });
    }

    [Fact]
    public void BulkActionsApplyToTheSelectionOnly()
    {
        var (p, a, b) = Library();
        HashSet<Guid> both = [a.Id, b.Id], onlyA = [a.Id];
        PhraseBulkActions.Apply(p, both, PhraseBulkAction.Move, newFolder: " New ");
        Assert.All(new[] { a, b }, x => Assert.Equal(p.PhraseFolders.Single(f => f.Name == "New").Id, x.FolderId));
        PhraseBulkActions.Apply(p, both, PhraseBulkAction.TagsAdd, text: "x, y");
        // Tag removal ignores case, so "X" removes x from a only.
        PhraseBulkActions.Apply(p, onlyA, PhraseBulkAction.TagsRemove, text: "X");
        Assert.Equal(["y"], a.Tags);
        Assert.Equal(["x", "y"], b.Tags);
        PhraseBulkActions.Apply(p, onlyA, PhraseBulkAction.Favorite);
        Assert.True(a.IsFavorite && !b.IsFavorite);
        // Move without a folder clears FolderId.
        PhraseBulkActions.Apply(p, onlyA, PhraseBulkAction.Move);
        Assert.Null(a.FolderId);

        // Each refused call (an unknown id in the selection, a tag text with no tags, a new folder
        // name that differs only in case, an unknown folder id) throws ArgumentException. The
        // phrase count of 2 afterwards shows that no phrase was deleted.
        Assert.Throws<ArgumentException>(() => PhraseBulkActions.Apply(p, new HashSet<Guid> { a.Id, Guid.NewGuid() }, PhraseBulkAction.Delete));
        Assert.Throws<ArgumentException>(() => PhraseBulkActions.Apply(p, both, PhraseBulkAction.TagsAdd, text: " , "));
        Assert.Throws<ArgumentException>(() => PhraseBulkActions.Apply(p, both, PhraseBulkAction.Move, newFolder: "new"));
        Assert.Throws<ArgumentException>(() => PhraseBulkActions.Apply(p, both, PhraseBulkAction.Move, Guid.NewGuid()));
        Assert.Equal(2, p.Phrases.Count);
        PhraseBulkActions.Apply(p, onlyA, PhraseBulkAction.Delete);
        Assert.Equal([b], p.Phrases);
    }

    [Fact]
    public void ProfileCopyRenewsIdsAndImportValidates()
    {
        // The copy's name suffix comes from the catalog, so the language is fixed here.
        LocalizationService.Current.SetLanguage("ru");
        var (p, a, _) = Library();
        PhraseLibrary.AssignKey(p, a, "F3");
        PhraseLibrary.AssignRadial(p, a, 4, 1);
        p.Shortcuts[0].Uses = 7;
        var copy = ProfileService.Copy(p);

        Assert.Equal("Work (копия)", copy.Name);
        Assert.NotEqual(p.Id, copy.Id);
        Assert.Empty(copy.Phrases.Select(x => x.Id).Intersect(p.Phrases.Select(x => x.Id)));
        var copied = copy.Phrases.Single(x => x.Title == "A");
        // The copy's shortcut and radial slot point to the copied phrase, not the original.
        Assert.Same(copied, copy.Shortcuts.Single().Phrase);
        Assert.Equal(copied.Id, copy.RadialLayouts[4][1]);
        // The copy starts with zero uses, while the original keeps its count and its slot.
        Assert.Equal((0, 7, (Guid?)a.Id), (copy.Shortcuts[0].Uses, p.Shortcuts[0].Uses, p.RadialLayouts[4][1]));

        var file = Path.Combine(TestSetup.Folder(), "profile.json");
        File.WriteAllText(file, JsonSerializer.Serialize(p));
        var imported = ProfileService.Import(file);
        Assert.NotEqual(a.Id, imported.Phrases.Single(x => x.Title == "A").Id);
        // The added hotkey differs from F3 only in case, and import refuses the file as a
        // conflict.
        p.Shortcuts.Add(new Shortcut { Name = "dup", Text = "t", Hotkey = "f3" });
        File.WriteAllText(file, JsonSerializer.Serialize(p));
        Assert.Throws<InvalidDataException>(() => ProfileService.Import(file));
    }

    [Fact]
    public void StatisticsCountRollOverAndReset()
    {
        var config = new Configuration { Today = "2000-01-01", TodaySends = 9, TotalSends = 9 };
        var (p, a, _) = Library();
        config.Profiles = [p];
        PhraseLibrary.AssignKey(p, a, "F4");
        var shortcut = p.Shortcuts[0];
        StatisticsService.Record(config, shortcut);
        StatisticsService.Record(config, shortcut);
        // Today held an old day, so TodaySends restarts and counts 2 while TotalSends goes from 9
        // to 11, and Today becomes the local date.
        Assert.Equal((11L, 2, DateTime.Today.ToString("yyyy-MM-dd")), (config.TotalSends, config.TodaySends, config.Today));
        // Each send increments both the shortcut's Uses and the phrase's UsageCount.
        Assert.Equal((2, 2L), (shortcut.Uses, a.UsageCount));
        Assert.NotNull(a.LastUsedAt);

        StatisticsService.Reset(config);
        Assert.Equal((0L, 0, 0, 0L), (config.TotalSends, config.TodaySends, shortcut.Uses, a.UsageCount));
        Assert.Null(a.LastUsedAt);
    }

    [Fact]
    public void SavedTimeEstimatesAndAggregates()
    {
        // 300 characters at 60 words per minute give 60 000 ms, which matches five characters per
        // word. The third argument is subtracted, and the result never goes below 0, including for
        // 0 words per minute or NaN.
        Assert.Equal(60000, SavedTime.Estimate(300, 60));
        Assert.Equal(50000, SavedTime.Estimate(300, 60, 10000));
        Assert.Equal(0, SavedTime.Estimate(10, 60, 60000));
        Assert.Equal(0, SavedTime.Estimate(300, 0));
        Assert.Equal(0, SavedTime.Estimate(300, 60, double.NaN));
        // The emoji counts as one character even though it takes two UTF-16 units.
        Assert.Equal(2, SavedTime.Characters("a😀"));

        var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+3", TimeSpan.FromHours(3), "UTC+3", "UTC+3");
        var now = new DateTimeOffset(2026, 3, 1, 0, 30, 0, TimeSpan.Zero); // 03:30 on 1 March locally
        SavedTimeEvent At(DateTimeOffset when, long ms) => new(when, "Voice", 1, ms);
        // Local time is 03:30. The events 0 and 1 hour earlier count (1000 + 200). The one 4 hours
        // earlier falls on the previous local day, which is also the previous month, so it counts
        // in neither total. The future event and the negative duration are also ignored, giving
        // 1200 for both.
        var (today, month) = SavedTime.Aggregate([At(now, 1000), At(now.AddHours(-1), 200), At(now.AddHours(-4), 30), At(now.AddMinutes(1), 5), At(now, -7)], now, zone);
        Assert.Equal((1200, 1200), (today, month));
        Assert.Equal("1 h 30 min", SavedTime.Format(5_400_000, false));
        // 3 599 999 ms is just under an hour and is rounded down to whole minutes.
        Assert.Equal("59 мин", SavedTime.Format(3_599_999, true));
    }
}
