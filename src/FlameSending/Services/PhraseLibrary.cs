/*
 * Manages a profile's phrases and the two ways they are triggered: hotkey shortcuts that point at
 * a phrase by id, and radial layouts keyed by sector count whose slots hold phrase ids. Migrate
 * moves older profiles onto phrases and remaps radial slots from shortcut ids to phrase ids, while
 * Bind reattaches shortcuts to phrases later. The assignment, deletion and folder methods edit
 * shortcuts, radial slots and phrase folder ids together. Snapshot flattens phrases into rows that
 * Search filters and orders, and PhraseSelection tracks a multi-selection over the visible id
 * order.
 */
using FlameSending.Models;
using System.IO;
using System.Text.Json;

namespace FlameSending.Services;

/// <summary>
/// Application workflow for multiple assignments and batch organisation.
/// Keys delegate to Shortcut; Radial layouts are shared by palette sizes.
/// </summary>
public static class PhraseLibrary
{
    // One-shot conversion from legacy shortcut/radial data.
    public static void Migrate(Profile p)
    {
        // Versions 0 and 1 take the same loop, but in version 1 a shortcut naming a phrase id that
        // does not exist throws instead of getting a new phrase.
        if (p.PhraseLibraryVersion is < 0 or > 1)
            throw new InvalidDataException("Unknown phrase schema");
        // Collections missing from older data become empty before anything reads them.
        p.Phrases ??= []; p.PhraseFolders ??= []; p.RadialLayouts ??= [];
        // ToDictionary throws on duplicate phrase ids, so a profile with two phrases sharing an id
        // stops migration here.
        Dictionary<Guid, Phrase> byId = p.Phrases.ToDictionary(x => x.Id);
        Dictionary<Guid, Guid> map = [];
        foreach (Shortcut s in p.Shortcuts)
        {
            if (!s.PhraseId.HasValue || !byId.TryGetValue(s.PhraseId.Value, out Phrase? ph))
            {
                if (s.PhraseId.HasValue && p.PhraseLibraryVersion == 1)
                    throw new InvalidDataException("Missing phrase reference");
                // The new phrase reuses the shortcut's id, so a shortcut A without a phrase yields
                // phrase A and map[A] = A.
                ph = new Phrase { Id = s.Id, Title = s.Name, Text = s.Text, UsageCount = s.Uses };
                p.Phrases.Add(ph); byId.Add(ph.Id, ph);
            }
            map[s.Id] = ph.Id; s.Bind(ph);
        }
        // Each filled slot becomes the phrase its shortcut now points to, stays if it already
        // names a phrase, and is cleared otherwise; a slot holding shortcut S bound to phrase P
        // becomes P.
        foreach (Guid?[] slots in p.RadialLayouts.Values)
            if (slots != null) for (int i = 0; i < slots.Length; i++)
                if (slots[i] is { } id) slots[i] = map.TryGetValue(id, out Guid nid) ? nid :
                    byId.ContainsKey(id) ? id : null;
        p.PhraseLibraryVersion = 1;
    }
    public static void Bind(Profile p)
    {
        // Shortcuts whose phrase id matches no phrase stay unbound.
        Dictionary<Guid, Phrase> phrases = p.Phrases.ToDictionary(x => x.Id);
        foreach (Shortcut s in p.Shortcuts)
            if (s.PhraseId is { } id && phrases.TryGetValue(id, out Phrase? ph)) s.Bind(ph);
    }

    public static Phrase Create(Profile p, string title = "Новая фраза")
    {
        Phrase ph = new() { Title = title };
        p.Phrases.Add(ph); return ph;
    }

    /// <summary>
    /// Prefers an enabled shortcut of the phrase, then any of its shortcuts; failing both, a
    /// shortcut sharing the phrase's id is cached on the phrase and reused, without being added to
    /// the profile's shortcuts.
    /// </summary>
    public static Shortcut Delivery(Profile p, Phrase phrase)
    {
        Shortcut? found = p.Shortcuts.FirstOrDefault(s => s.PhraseId == phrase.Id && s.Enabled) ??
            p.Shortcuts.FirstOrDefault(s => s.PhraseId == phrase.Id);
        if (found != null) return found;
        if (phrase.Delivery == null)
        {
            phrase.Delivery = new Shortcut { Id = phrase.Id };
            phrase.Delivery.Bind(phrase);
        }
        return phrase.Delivery;
    }

