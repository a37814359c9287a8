/*
 * Holds the whole persisted configuration. Configuration groups the settings, the profile list,
 * the send counters and the saved-time events. Settings keeps each option in a private field and
 * routes every setter through Observable.Set, so code bound to a property is notified when it
 * changes.
 */
using System.Collections.ObjectModel;
using FlameSending.Services;

namespace FlameSending.Models;

/// <summary>
/// Everything stored in config.json. A new instance holds one empty profile and passes
/// SettingsService.Validate.
/// </summary>
public sealed class Configuration
{
    public int Version { get; set; } = 1;
    public Settings Settings { get; set; } = new();
    /// <summary>
    /// Starts with exactly one profile, so a fresh configuration always has a profile to bind to.
    /// </summary>
    public ObservableCollection<Profile> Profiles { get; set; } = [Profile.Create("Основной")];
    public Guid ActiveProfileId { get; set; }
    /// <summary>
    /// The running total never restarts. StatisticsService.Record increments it together with
    /// TodaySends and sets both back to zero on Reset.
    /// </summary>
    public long TotalSends { get; set; }
    /// <summary>
    /// Restarts when Today no longer matches the local date. With Today on an old day and a value
    /// of 9, two sends leave this at 2 and TotalSends at 11.
    /// </summary>
    public int TodaySends { get; set; }
    /// <summary>The local date of TodaySends, "yyyy-MM-dd".</summary>
    public string Today { get; set; } = "";
    public List<SavedTimeEvent> SavedTimeEvents { get; set; } = [];
}

public sealed class Settings : Observable
{
    /// <summary>
    /// These defaults mean a new installation is enabled, ignores NumLock and exits on close rather
    /// than hiding to the tray.
    /// </summary>
    bool enabled = true, requireNumLock, closeToTray, startWithWindows;
    string masterHotkey = "Ctrl+Alt+F12", mode = "Instant Paste", accent = "Flame", language = "ru";
    /// <summary>
    /// typingDelay defaults to 0, which is the batched typing mode, and typingWordsPerMinute
    /// defaults to 40.
    /// </summary>
    int typingDelay, typingWordsPerMinute = 40;
    RadialOverlaySettings radialOverlay = new();

    public bool Enabled { get => enabled; set => Set(ref enabled, value); }
    public string MasterHotkey { get => masterHotkey; set => Set(ref masterHotkey, value); }
    /// <summary>"Instant Paste" or "Keyboard Input".</summary>
    public string Mode { get => mode; set => Set(ref mode, value); }
    /// <summary>Milliseconds between typed characters; 0 types in batches.</summary>
    public int TypingDelay { get => typingDelay; set => Set(ref typingDelay, value); }
    public int TypingWordsPerMinute { get => typingWordsPerMinute; set => Set(ref typingWordsPerMinute, value); }
    public bool RequireNumLock { get => requireNumLock; set => Set(ref requireNumLock, value); }
    public string Accent { get => accent; set => Set(ref accent, value); }
    /// <summary>"ru", "uk" or "en".</summary>
    public string Language { get => language; set => Set(ref language, value); }
    public bool CloseToTray { get => closeToTray; set => Set(ref closeToTray, value); }
    public bool StartWithWindows { get => startWithWindows; set => Set(ref startWithWindows, value); }
    public RadialOverlaySettings RadialOverlay { get => radialOverlay; set => Set(ref radialOverlay, value); }
}
