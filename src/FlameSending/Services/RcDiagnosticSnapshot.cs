/*
 * Builds the plain-text diagnostics report and puts it on the clipboard. A caller fills an
 * RcDiagnosticSnapshot, and RcDiagnosticReport.Build turns it into text in a fixed order: the
 * header, one "Name: value" line per field, the voice runtime and worker blocks, one status line
 * per stage pair, the last voice attempt, the event dump, and finally the tail of the input log.
 * Only log lines that pass SafeEvent reach the report. RcDiagnosticCopy then hands the finished
 * text to a caller-supplied writer and retries while the clipboard is busy.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using FlameSending.Voice;

namespace FlameSending.Services;

/// <summary>
/// Init properties below are optional; any left unset keep the defaults shown.
/// </summary>
internal sealed record RcDiagnosticSnapshot(
    DateTimeOffset Started, string Version, string Windows, string Architecture, double DpiX, double DpiY,
    string Integrity, bool OfflineActive, bool Master, bool Paused, bool HookInstalled, bool PhysicalObserved,
    int QuickBindings, bool RadialAttached, bool RadialValid, bool RadialEnabled, bool VoicePresent,
    string Worker, string Microphone, bool InjectionPresent)
{
    /// <summary>
    /// When left at its default, Build prints NOT OBSERVED under the VOICE WORKER heading instead
    /// of calling Format.
    /// </summary>
    public VoiceWorkerSnapshot VoiceWorker { get; init; } = default;
    /// <summary>
    /// Unlike the other text fields, this has no marker default and stays null unless set.
    /// </summary>
    public string VoiceRuntime { get; init; }
    /// <summary>
    /// These two use the lowercase "unknown" marker, unlike the uppercase markers on Migration and
    /// UpdaterHealth.
    /// </summary>
    public string UiLocale { get; init; } = "unknown";
    public string RecognitionMode { get; init; } = "unknown";
    /// <summary>
    /// The bool and count fields default to false and 0. The report cannot tell those defaults
    /// apart from observed values.
    /// </summary>
    public bool AuthAllowed { get; init; }
    public bool StorageLoaded { get; init; }
    public bool StorageValid { get; init; }
    public int PhraseCount { get; init; }
    public int FolderCount { get; init; }
    public int BrokenReferences { get; init; }
    public string Migration { get; init; } = "NOT OBSERVED";
    /// <summary>
    /// Null means no save outcome was recorded; true or false is the last result.
    /// </summary>
    public bool? LastSave { get; init; }
    public string UpdaterHealth { get; init; } = "UNKNOWN";
}

/// <summary>
/// The text that Copy diagnostics puts on the clipboard: fixed fields, stage results and events,
/// never a message, path or text the user wrote.
/// </summary>
internal static class RcDiagnosticReport
{
    /// <summary>
    /// Each pair here produces exactly one line in the STAGES section, in this order. A component
    /// may appear more than once, as Radial does for two stages. A stage that is not listed here
    /// never appears in the report, even if events for it were recorded.
    /// </summary>
    static readonly (DiagnosticComponent Component, DiagnosticStage Stage)[] Stages =
    [
        (DiagnosticComponent.PhraseLibrary, DiagnosticStage.StorageLoad), (DiagnosticComponent.PhraseLibrary, DiagnosticStage.Save),
        (DiagnosticComponent.PhraseLibrary, DiagnosticStage.Autosave), (DiagnosticComponent.Hotkey, DiagnosticStage.Start),
        (DiagnosticComponent.QuickMessage, DiagnosticStage.Trigger), (DiagnosticComponent.Shell, DiagnosticStage.DeliveryComplete),
        (DiagnosticComponent.Radial, DiagnosticStage.OverlayOpen), (DiagnosticComponent.Radial, DiagnosticStage.DeliveryComplete),
        (DiagnosticComponent.TextInjection, DiagnosticStage.SendInput), (DiagnosticComponent.Voice, DiagnosticStage.RecordingStart),
        (DiagnosticComponent.VoiceWorker, DiagnosticStage.Initialize), (DiagnosticComponent.Runtime, DiagnosticStage.Initialize),
        (DiagnosticComponent.Runtime, DiagnosticStage.Recovery), (DiagnosticComponent.Updater, DiagnosticStage.Initialize),
        (DiagnosticComponent.Library, DiagnosticStage.BulkPhraseImport), (DiagnosticComponent.Library, DiagnosticStage.BulkAction),
        (DiagnosticComponent.Library, DiagnosticStage.PhraseCopy),
    ];

    /// <summary>
    /// utcNow is a parameter so callers and tests control the Generated line. logFolder is the root
    /// under which Logs/input-diagnostics.log is looked up.
    /// </summary>
    public static string Build(RcDiagnosticSnapshot snapshot, string logFolder, DateTimeOffset utcNow)
    {
        var text = new System.Text.StringBuilder($"FLAME SENDING DIAGNOSTICS\nGenerated UTC: {utcNow:O}\n");
        // The values are typed as object, so StringBuilder.Append calls ToString on each one.
        // Bools print as True or False, and the DPI pair prints with the current culture, for
        // example 144 and 96 become "144x96".
        foreach (var (name, value) in new (string, object?)[]
        {
            ("Process started UTC", snapshot.Started.ToString("O")), ("Version", snapshot.Version), ("Windows", snapshot.Windows), ("Architecture", snapshot.Architecture),
            ("DPI", $"{snapshot.DpiX}x{snapshot.DpiY}"), ("Integrity", snapshot.Integrity), ("Offline access active", snapshot.OfflineActive), ("Master switch", snapshot.Master),
            ("Paused", snapshot.Paused), ("Global hook installed", snapshot.HookInstalled), ("Physical key observed", snapshot.PhysicalObserved),
            ("Quick bindings", snapshot.QuickBindings), ("Radial attached", snapshot.RadialAttached), ("Radial trigger valid", snapshot.RadialValid),
            ("Radial enabled", snapshot.RadialEnabled), ("Voice present", snapshot.VoicePresent), ("Voice worker", snapshot.Worker), ("Microphone", snapshot.Microphone),
            ("Text injection present", snapshot.InjectionPresent), ("UI locale", snapshot.UiLocale), ("Recognition mode", snapshot.RecognitionMode),
            ("Access allowed", snapshot.AuthAllowed), ("Storage loaded", snapshot.StorageLoaded), ("Storage valid", snapshot.StorageValid),
            ("Phrases", snapshot.PhraseCount), ("Folders", snapshot.FolderCount), ("Broken references", snapshot.BrokenReferences), ("Migration", snapshot.Migration),
            ("Last save", snapshot.LastSave is { } saved ? saved ? "PASS" : "FAIL" : "NOT OBSERVED"), ("Updater", snapshot.UpdaterHealth),
        })
            text.Append(name).Append(": ").Append(value).Append('\n');
        // A null VoiceRuntime prints the same NOT OBSERVED marker that the init defaults use.
        text.Append("\nVOICE RUNTIME\n").Append(snapshot.VoiceRuntime ?? "NOT OBSERVED").Append("\n\nVOICE WORKER\n")
            .Append(snapshot.VoiceWorker?.Format() ?? "NOT OBSERVED").Append("\n\nSTAGES\n");
        // The events are captured once, so every stage line and the later Format dump describe the
        // same set of events even if new ones arrive meanwhile.
        var events = PipelineDiagnostics.Snapshot();
        foreach (var (component, stage) in Stages) text.Append($"{component} {stage}: {PipelineDiagnostics.Status(events, component, stage)}\n");
        text.Append("\nLAST VOICE ATTEMPT\n");
        foreach (var e in PipelineDiagnostics.VoiceSnapshot()) text.Append($"{e.Utc:O} stage={e.Stage} outcome={e.Outcome} exception={e.ExceptionType} HRESULT={e.HResult} reason={e.SafeReason}\n");
        // The heading promises 100 safe lines, but TakeLast(100) picks the lines before filtering.
        // Each rejected line therefore shortens the section instead of being replaced by an older
        // one.
        text.Append('\n').Append(PipelineDiagnostics.Format(events)).Append("\nINPUT LOG (last 100 safe lines)\n");
        try
        {
            var log = Path.Combine(logFolder, "Logs", "input-diagnostics.log");
            // If the log file is missing, the section stays empty under its heading. A read
            // failure writes UNREADABLE instead and the report is still returned.
            if (File.Exists(log))
                foreach (var line in File.ReadLines(log).TakeLast(100)) if (SafeEvent(line) is { } safe) text.Append(safe).Append('\n');
        }
        catch (IOException) { text.Append("UNREADABLE\n"); }
        return text.ToString();
    }

    /// <summary>
    /// The pattern is anchored with \A and \z, so the whole line must match and a trailing line
    /// break is rejected. The timestamp must be in round-trip "O" shape, with an optional fraction
    /// and either Z or a ±hh:mm offset. One space follows, then a letter, then at most 600
    /// characters from the allowed set.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Safe = new(
        @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]+)?(Z|[+-][0-9]{2}:[0-9]{2}) [A-Za-z][A-Za-z0-9 =:,._()/+-]{0,600}\z");

    /// <summary>
    /// A timestamp, then only letters, digits and the punctuation of the app's own key=value
    /// lines. Anything else (other scripts, quotes, @, backslashes, line breaks) may be user text,
    /// and the line is rejected with null.
    /// </summary>
    public static string? SafeEvent(string line) => Safe.IsMatch(line) ? line : null;
}

/// <summary>Puts the report on the clipboard, retrying briefly while another program holds it.</summary>
internal static class RcDiagnosticCopy
{
    /// <summary>
    /// Makes at most three attempts and waits 60 ms after each ExternalException, including the
    /// last, so a clipboard that stays busy costs about 180 ms before the method returns false. Any
    /// other exception is logged and ends the loop at once.
    /// </summary>
    public static async Task<bool> TryAsync(string report, Action<string> write)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try { write(report); return true; }
            catch (System.Runtime.InteropServices.ExternalException) { await Task.Delay(60); }
            catch (Exception ex) { Log.Error(ex); return false; }
        }
        return false;
    }
}