    /// <summary>
    /// Keys are compared after parsing, so two spellings of one combination collide; the phrase's
    /// own shortcuts never count, and an unparsable key gives null.
    /// </summary>
    public static Shortcut? KeyConflict(Profile p, string key, Phrase phrase) =>
        Hotkey.TryParse(key, out Hotkey proposed) ? p.Shortcuts.FirstOrDefault(s =>
            s.PhraseId != phrase.Id && Hotkey.TryParse(s.Hotkey, out Hotkey h) && h == proposed) : null;

    /// <summary>
    /// Returns false without changing anything when the phrase is not in the profile, the key does
    /// not parse, or another phrase holds the key and replace is false.
    /// </summary>
    public static bool AssignKey(Profile p, Phrase phrase, string key, bool replace = false)
    {
        if (!p.Phrases.Contains(phrase) || !Hotkey.TryParse(key, out _))
            return false;
        Shortcut? old = KeyConflict(p, key, phrase);
        if (old != null && !replace) return false;
        // Release the foreign key only after the user has confirmed its owner.
        if (old != null) old.Hotkey = "";
        Hotkey parsed = Hotkey.Parse(key);
        // A shortcut of this phrase with the same key is reused; otherwise a new one is added, so
        // a phrase can own several keys, one shortcut each.
        Shortcut delivery = p.Shortcuts.FirstOrDefault(s =>
            s.PhraseId == phrase.Id && Hotkey.TryParse(s.Hotkey, out Hotkey h) && h == parsed)!;
        if (delivery == null)
        {
            delivery = new Shortcut();
            delivery.Bind(phrase);
            p.Shortcuts.Add(delivery);
        }
        // The key text is stored as the caller wrote it, and a disabled shortcut is enabled again.
        delivery.Hotkey = key; delivery.Enabled = true; return true;
    }

    public static bool AssignRadial(Profile p, Phrase phrase, int count, int index, bool replace = false)
    {
        // Only 4, 8 and 12 sector layouts are accepted; a slot held by another phrase is
        // overwritten only with replace, and that phrase simply loses the slot.
        if (count is not (4 or 8 or 12) || index < 0 || index >= count ||
            !p.Phrases.Contains(phrase)) return false;
        Guid?[] slots = RadialOverlaySettings.Slots(p, count);
        if (slots[index] is Guid id && id != phrase.Id && !replace) return false;
        slots[index] = phrase.Id; return true;
    }

    /// <summary>
    /// Shortcuts with an empty key are skipped and disabled ones get a suffix; sector numbers are
    /// 1-based, so index 2 in the 8-sector layout reports sector 3 of 8.
    /// </summary>
    public static IEnumerable<string> Assignments(Profile p, Phrase phrase)
    {
        foreach (Shortcut s in p.Shortcuts.Where(x => x.PhraseId == phrase.Id && x.Hotkey.Length > 0))
            yield return s.Hotkey + (s.Enabled ? "" : " · выключено");
        foreach (KeyValuePair<int, Guid?[]> layout in p.RadialLayouts)
            for (int i = 0; i < layout.Value.Length; i++)
                if (layout.Value[i] == phrase.Id)
                    yield return $"Radial · сектор {i + 1} / {layout.Key}";
    }

