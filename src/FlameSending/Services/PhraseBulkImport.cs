/*
 * Turns a paste into a preview plan of phrase texts, then into Phrase objects. Parse splits lines,
 * makes candidates per line or per blank-line-separated block, cleans them, and counts or drops
 * duplicates; Build gives each kept text a one-line Title, the shared folder and tags.
 */
using System.Text.RegularExpressions;
using FlameSending.Models;

namespace FlameSending.Services;

/// <summary>User-chosen parsing intent for one paste.</summary>
public sealed record PhraseImportOptions(
    bool BlankLineMode = false,
    bool StripNumbering = false,
    bool KeepDuplicates = false
);

/// <summary>The result shown before any phrase is added.</summary>
public sealed record PhraseImportPlan(
    string[] Texts,
    int InputLines,
    int Parsed,
    int EmptySkipped,
    int DuplicatesFound
) {
    public int DuplicatesSkipped => Parsed - Texts.Length;
}

public static class PhraseBulkImport {
    /// <summary>
    /// Matches a leading marker such as "12. " or "3)\t" only when text follows, so "3.14" or a
    /// bare "1." stays intact.
    /// </summary>
    static readonly Regex numbering = new(
        @"^[0-9]{1,6}[.)][ \t]+(?=\S)",
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1)
    );

    /// <summary>
    /// Per-line records keep authored internal spacing and strip only outer trim
    /// whitespace. Blank-line records keep their authored lines and are edited
    /// only at their outer ends.
    /// </summary>
    public static PhraseImportPlan Parse(string input, IEnumerable<string> existing, PhraseImportOptions options) {
        // The capturing group makes Split keep each separator at an odd index, so lines sit at
        // even indices: "a\r\nb" gives ["a", "\r\n", "b"].
        var parts = Regex.Split(input, @"(\r\n|\r|\n)");
        var lines = parts.Where((_, i) => i % 2 == 0).ToArray();
        var emptyLines = lines.Count(string.IsNullOrWhiteSpace);

        var candidates = new List<string>();
        if (options.BlankLineMode) {
            var block = new List<string>();
            void Flush() {
                if (block.Count > 0) { candidates.Add(Clean(string.Concat(block), options)); block.Clear(); }
            }
            // Each non-blank line keeps its own separator, so a block keeps its line breaks and
            // Clean trims only its outer ends.
            for (int i = 0; i < parts.Length; i += 2)
                if (string.IsNullOrWhiteSpace(parts[i])) Flush();
                else block.Add(parts[i] + (i + 1 < parts.Length ? parts[i + 1] : ""));
            Flush();
        } else {
            foreach (var line in lines)
                if (!string.IsNullOrWhiteSpace(line)) candidates.Add(Clean(line, options));
        }

        // A candidate equal, by case-sensitive ordinal comparison, to a trimmed existing phrase or
        // to an earlier candidate counts as a duplicate.
        var seen = new HashSet<string>(existing.Select(s => s.Trim()), StringComparer.Ordinal);
        var kept = new List<string>();
        int duplicates = 0;
        foreach (var text in candidates) {
            var duplicate = !seen.Add(text);
            if (duplicate) duplicates++;
            if (!duplicate || options.KeepDuplicates) kept.Add(text);
        }

        // An empty input still splits into one empty line, so both counts are forced to zero for
        // it.
        return new PhraseImportPlan(
            kept.ToArray(),
            input.Length == 0 ? 0 : lines.Length,
            candidates.Count,
            input.Length == 0 ? 0 : emptyLines,
            duplicates
        );
    }

    /// <summary>
    /// Without Multiline the marker is stripped only at the very start, so in blank-line mode only
    /// a block's first line loses its number.
    /// </summary>
    static string Clean(string s, PhraseImportOptions options) =>
        options.StripNumbering ? numbering.Replace(s.Trim(), "", 1).Trim() : s.Trim();

    /// <summary>
    /// One-line title preview (newlines → spaces), cut to 56 text elements.
    /// </summary>
    public static string Title(string text) {
        var flat = text.Replace('\r', ' ').Replace('\n', ' ');
        // Counting text elements keeps the cut from splitting a combined character; "\r\n" becomes
        // two spaces.
        return new System.Globalization.StringInfo(flat).LengthInTextElements <= 56
            ? flat
            : new System.Globalization.StringInfo(flat).SubstringByTextElements(0, 56) + "…";
    }

    public static Phrase[] Build(PhraseImportPlan plan, Guid? folderId, string tags) {
        return [.. plan.Texts.Select(text => {
            var phrase = new Phrase {
                Title = Title(text),
                Text = text,
                FolderId = folderId,
            };
            PhraseLibrary.SetTags(phrase, tags);
            return phrase;
        })];
    }
}
