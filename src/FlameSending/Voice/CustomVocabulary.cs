/*
 * Loads, validates, saves and applies a list of variant-to-preferred word replacements. The
 * constructor checks the list and compiles every variant into one regex. Load and Save both pass
 * through that constructor, so an invalid list is neither used nor written. Apply replaces
 * whole-word matches in transcribed text and reports each replacement that changed something.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FlameSending.Voice;
public sealed record VocabularyPair(string Variant, string Preferred);
public sealed record VocabularyFile(int Version, VocabularyPair[] Pairs);
public sealed record VocabularyChange(string Variant, string Preferred, int Offset);
public sealed record VocabularyOutput(string Text, VocabularyChange[] Changes);
public sealed class CustomVocabulary
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly Dictionary<string, string> pairs = new(StringComparer.Ordinal);
    private readonly Regex matcher;
    public CustomVocabulary(VocabularyFile file)
    {
        // Only version 1 with at most 256 pairs is accepted. An empty Pairs array is allowed and
        // leaves matcher null, so Apply returns the text unchanged.
        if (file.Version != 1 || file.Pairs == null || file.Pairs.Length > 256) throw new InvalidDataException("Vocabulary version/size invalid.");
        foreach (var pair in file.Pairs)
        {
            // TryAdd rejects a repeated variant, so each variant maps to exactly one preferred
            // form.
            if (pair == null || !Valid(pair.Variant) || !Valid(pair.Preferred) || !pairs.TryAdd(pair.Variant, pair.Preferred))
                throw new InvalidDataException("Empty, duplicate or invalid vocabulary pair.");
        }
        if (pairs.Count > 0)
        {
            const string boundary = @"(?<![\p{L}\p{M}\p{N}_])";
            // Longer variants come first in the alternation, so at a given position a longer
            // phrase wins over a shorter one it starts with. The lookarounds stop a match inside a
            // longer word, so a variant "cat" leaves "concat" alone. The one-second timeout bounds
            // each match.
            matcher = new Regex(boundary + "(?:" + string.Join('|', pairs.Keys.OrderByDescending(x => x.Length).ThenBy(x => x, StringComparer.Ordinal).Select(Regex.Escape)) + ")" + "(?![\\p{L}\\p{M}\\p{N}_])", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }
    }
    /// <summary>
    /// Values must be non-blank, at most 128 characters, free of leading or trailing whitespace and
    /// free of control characters.
    /// </summary>
    private static bool Valid(string s) => !string.IsNullOrWhiteSpace(s) && s.Length <= 128 && s == s.Trim() && !s.Any(char.IsControl);
    public static CustomVocabulary Load(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > 256000) throw new InvalidDataException("Vocabulary file too large.");
        return new CustomVocabulary(JsonSerializer.Deserialize<VocabularyFile>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("Invalid vocabulary JSON."));
    }
    public static void Save(string path, VocabularyFile file)
    {
        // The throwaway instance runs the full validation, so an invalid list throws before
        // anything is written.
        _ = new CustomVocabulary(file);
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The list is written to a uniquely named temporary file beside the target and then moved
        // over it. The finally block removes the temporary file if the move did not happen.
        try { File.WriteAllText(temp, JsonSerializer.Serialize(file, Json)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public VocabularyOutput Apply(string text, string mode = "transcribe_ru")
    {
        if (mode is not "transcribe_ru" and not "transcribe_uk" || matcher == null) return new VocabularyOutput(text, Array.Empty<VocabularyChange>());
        var changes = new List<VocabularyChange>();
        // Matching is case-sensitive and exact, so the dictionary lookup always finds the matched
        // text. Offset is the match index in the input text.
        var result = matcher.Replace(text, m => { var v = pairs[m.Value]; if (v != m.Value) changes.Add(new VocabularyChange(m.Value, v, m.Index)); return v; });
        return new VocabularyOutput(result, changes.ToArray());
    }
}