    public static void Delete(Profile p, Phrase phrase)
    {
        // ToArray copies the matches first, so removing from the shortcut list does not disturb
        // the enumeration.
        foreach (Shortcut s in p.Shortcuts.Where(x => x.PhraseId == phrase.Id).ToArray())
            p.Shortcuts.Remove(s);
        foreach (Guid?[] slots in p.RadialLayouts.Values)
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] == phrase.Id) slots[i] = null;
        p.Phrases.Remove(phrase);
    }

    public static PhraseFolder AddFolder(Profile p, string name)
    {
        PhraseFolder f = new() { Name = name.Trim() };
        p.PhraseFolders.Add(f);
        return f;
    }
    public static void DeleteFolder(Profile p, PhraseFolder folder)
    {
        // Phrases in the folder become unfiled rather than being deleted.
        foreach (Phrase ph in p.Phrases.Where(x => x.FolderId == folder.Id)) ph.FolderId = null;
        p.PhraseFolders.Remove(folder);
    }

    public static void SetTags(Phrase phrase, string text)
    {
        // Tags are split on commas, trimmed, emptied entries dropped and case-insensitive
        // duplicates removed keeping the first spelling: "a, B ,b,," gives a and B.
        string[] next = text.Split(',', StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An unchanged list also skips the timestamp and change notification.
        if (phrase.Tags.SequenceEqual(next)) return; // keep caret while typing
        phrase.Tags.Clear();
        foreach (string tag in next) phrase.Tags.Add(tag);
        phrase.UpdatedAt = DateTimeOffset.UtcNow; phrase.Changed(nameof(Phrase.Tags));
    }

    public sealed record SearchRow(Phrase Phrase, string Title, string Text, Guid? FolderId,
        string Folder, string Tags, bool Favorite, DateTimeOffset Created, DateTimeOffset? Used,
        long Uses);

    public static SearchRow[] Snapshot(Profile p)
    {
        // Folder names are copied now; a phrase whose folder id matches no folder gets an empty
        // folder name.
        Dictionary<Guid, string> folders = p.PhraseFolders.ToDictionary(f => f.Id, f => f.Name);
        return p.Phrases.Select(x => new SearchRow(x, x.Title, x.Text, x.FolderId,
            x.FolderId is { } id ? folders.GetValueOrDefault(id, "") : "",
            string.Join(" ", x.Tags), x.IsFavorite, x.CreatedAt, x.LastUsedAt, x.UsageCount)).ToArray();
    }

    public static Phrase[] Search(SearchRow[] rows, string query, string view, Guid? folder, int sort)
    {
        // Every query word must appear, case-insensitively, in the title, text, folder name or
        // space-joined tags; an empty query matches all rows.
        string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries |
            StringSplitOptions.TrimEntries);
        // Views other than favorites and recent add no filter, and a null folder means all
        // folders.
        IEnumerable<SearchRow> f = rows.Where(r =>
            (view != "favorites" || r.Favorite) &&
            (view != "recent" || r.Used != null) &&
            (folder == null || folder == r.FolderId) &&
            words.All(w => r.Title.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                           r.Text.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                           r.Folder.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                           r.Tags.Contains(w, StringComparison.OrdinalIgnoreCase)));
        // The codes are the library's sort choices: 0 last used, 1 title, 2 created (newest first).
        f = sort switch
        {
            0 => f.OrderByDescending(r => r.Used),
            1 => f.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
            4 => f.OrderByDescending(r => r.Uses),
            _ => f.OrderByDescending(r => r.Created)
        };
        // Sort 4 orders by usage count and every other code except 0 and 1 by creation time,
        // newest first; with sort 0 never-used rows come last, and ties keep snapshot order.
        return f.Select(r => r.Phrase).ToArray();
    }
}

/// <summary>
/// Holds the selected ids plus the visible order and an anchor that shift-clicks extend from.
/// </summary>
public sealed class PhraseSelection
{
    readonly HashSet<Guid> selected = [];
    Guid[] order = [];
    Guid? anchor;
    public IReadOnlySet<Guid> Selected => selected;
    public void Visible(IEnumerable<Guid> ids)
    {
        // Selected ids and the anchor that are no longer visible are dropped.
        order = ids.ToArray();
        selected.IntersectWith(order);
        if (anchor is Guid a && !order.Contains(a)) anchor = null;
    }
    public void Anchor(Guid id) => anchor = id;
    public void Clear() { selected.Clear(); anchor = null; }
    public void All()
    {
        selected.UnionWith(order);
        // An existing anchor is kept; otherwise the first visible id becomes the anchor.
        anchor ??= order.FirstOrDefault();
    }
    public void Click(Guid id, bool shift = false, bool control = false)
    {
        // Ids outside the visible order are ignored.
        int i = Array.IndexOf(order, id); if (i < 0) return;
        int a = anchor is Guid g ? Array.IndexOf(order, g) : -1;
        // With order A, B, C, D and anchor B, shift-clicking D selects B, C and D, replacing the
        // selection unless control is held, and the anchor stays on B.
        if (shift && a >= 0)
        {
            if (!control) selected.Clear();
            for (int j = Math.Min(a, i); j <= Math.Max(a, i); j++) selected.Add(order[j]);
        }
        else
        {
            // A plain click toggles the id and moves the anchor to it.
            if (!selected.Add(id)) selected.Remove(id);
            anchor = id;
        }
    }
}
