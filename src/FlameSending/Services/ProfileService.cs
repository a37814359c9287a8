/*
 * Produces independent profiles, either by deep-copying one through a JSON round trip (Copy) or by
 * reading a JSON file (Import). Both then call RenewMessageIds, which gives every phrase and
 * shortcut a fresh GUID so the result cannot collide with profiles already loaded. One old-to-new
 * phrase map drives all rewrites, so shortcuts and radial layouts keep pointing at the same
 * phrases.
 */
using FlameSending.Models;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FlameSending.Services;

public static class ProfileService
{
    static void RenewMessageIds(Profile p)
    {
        PhraseLibrary.Migrate(p);
        // ToDictionary throws on duplicate phrase ids, so a profile with repeated ids fails here.
        var ids = p.Phrases.ToDictionary(x => x.Id, _ => Guid.NewGuid());
        foreach (var phrase in p.Phrases) phrase.Id = ids[phrase.Id];
        // A shortcut whose own Id equalled its phrase's Id keeps that pairing by taking the
        // phrase's new Id; any other shortcut gets an unrelated GUID. A PhraseId absent from the
        // map throws KeyNotFoundException.
        foreach (var s in p.Shortcuts) { var old = s.Id; s.Id = Guid.NewGuid(); if (s.PhraseId is { } last) { s.PhraseId = ids[last]; if (old == last) s.Id = ids[last]; } }
        // Layout slots use TryGetValue, so ids not found among the phrases are left as they were
        // instead of throwing.
        foreach (var layout in p.RadialLayouts.Values) if (layout != null) for (var i = 0; i < layout.Length; i++) if (layout[i] is { } id && ids.TryGetValue(id, out var next)) layout[i] = next;
        PhraseLibrary.Bind(p);
    }
    public static Profile Copy(Profile p)
    {
        var c = JsonSerializer.Deserialize<Profile>(JsonSerializer.Serialize(p))!;
        c.Id = Guid.NewGuid();
        c.Name = LocalizationService.Current.Format("{0} copy", c.Name);
        RenewMessageIds(c);
        // Usage counts on shortcuts restart at zero in the copy.
        foreach (var s in c.Shortcuts) s.Uses = 0;
        return c;
    }
    public static Profile Import(string path)
    {
        var p = JsonSerializer.Deserialize<Profile>(File.ReadAllText(path))
            ?? throw new InvalidDataException();
        SettingsService.ValidateProfile(p);
        p.Id = Guid.NewGuid();
        RenewMessageIds(p);
        return p;
    }
}
