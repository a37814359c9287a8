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
    public VoiceWorkerSnapshot VoiceWorker { get; init; } = default;
    /// <summary>
    /// Unlike the other text fields, this has no marker default and stays null unless set.
    /// </summary>
    public string VoiceRuntime { get; init; }
    public string UiLocale { get; init; } = "unknown";
    public string RecognitionMode { get; init; } = "unknown";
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
