/*
 * Holds the loaded configuration for the main window, joins change notifications from settings,
 * profiles, phrases, folders and shortcuts into one debounced autosave, and runs bulk phrase
 * imports and bulk actions as single library changes. Each edit goes through QueueSave, which
 * advances saveRevision and restarts saveTimer; the timer's Tick calls SaveAsync, which reports
 * through Saved whether the written snapshot was still current. Bulk operations set bulkImporting
 * to hold the timer back, build and validate a JSON copy of Config, save that copy, and only then
 * add the saved rows to the live collections with publishingBatch set. When a bulk operation ends,
 * its finally block restarts the timer if edits arrived meanwhile or an earlier pending save was
 * not covered by a commit.
 */
using FlameSending.Models;
using FlameSending.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Threading;

namespace FlameSending.ViewModels;

public class MainViewModel : Observable, IDisposable
{
    private readonly SettingsService storage = new(null);
    /// <summary>
    /// Debounce window: every QueueSave stops and restarts the timer, so a burst of edits is
    /// written once, 350 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Advanced once per queued edit; a save or bulk operation captures it first and compares it
    /// afterwards to learn whether edits arrived while it was awaiting.
    /// </summary>
    private long saveRevision;
    private string search = "";
    /// <summary>
    /// Set by both ImportPhrasesAsync and ApplyPhrasesAsync; while true, SaveAsync returns at once,
    /// QueueSave does not start the timer, and a second bulk call throws.
    /// </summary>
    private bool bulkImporting;
    /// <summary>
    /// True only while saved bulk rows are copied into the live collections; OnChanged and
    /// QueueSave return early so those additions neither schedule a save nor count as new edits.
    /// </summary>
    private bool publishingBatch;
    /// <summary>
    /// Kept as a key plus arguments rather than text, so Status can be formatted again in the new
    /// language when the language changes.
    /// </summary>
    private string statusKey = "Ready • Your messages stay on this device";
    private object[] statusArguments = [];
    /// <summary>
    /// Raised with false when an edit is queued or a save fails, and with true only when a save
    /// completes with no edit queued since its snapshot.
    /// </summary>
    public event Action<bool>? Saved;

