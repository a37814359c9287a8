/*
 * Holds the user's radial overlay settings, with a step that clamps them to supported values and a
 * pixel diameter derived from sector count and size. It also provides two helpers that work
 * against a Profile: one keeps its per-sector-count layout slot arrays at the right length, and
 * one turns a slot's id into a Shortcut.
 */
namespace FlameSending.Models;

public enum RadialSize { Small, Medium, Large }

public sealed record RadialOverlaySettings
{
    public bool Enabled { get; init; }
    public string Trigger { get; init; } = "Ctrl";
    public int HoldDelay { get; init; } = 200;
    public int Sectors { get; init; } = 8;
    public RadialSize Size { get; init; } = RadialSize.Medium;
    public double Opacity { get; init; } = 75;
    public bool ShowIcons { get; init; } = true;
    public bool ShowTitles { get; init; } = true;
    public bool ShowPreview { get; init; } = true;

    /// <summary>
    /// Returns a corrected copy and leaves this instance unchanged: a HoldDelay of 50 becomes 100,
    /// 6 Sectors become 8, and a NaN Opacity becomes 75.
    /// </summary>
    public RadialOverlaySettings Normalize() => this with
    {
        Trigger = Trigger ?? "Ctrl",
        HoldDelay = Math.Clamp(HoldDelay, 100, 500),
        Sectors = Sectors is 4 or 8 or 12 ? Sectors : 8,
        Size = Enum.IsDefined(Size) ? Size : RadialSize.Medium,
        Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, 40, 100) : 75
    };

    public double Diameter
    {
        get
        {
            // The base size comes from the sector count and the scale from Size, so 12 sectors at
            // Large gives 540 × 1.15 = 621, while the defaults give 460.
            var baseline = Sectors == 4 ? 400.0 :
                           Sectors == 12 ? 540 : 460;
            var scale = Size == RadialSize.Small ? 0.85 :
                        Size == RadialSize.Large ? 1.15 : 1;
            return baseline * scale;
        }
    }

    /// <summary>
    /// Returns the array stored in the profile itself, so writing to a slot changes the profile's
    /// layout.
    /// </summary>
    public static Guid?[] Slots(Profile profile, int count)
    {
        profile.RadialLayouts ??= new();
        if (!profile.RadialLayouts.TryGetValue(count, out var items) ||
            items is null || items.Length != count)
        {
            var updated = new Guid?[count];
            // Keeps existing assignments where they fit: a stored array of length 8 asked for 12
            // copies all 8 and leaves the last 4 null.
            if (items is not null) Array.Copy(items, updated, Math.Min(count, items.Length));
            profile.RadialLayouts[count] = items = updated;
        }
        return items;
    }

    public static Shortcut? Resolve(Profile profile, Guid? id)
    {
        if (id is null) return null;
        // Phrases are checked before shortcuts, so a phrase wins if both share an id; a phrase is
        // turned into a Shortcut through PhraseLibrary.Delivery.
        var phrase = profile.Phrases.FirstOrDefault(x => x.Id == id);
        return phrase is not null
            ? FlameSending.Services.PhraseLibrary.Delivery(profile, phrase)
            : profile.Shortcuts.FirstOrDefault(s => s.Id == id);
    }
}
