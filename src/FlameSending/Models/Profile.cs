using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace FlameSending.Models;

public sealed class Profile : Observable
{
    string name = "";

    public static Profile Create(string name) => new() { Name = name, PhraseLibraryVersion = 1 };

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get => name; set => Set(ref name, value); }
    public ObservableCollection<Shortcut> Shortcuts { get; set; } = [];
    public ObservableCollection<Phrase> Phrases { get; set; } = [];
    public ObservableCollection<PhraseFolder> PhraseFolders { get; set; } = [];
    /// <summary>Radial slots by sector count (4, 8 or 12); each slot holds a phrase id or null.</summary>
    public Dictionary<int, Guid?[]> RadialLayouts { get; set; } = [];
    /// <summary>0 is the legacy shortcut-only data; PhraseLibrary.Migrate makes it 1.</summary>
    public int PhraseLibraryVersion { get; set; }
}

/// <summary>
/// A hotkey delivery. Bound to a phrase, it shows the phrase's title as its name and reads and
/// writes the phrase's text.
/// </summary>
public sealed class Shortcut : Observable
{
    string name = "", text = "", hotkey = "";
    bool enabled = true;
    int uses;
    Guid? phraseId;
    Phrase? phrase;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get => phrase?.Title ?? name; set { if (phrase is null) Set(ref name, value); else phrase.Title = value; } }
    public string Text { get => phrase?.Text ?? text; set { if (phrase is null) Set(ref text, value); else phrase.Text = value; } }
    /// <summary>"" means no hotkey.</summary>
    public string Hotkey { get => hotkey; set => Set(ref hotkey, value); }
    public bool Enabled { get => enabled; set => Set(ref enabled, value); }
    public int Uses { get => uses; set => Set(ref uses, value); }
    public Guid? PhraseId { get => phraseId; set => Set(ref phraseId, value); }
    [JsonIgnore] public Phrase? Phrase => phrase;

    public void Bind(Phrase target)
    {
        if (ReferenceEquals(phrase, target)) return;
        DetachPhrase();
        phrase = target;
        target.PropertyChanged += PhraseChanged;
        PhraseId = target.Id;
        Changed(nameof(Name)); Changed(nameof(Text)); Changed(nameof(Phrase));
    }

    /// <summary>Stops following the phrase and keeps its last title and text.</summary>
    public void DetachPhrase()
    {
        if (phrase is null) return;
        phrase.PropertyChanged -= PhraseChanged;
        name = phrase.Title; text = phrase.Text;
        phrase = null;
    }

    void PhraseChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Phrase.Title)) Changed(nameof(Name));
        else if (e.PropertyName == nameof(Phrase.Text)) Changed(nameof(Text));
    }
}

public sealed class Phrase : Observable
{
    string title = "", text = "";
    Guid? folderId;
    bool isFavorite;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get => title; set => Set(ref title, value); }
    public string Text { get => text; set => Set(ref text, value); }
    public Guid? FolderId { get => folderId; set => Set(ref folderId, value); }
    public ObservableCollection<string> Tags { get; set; } = [];
    public bool IsFavorite { get => isFavorite; set => Set(ref isFavorite, value); }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastUsedAt { get; set; }
    public long UsageCount { get; set; }
    /// <summary>The unsaved shortcut that delivers a phrase with no binding of its own.</summary>
    [JsonIgnore] public Shortcut? Delivery { get; set; }
}

public sealed class PhraseFolder : Observable
{
    string name = "";

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get => name; set => Set(ref name, value); }
}
