/*
 * Finds, loads and saves the voice vocabulary file and applies it to transcripts. The store's path
 * is chosen by recognition language, and a file that cannot be read becomes an empty vocabulary
 * flagged Unavailable. On save, a file flagged that way is first copied aside as a backup. Process
 * is the step that rewrites a raw transcript.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using FlameSending.Services;

namespace FlameSending.Voice;

public sealed record VocabularyLoad(VocabularyFile File, CustomVocabulary Matcher, bool Unavailable);

public static class VocabularyStore
{
    public static string FilePath => Path.Combine(Log.Folder, "Voice", "vocabulary.json");

    /// <summary>
    /// Only modes whose language is "uk" get their own file; every other mode shares the default
    /// path.
    /// </summary>
    public static string PathFor(string mode)
        => VoiceRecognitionMode.Language(mode) == "uk"
        ? Path.Combine(Log.Folder, "Voice", "vocabulary.uk.json")
        : FilePath;

    public static VocabularyLoad LoadFor(string mode) => Load(PathFor(mode));

    public static VocabularyLoad Load(string? path = null)
    {
        path ??= FilePath;
        var empty = new VocabularyFile(1, []);
        try
        {
            // A missing file is a normal empty vocabulary, so Unavailable stays false.
            if (!File.Exists(path)) return new(empty, new(empty), false);
            // Files over 256,000 bytes are rejected before reading and end up as Unavailable.
            if (new FileInfo(path).Length > 256_000) throw new InvalidDataException();
            var file = JsonSerializer.Deserialize<VocabularyFile>(File.ReadAllText(path), CustomVocabulary.Json) ?? throw new InvalidDataException();
            return new(file, new(file), false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
        { return new(empty, new(empty), true); }
    }

    public static void Save(VocabularyFile file, string? path = null)
    {
        path ??= FilePath;
        // The matcher is built before anything is touched, so an exception it throws stops the
        // save before any backup or write.
        _ = new CustomVocabulary(file);
        // A file that fails to load is copied to a uniquely named .invalid-….bak, so the new save
        // does not silently destroy it.
        if (File.Exists(path) && Load(path).Unavailable) File.Copy(path, path + ".invalid-" + Guid.NewGuid().ToString("N") + ".bak");
        CustomVocabulary.Save(path, file);
    }

    /// <summary>
    /// With the vocabulary switched off, the raw text is returned unchanged with an empty list.
    /// </summary>
    public static VocabularyOutput Process(string raw, VoiceSettings settings, CustomVocabulary vocabulary)
        => settings.VocabularyEnabled ? vocabulary.Apply(raw, settings.Mode) : new(raw, []);
}
