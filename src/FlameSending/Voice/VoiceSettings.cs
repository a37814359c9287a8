/*
 * Holds the voice feature's options and stores them as indented JSON in the Voice subfolder of the
 * log folder. Load reads and validates a file, and Save validates before writing, so an invalid
 * object is never written.
 */
using System;
using System.IO;
using System.Text.Json;
namespace FlameSending.Voice;

public sealed record VoiceSettings
{
    public bool Enabled { get; set; }
    public string Mode { get; set; } = "transcribe";
    public string Microphone { get; set; } = "";
    public string Hotkey { get; set; } = "F8";
    public bool AllowTypingKey { get; set; }
    public string Model { get; set; } = "small-q5_1";
    public string Acceleration { get; set; } = "auto";
    public bool AutomaticallyInsert { get; set; } = true;
    public bool AddSpace { get; set; } = true;
    public bool AddPunctuation { get; set; } = true;
    public bool AutoEnter { get; set; }
    public VoiceOverlayPreset OverlayPreset { get; set; } = VoiceOverlayPreset.Full;
    public VoiceOverlaySettings OverlayAppearance { get; set; } = new();
    public bool VocabularyEnabled { get; set; }
    public static string FilePath => Path.Combine(FlameSending.Services.Log.Folder, "Voice", "settings.json");
    /// <summary>
    /// Any failure returns a fresh default object: a missing file, bad JSON, a null result
    /// (Validate then throws) or a failed check. One bad value, such as Model "large", therefore
    /// resets every setting, not just that one.
    /// </summary>
    public static VoiceSettings Load(string path = null)
    {
        try
        {
            var settings = JsonSerializer.Deserialize<VoiceSettings>(File.ReadAllText(path ?? FilePath));
            settings.Validate();
            return settings;
        }
        catch { return new(); }
    }
    public void Validate()
    {
        // Preset and appearance are repaired in place, while the checks below throw instead of
        // repairing.
        if (!Enum.IsDefined(OverlayPreset)) OverlayPreset = VoiceOverlayPreset.Full;
        OverlayAppearance = (OverlayAppearance ?? new()).Normalize();
        if (!VoiceRecognitionMode.IsSupported(Mode) || Model is not ("base" or "small" or "small-q5_1") || Acceleration is not ("auto" or "cpu") || !VoiceHotkey.TryParse(Hotkey, out var gesture) || VoiceHotkey.Reserved(gesture) || Microphone is null)
            throw new InvalidDataException("Invalid voice settings.");
    }
    public void Save(string path = null)
    {
        Validate();
        path ??= FilePath; Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a .tmp file and then replacing the target keeps a half-written file from
        // taking the real name.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }
}