    /// <summary>
    /// Profiles must hold at least one entry, since Profiles[0] is the fallback when
    /// ActiveProfileId matches none. The saved active id is then rewritten to the profile actually
    /// chosen.
    /// </summary>
    public MainViewModel()
    {
        Config = storage.Load();
        LocalizationService.Current.SetLanguage(Settings.Language);
        LocalizationService.Current.PropertyChanged += OnLanguageChanged;
        active = Profiles.FirstOrDefault(p => p.Id == Config.ActiveProfileId) ?? Profiles[0];
        Config.ActiveProfileId = active.Id;
        Shortcuts = CollectionViewSource.GetDefaultView(active.Shortcuts);
        Shortcuts.Filter = Filter;
        Settings.PropertyChanged += OnChanged;
        foreach (var p in Profiles) Attach(p);
        Profiles.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (Profile p in e.NewItems) Attach(p);
            QueueSave();
        };
        // The timer is stopped first so each burst of edits triggers one save; a null LastSave is
        // recorded as a failure because GetValueOrDefault yields false.
        saveTimer.Tick += async (_, _) =>
        {
            saveTimer.Stop();
            await SaveAsync();
            PipelineDiagnostics.Record(DiagnosticComponent.PhraseLibrary, DiagnosticStage.Autosave,
                storage.LastSave.GetValueOrDefault() ? DiagnosticOutcome.Pass : DiagnosticOutcome.Fail, null, 0);
        };
        if (storage.Warning != null) SetStatus(storage.Warning);
    }

    public Configuration Config { get; }
    /// <summary>Whether the store completed loading at startup.</summary>
    public bool StorageLoaded => storage.Loaded;
    public bool StorageValid => storage.Warning == null;
    /// <summary>Machine-readable migration/recovery state.</summary>
    public string MigrationState => storage.MigrationState;
    /// <summary>
    /// Result of the latest save. Null means not attempted yet.
    /// </summary>
    public bool? LastStorageSave => storage.LastSave;
    public Settings Settings => Config.Settings;
    public ObservableCollection<Profile> Profiles => Config.Profiles;

    public string Status => LocalizationService.Current.Format(statusKey, statusArguments);
    public void SetStatus(string key, params object[] arguments)
    {
        statusKey = key; statusArguments = arguments; Changed(nameof(Status));
    }
    /// <summary>
    /// Refresh makes the view run Filter again; an empty search matches every shortcut, because
    /// Contains with an empty string returns true.
    /// </summary>
    public string Search { get => search; set { Set(ref search, value); Shortcuts.Refresh(); } }
    public ICollectionView Shortcuts { get; private set; }

    private Profile active;
    public Profile Active
    {
        get => active;
        set
        {
            // Null is ignored. The filter is reinstalled on each switch because it belongs to the
            // collection view, and each profile's shortcut collection has its own default view.
            if (value == null) return;
            active = value; Config.ActiveProfileId = value.Id;
            Shortcuts = CollectionViewSource.GetDefaultView(value.Shortcuts); Shortcuts.Filter = Filter;
            Changed(nameof(Active)); Changed(nameof(Shortcuts)); Changed(nameof(Stats)); QueueSave();
        }
    }

    /// <summary>
    /// The today count is shown only when Config.Today equals today's date as yyyy-MM-dd, otherwise
    /// 0. The most used shortcut is searched across all profiles; with equal use counts the first
    /// in profile order wins, because OrderByDescending is stable, and "—" is shown when nothing
    /// has been used.
    /// </summary>
    public string Stats => LocalizationService.Current.Format("Total sends   {0:N0}     •     Today   {1:N0}\nMost used   {2}",
        Config.TotalSends, Config.Today == DateTime.Today.ToString("yyyy-MM-dd") ? Config.TodaySends : 0,
        Profiles.SelectMany(p => p.Shortcuts).Where(s => s.Uses > 0).OrderByDescending(s => s.Uses).FirstOrDefault()?.Name ?? "—");

    /// <summary>
    /// Items that are not shortcuts are hidden; a shortcut matches when the search text is a
    /// case-insensitive substring of its name, text or hotkey.
    /// </summary>
    private bool Filter(object item)
    {
        if (item is not Shortcut s) return false;
        return s.Name.Contains(Search, StringComparison.OrdinalIgnoreCase) ||
               s.Text.Contains(Search, StringComparison.OrdinalIgnoreCase) ||
               s.Hotkey.Contains(Search, StringComparison.OrdinalIgnoreCase);
    }

    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        Changed(nameof(Status)); Changed(nameof(Stats)); RefreshSavedTime();
    }
    /// <summary>
    /// Unsubscribing means the shared LocalizationService event no longer references this instance,
    /// and stopping the timer prevents a later Tick.
    /// </summary>
    public void Dispose()
    {
        saveTimer.Stop();
        LocalizationService.Current.PropertyChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Migrates the profile, then hooks existing phrases, folders and shortcuts and subscribes to
    /// each collection so later additions are hooked too. Removed shortcuts are unhooked and have
    /// their phrase detached.
    /// </summary>
    private void Attach(Profile p)
    {
        PhraseLibrary.Migrate(p);
        p.PropertyChanged += OnChanged;
        foreach (Phrase phrase in p.Phrases) AttachPhrase(phrase);
        p.Phrases.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (Phrase phrase in e.NewItems) AttachPhrase(phrase);
            QueueSave();
        };
        foreach (var folder in p.PhraseFolders) folder.PropertyChanged += OnChanged;
        p.PhraseFolders.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (PhraseFolder folder in e.NewItems)
                    folder.PropertyChanged += OnChanged;
            QueueSave();
        };
        foreach (var s in p.Shortcuts) s.PropertyChanged += OnChanged;
        p.Shortcuts.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null) foreach (Shortcut s in e.OldItems)
                {
                    s.PropertyChanged -= OnChanged;
                    s.DetachPhrase();
                }
            if (e.NewItems != null) foreach (Shortcut s in e.NewItems)
                {
                    // The profile's phrase migration runs again for each added shortcut.
                    PhraseLibrary.Migrate(p);
                    s.PropertyChanged += OnChanged;
                }
            // QueueSave returns early by itself during a batch; only the Stats notification needs
            // a separate check here.
            QueueSave(); if (!publishingBatch) Changed(nameof(Stats));
        };
    }

    private void AttachPhrase(Phrase phrase)
    {
        phrase.PropertyChanged += OnChanged;
        // Tag changes inside the collection do not otherwise look like
        // property changes on the owning phrase.
        phrase.Tags.CollectionChanged += (_, _) => QueueSave();
    }

    /// <summary>
    /// Every tracked property change schedules a save and refreshes Stats; a language change also
    /// shows the restart notice.
    /// </summary>
    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A batch publication is saved once as a whole.
        if (publishingBatch) return;
        if (sender == Settings && e.PropertyName == nameof(Settings.Language))
            SetStatus("Restart ShuFlow to apply the interface language. Voice language is selected separately.");
        QueueSave();
        Changed(nameof(Stats));
    }

    /// <summary>
    /// Queue a debounced background save. While a bulk operation runs, the
    /// revision is still advanced but the timer is not started.
    /// </summary>
    public void QueueSave()
    {
        // Rows published by a bulk operation are already on disk, so they do not advance the
        // revision.
        if (publishingBatch) return;
        saveRevision++;
        // During a bulk operation the revision still advances but the timer is not started; the
        // operation's finally block sees the changed revision and restarts the timer.
        saveTimer.Stop(); if (!bulkImporting) saveTimer.Start();
        Saved?.Invoke(false);
    }

    public async Task SaveAsync()
    {
        // A bulk operation performs its own save when it completes.
        if (bulkImporting) return;
        // Stopping the timer makes a direct call absorb any pending debounced save.
        saveTimer.Stop();
        long revision = saveRevision;
        try
        {
            // Serialized before the await, so edits made while writing are not in this snapshot.
            var snapshot = JsonSerializer.Serialize(Config, SettingsService.Json);
            await storage.SaveAsync(snapshot);
            // Example: revision 4 is captured, an edit during the write makes it 5, so Saved gets
            // false, and that edit has already restarted the timer for another save.
            Saved?.Invoke(revision == saveRevision);
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            SetStatus("Could not save settings. Check folder permissions.");
            Saved?.Invoke(false);
        }
    }

    /// <summary>
    /// Imports one clipboard batch as a single library change. The candidate
    /// library is validated and saved before the visible library is updated,
    /// so a failure leaves the current library untouched.
    /// </summary>
    public async Task<int> ImportPhrasesAsync(string input, PhraseImportOptions options,
        Guid? folderId, string tags, string newFolder = "")
    {
        if (bulkImporting) throw new InvalidOperationException("Import already running");
        // Remembered because the timer is stopped next; if nothing is committed, the pending save
        // must be restarted.
        bool pendingSave = saveTimer.IsEnabled;
        bool committed = false;
        bulkImporting = true; saveTimer.Stop();
        long revision = saveRevision;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        IDisposable trace = PipelineDiagnostics.Enter(PipelineDiagnostics.NewId());
        try
        {
            Profile profile = Active;
            PhraseImportPlan? plan = null;
            try
            {
                // Parsed against the profile's existing phrase texts; an empty result returns 0,
                // and the finally block still restores the pending save.
                plan = PhraseBulkImport.Parse(input,
                    profile.Phrases.Select(p => p.Text), options);
                PipelineDiagnostics.BulkImport(plan, 0, 0, DiagnosticOutcome.Started, null);
                if (plan.Texts.Length == 0) return 0;
                if (folderId is { } targetCategory &&
                    !profile.PhraseFolders.Any(f => f.Id == targetCategory))
                    throw new ArgumentException("Unknown folder");

                PhraseFolder? createdFolder = null;
                // A new folder name replaces folderId. It must be at most 80 characters after
                // trimming and differ, ignoring case, from every existing folder name.
                if (!string.IsNullOrWhiteSpace(newFolder))
                {
                    string name = newFolder.Trim();
                    if (name.Length > 80|| profile.PhraseFolders.Any(f =>
                        f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        throw new ArgumentException("Invalid folder");
                    createdFolder = new() { Name = name };
                    folderId = createdFolder.Id;
                }

                Phrase[] batch = PhraseBulkImport.Build(plan, folderId, tags);
                // A JSON round trip gives a separate copy of the whole configuration, so
                // validation and the save never touch the live objects.
                Configuration candidate = JsonSerializer.Deserialize<Configuration>(
                    JsonSerializer.Serialize(Config, SettingsService.Json),
                    SettingsService.Json)!;
                // Single throws if the active profile's id is missing from the copy or appears
                // more than once.
                Profile target = candidate.Profiles.Single(p => p.Id == profile.Id);
                if (createdFolder is not null) target.PhraseFolders.Add(createdFolder);
                foreach (Phrase phrase in batch) target.Phrases.Add(phrase);
                SettingsService.Validate(candidate);
                // Save first; a failure leaves the in-memory library untouched.
                await storage.SaveAsync(JsonSerializer.Serialize(candidate, SettingsService.Json));
                committed = true;

                // Individual notifications are suppressed while publishing
                // the already saved rows.
                publishingBatch = true;
                try
                {
                    // The same folder and phrase instances added to the copy are added here; the
                    // collection handlers still hook them, since only QueueSave and Stats are
                    // suppressed.
                    if (createdFolder is not null) profile.PhraseFolders.Add(createdFolder);
                    foreach (Phrase phrase in batch) profile.Phrases.Add(phrase);
                }
                finally { publishingBatch = false; }
                PipelineDiagnostics.BulkImport(plan, batch.Length, watch.ElapsedMilliseconds, DiagnosticOutcome.Pass, null);
                return batch.Length;
            }
            catch (Exception ex)
            {
                // The plan is null here when Parse itself threw.
                PipelineDiagnostics.BulkImport(plan, 0, watch.ElapsedMilliseconds, DiagnosticOutcome.Fail, ex);
                throw;
            }
            finally
            {
                bulkImporting = false;
                // An edit made meanwhile advanced saveRevision and still
                // needs its own save.
                if (revision != saveRevision || (!committed && pendingSave))
                { saveTimer.Stop(); saveTimer.Start(); }
            }
        }
        finally
        {
            trace?.Dispose();
        }
    }

    /// <summary>
    /// Applies one bulk-selection action as a single library change. The
    /// selection is given by stable phrase ids, never row indexes.
    /// </summary>
    public async Task<int> ApplyPhrasesAsync(Profile profile, IReadOnlySet<Guid> ids,
        PhraseBulkAction action, Guid? folder = null, string text = "", string newFolder = "")
    {
        // Only the active profile may be changed, and only while no other bulk operation runs.
        if (bulkImporting || Active != profile) throw new InvalidOperationException("Library changed or busy");
        // A private copy keeps later changes to the caller's set out of this operation.
        var stableIds = ids.ToHashSet();
        bool pendingSave = saveTimer.IsEnabled;
        bool committed = false;
        bulkImporting = true; saveTimer.Stop();
        long revision = saveRevision;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        IDisposable trace = PipelineDiagnostics.Enter(PipelineDiagnostics.NewId());
        try
        {
            try
            {
                // Serialized on the calling thread; the copy is then changed, validated and
                // encoded inside Task.Run, so the live objects are never touched off that thread.
                var snapshot = JsonSerializer.Serialize(Config, SettingsService.Json);
                (Profile target, string encoded) = await Task.Run(() =>
                {
                    var candidate = JsonSerializer.Deserialize<Configuration>(snapshot, SettingsService.Json)!;
                    Profile targetProfile = candidate.Profiles.Single(p => p.Id == profile.Id);
                    PhraseBulkActions.Apply(targetProfile, stableIds,
                        action, folder, text, newFolder);
                    SettingsService.Validate(candidate);
                    return (targetProfile, JsonSerializer.Serialize(candidate, SettingsService.Json));
                });
                // A save failure leaves the visible library untouched.
                await storage.SaveAsync(encoded);
                committed = true;
                publishingBatch = true;
                try
                {
                    // Folders the action created exist only in the saved copy and are added to the
                    // live profile by id.
                    foreach (PhraseFolder category in target.PhraseFolders
                        .Where(f => profile.PhraseFolders.All(old => old.Id != f.Id)))
                        profile.PhraseFolders.Add(category);
                    if (action == PhraseBulkAction.Delete)
                    {
                        // ToArray takes the matches first because deleting changes the collection
                        // being enumerated.
                        foreach (Phrase phrase in profile.Phrases.Where(p => stableIds.Contains(p.Id)).ToArray())
                            PhraseLibrary.Delete(profile, phrase);
                    }
                    else
                    {
                        // Only the requested attributes from the saved copy
                        // are merged back into the original objects.
                        var changed = target.Phrases.Where(p => stableIds.Contains(p.Id))
                            .ToDictionary(p => p.Id);
                        foreach (Phrase phrase in profile.Phrases.Where(p => stableIds.Contains(p.Id)))
                        {
                            Phrase next = changed[phrase.Id];
                            if (action == PhraseBulkAction.Move) phrase.FolderId = next.FolderId;
                            else if (action is PhraseBulkAction.Favorite or PhraseBulkAction.Unfavorite)
                                phrase.IsFavorite = next.IsFavorite;
                            else PhraseLibrary.SetTags(phrase, string.Join(",", next.Tags));
                            phrase.UpdatedAt = next.UpdatedAt;
                        }
                    }
                }
                finally { publishingBatch = false; }
                PipelineDiagnostics.LibraryEvent(DiagnosticStage.BulkAction,
                    stableIds.Count, action, DiagnosticOutcome.Pass, null, watch.ElapsedMilliseconds);
                // Returns the number of requested ids, not the number of phrases that matched.
                return stableIds.Count;
            }
            catch (Exception ex)
            {
                PipelineDiagnostics.LibraryEvent(DiagnosticStage.BulkAction,
                    stableIds.Count, action, DiagnosticOutcome.Fail, ex, watch.ElapsedMilliseconds);
                throw;
            }
            finally
            {
                bulkImporting = false;
                if (revision != saveRevision || (!committed && pendingSave)) { saveTimer.Stop(); saveTimer.Start(); }
            }
        }
        finally
        {
            trace?.Dispose();
        }
    }

    /// <summary>
    /// The copy keeps name, text and enabled state but not usage counts. Example: with NumPad0 and
    /// NumPad1 taken, it gets NumPad2; if all ten are taken, the hotkey keeps the Shortcut default.
    /// Adding it to the active profile queues a save.
    /// </summary>
    public Shortcut Duplicate(Shortcut s)
    {
        var copy = new Shortcut { Name = LocalizationService.Current.Format("{0} copy", s.Name), Text = s.Text, Enabled = s.Enabled };
        for (int i = 0; i < 10; i++) { string key = $"NumPad{i}"; if (!Active.Shortcuts.Any(x => x.Hotkey == key)) { copy.Hotkey = key; break; } }
        Active.Shortcuts.Add(copy); return copy;
    }

    /// <summary>Human-readable savings value (see <see cref="SavedTime"/>).</summary>
    public string SavedToday => SavedTime.FormatLocalized(
        SavedTime.Aggregate(Config.SavedTimeEvents, DateTimeOffset.Now, TimeZoneInfo.Local).Today);
    /// <summary>
    /// The monthly total from the same aggregation that SavedToday reads.
    /// </summary>
    public string SavedMonth => SavedTime.FormatLocalized(
        SavedTime.Aggregate(Config.SavedTimeEvents, DateTimeOffset.Now, TimeZoneInfo.Local).Month);

    /// <summary>
    /// SavedToday and SavedMonth aggregate every recorded event again, at the current time and
    /// local time zone, each time they are read; these notifications make bindings read them again.
    /// </summary>
    public void RefreshSavedTime()
    {
        Changed(nameof(SavedToday));
        Changed(nameof(SavedMonth));
    }

    /// <summary>
    /// Record one user action that replaced manual typing or voice
    /// dictation.
    /// </summary>
    public void RecordSavedTime(string feature, string text, double recordingMs = 0,
        double processingMs = 0)
    {
        // The estimate uses the character count, the user's typing speed and any recording and
        // processing time.
        int chars = SavedTime.Characters(text);
        Config.SavedTimeEvents.Add(new(DateTimeOffset.Now, feature, chars,
            SavedTime.Estimate(chars, Settings.TypingWordsPerMinute, recordingMs, processingMs)));
        RefreshSavedTime();
        QueueSave();
    }

    /// <summary>
    /// The shared statistics are updated first so Stats reflects this send, then the insertion is
    /// shown with its local time.
    /// </summary>
    public void Sent(Shortcut s)
    {
        StatisticsService.Record(Config, s); Changed(nameof(Stats)); QueueSave();
        SetStatus("Inserted • {0} • {1:t}", s.Name, DateTime.Now);
    }
}
