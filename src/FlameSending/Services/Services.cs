/*
 * Writes timestamped lines to daily log files under a data folder, and loads, validates and saves
 * the JSON configuration. Every log write swallows its own errors. Load validates the file, backs
 * it up and rewrites it when a phrase-library migration is needed, and on any failure returns a
 * default configuration. After such a failure it also blocks SaveAsync for the rest of the
 * session, so the unreadable original is kept. SaveAsync lets one writer in at a time and writes a
 * temporary file that then replaces the target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using FlameSending.Models;

namespace FlameSending.Services;

public static class Log
{
    /// <summary>
    /// The environment variable overrides the data folder; otherwise the folder sits under local
    /// application data. The path is resolved once, when the type is first used.
    /// </summary>
    public static readonly string Folder = Path.GetFullPath(Environment.GetEnvironmentVariable("FLAME_CLIENT_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxleRaRC"));
    public static void Startup()
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Logs"));
            // Log files are named yyyy-MM-dd.log from the local date, so each day starts a new
            // file.
            File.AppendAllText(Path.Combine(Folder, "Logs", DateTime.Today.ToString("yyyy-MM-dd") + ".log"), $"{DateTimeOffset.UtcNow:O} Flame Sending {Shared.AppVersion.Current} started\n");
        }
        catch { }
    }
    public static void Error(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Logs"));
            // Only the exception type and its HRESULT in hex are written, not the message or the
            // stack.
            File.AppendAllText(Path.Combine(Folder, "Logs", DateTime.Today.ToString("yyyy-MM-dd") + ".log"), $"{DateTime.Now:O} {ex.GetType().Name} HRESULT={ex.HResult:X}\n");
        } catch { }
    }
    /// <summary>
    /// Writes the stage's start, and its end with the elapsed time when the result is disposed.
    /// </summary>
    public static IDisposable Stage(string name)
    {
        var watch = Stopwatch.StartNew();
        Write($"{DateTimeOffset.UtcNow:O} stage {name} started\n");
        // The stopwatch is captured by the closure. Disposing the result twice writes the end line
        // twice.
        return new StageEnd(() => Write($"{DateTimeOffset.UtcNow:O} stage {name} ended after {watch.ElapsedMilliseconds} ms\n"));
    }
    static void Write(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Logs"));
            File.AppendAllText(Path.Combine(Folder, "Logs", DateTime.Today.ToString("yyyy-MM-dd") + ".log"), line);
        }
        catch { }
    }
    sealed class StageEnd(Action end) : IDisposable { public void Dispose() => end(); }
    /// <summary>
    /// The lock makes thread-pool writers take turns, so rotation and append never interleave.
    /// </summary>
    static readonly object inputLogLock = new();
    /// <summary>
    /// Calls to this method, including the Observe call, are kept only in source files that define
    /// IXLERA_RC_OFFLINE.
    /// </summary>
    [System.Diagnostics.Conditional("IXLERA_RC_OFFLINE")]
    public static void Input(string metadata)
    {
        // Observe runs on the caller's thread; only the file write is queued to the thread pool.
        PipelineDiagnostics.Observe(metadata);
        ThreadPool.QueueUserWorkItem(_ =>
        {
        lock (inputLogLock) try
        {
            var path = Path.Combine(Folder, "Logs", "input-diagnostics.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Once the file passes 1,000,000 bytes it is moved to .previous, replacing any earlier
            // one.
            if (File.Exists(path) && new FileInfo(path).Length > 1_000_000) File.Move(path, path + ".previous", true);
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {metadata}\n");
        } catch { }
        });
    }
}

public sealed class SettingsService(string filePath = null)
{
    public string FilePath { get; } = filePath ?? LocalAccountData.ConfigPath;
    /// <summary>
    /// With a count of one, only one save runs at a time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    public string MigrationState { get; private set; } = "NOT OBSERVED";
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public string Warning { get; private set; }
    public bool Loaded { get; private set; }
    public bool? LastSave { get; private set; }
    /// <summary>
    /// A failed Load sets this, and from then on SaveAsync throws.
    /// </summary>
    bool preserveOriginal;

    public Configuration Load()
    {
        try
        {
            // A missing file is not an error: it yields a default configuration, and saving stays
            // enabled.
            if (!File.Exists(FilePath)) { Loaded = true; MigrationState = "NEW STORAGE"; PipelineDiagnostics.Record(DiagnosticComponent.PhraseLibrary, DiagnosticStage.StorageLoad, DiagnosticOutcome.Pass); return new Configuration(); }
            var original = File.ReadAllText(FilePath);
            // A JSON literal null is turned into an exception and handled by the catch.
            var config = JsonSerializer.Deserialize<Configuration>(original) ?? throw new InvalidDataException();
            bool migrated = config.Profiles.Any(p => p.PhraseLibraryVersion < 1);
            // Any profile below phrase-library version 1 triggers a backup first. The copy will
            // not overwrite, so if that backup name already exists, the load fails.
            if (migrated) File.Copy(FilePath, FilePath + ".before-phrase-library." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak", false);
            Validate(config); Loaded = true; MigrationState = migrated ? "MIGRATED" : "CURRENT"; PipelineDiagnostics.Record(DiagnosticComponent.PhraseLibrary, DiagnosticStage.StorageLoad, DiagnosticOutcome.Pass);
            // Migrated data goes to a temporary file, which is then moved over the original.
            if (migrated) { var tmp = FilePath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(config, Json)); File.Move(tmp, FilePath, true); }
            return config;
        }
        catch (Exception ex)
        {
            // Validation failures land here too, alongside I/O and JSON errors.
            preserveOriginal = true; MigrationState = "PRESERVED AFTER FAILURE"; PipelineDiagnostics.Record(DiagnosticComponent.PhraseLibrary, DiagnosticStage.StorageLoad, DiagnosticOutcome.Fail, ex); Log.Error(ex);
            Warning = "Configuration could not be read. The original is preserved; saving is disabled for this session.";
            // Copying the unreadable file aside is best effort; any failure is ignored.
            try { File.Copy(FilePath, Path.Combine(Path.GetDirectoryName(FilePath), $"config.corrupt.{DateTime.Now:yyyyMMddHHmmss}.json")); } catch { }
            return new Configuration();
        }
    }
    public static void Validate(Configuration c)
    {
        // A null event list becomes empty, so an older file without it still passes.
        c.SavedTimeEvents ??= [];
        // The version must be exactly 1. There must be at least one profile, a parseable master
        // hotkey, one of the two known modes and an accent.
        if (c.Version != 1 || c.Settings == null || c.Profiles == null || c.Profiles.Count == 0 || !Hotkey.TryParse(c.Settings.MasterHotkey, out _) || c.Settings.Mode is not ("Instant Paste" or "Keyboard Input") || c.Settings.Accent == null)
            throw new InvalidDataException();
        foreach (var p in c.Profiles) ValidateProfile(p);
        // Duplicate profile IDs are rejected.
        if (c.Profiles.Select(p => p.Id).Distinct().Count() != c.Profiles.Count) throw new InvalidDataException();
    }
    public static void ValidateProfile(Profile p)
    {
        if (p == null || string.IsNullOrWhiteSpace(p.Name) || p.Shortcuts == null) throw new InvalidDataException();
        foreach (var s in p.Shortcuts) if (s == null || s.Text == null || s.Name == null || s.Hotkey == null || (!string.IsNullOrWhiteSpace(s.Hotkey) && !Hotkey.TryParse(s.Hotkey, out _))) throw new InvalidDataException();
        // Shortcut IDs must be non-empty and unique within the profile.
        if (p.Shortcuts.Any(s => s.Id == Guid.Empty) || p.Shortcuts.Select(s => s.Id).Distinct().Count() != p.Shortcuts.Count) throw new InvalidDataException("Invalid assignment IDs.");
        // Non-empty hotkeys are grouped by their parsed value, so two shortcuts whose hotkeys
        // parse as equal are rejected.
        if (p.Shortcuts.Where(s => s.Hotkey.Length > 0).GroupBy(s => Hotkey.Parse(s.Hotkey)).Any(g => g.Count() > 1)) throw new InvalidDataException();
        // Migration runs after the shortcut checks and before the phrase checks, which read the
        // migrated lists.
        PhraseLibrary.Migrate(p);
        // Radial layouts may only be keyed by sector counts 4, 8 or 12, each with a value.
        if (p.Phrases.Any(x => x == null || x.Id == Guid.Empty || x.Tags == null || x.Tags.Any(t => t == null)) || p.PhraseFolders.Any(x => x == null || x.Id == Guid.Empty || string.IsNullOrWhiteSpace(x.Name)) || p.PhraseFolders.Select(x => x.Id).Distinct().Count() != p.PhraseFolders.Count || p.RadialLayouts.Any(x => x.Key is not (4 or 8 or 12) || x.Value == null))
            throw new InvalidDataException("Invalid phrase library structure.");
    }
    public async Task SaveAsync(string snapshot)
    {
        // This check comes before the gate, so a blocked save fails at once without waiting.
        if (preserveOriginal) { LastSave = false; PipelineDiagnostics.Record(DiagnosticComponent.PhraseLibrary, DiagnosticStage.Save, DiagnosticOutcome.Fail); throw new IOException("The existing configuration is protected after a read/migration failure."); }
        await gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var temp = FilePath + ".tmp";
            await File.WriteAllTextAsync(temp, snapshot);
            // The file is written to a temporary path and then moved over the target, so the old
            // file is replaced in one step.
            File.Move(temp, FilePath, true);
            LastSave = true; PipelineDiagnostics.Record(DiagnosticComponent.PhraseLibrary, DiagnosticStage.Save, DiagnosticOutcome.Pass);
        }
        catch (Exception ex) { LastSave = false; PipelineDiagnostics.Record(DiagnosticComponent.PhraseLibrary, DiagnosticStage.Save, DiagnosticOutcome.Fail, ex); throw; }
        finally { gate.Release(); }
    }
}
