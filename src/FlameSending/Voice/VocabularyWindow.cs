/*
 * Edits the variant-to-preferred pairs of one vocabulary file in a simple list editor. The pairs
 * list is the in-memory copy of the file, and the ListBox shows it in the same order, so a
 * selected index addresses the same entry in both. Every edit is built on a copy of pairs and
 * passed to Commit. Commit writes through VocabularyStore.Save and adopts the copy only after the
 * write succeeds.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FlameSending.Services;

namespace FlameSending.Voice;

public sealed class VocabularyWindow : UserControl
{
    readonly List<VocabularyPair> pairs; readonly ListBox list; readonly TextBox variant = new(), preferred = new(); readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    readonly Func<string, string, string> translate; readonly string path;
    public VocabularyWindow(Func<string, string, string> translate, string? filePath = null)
    {
        // The default path is the shared file, not a language-specific one, unless a path is
        // given.
        path = filePath ?? VocabularyStore.FilePath; this.translate = translate; var loaded = VocabularyStore.Load(path); pairs = [.. loaded.File.Pairs];
        var panel = new StackPanel { Margin = new(20) }; Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = LocalizationService.Current["Exact, case-sensitive pairs for the selected language. Transcription only; translation is unchanged."], TextWrapping = TextWrapping.Wrap });
        list = new ListBox { Height = 230 }; panel.Children.Add(list); panel.Children.Add(new TextBlock { Text = LocalizationService.Current["Variant"] }); panel.Children.Add(variant);
        panel.Children.Add(new TextBlock { Text = LocalizationService.Current["Preferred form"] }); panel.Children.Add(preferred);
        Button("New pair", LocalizationService.Current["New pair"], () => { list.SelectedIndex = -1; variant.Clear(); preferred.Clear(); }, panel);
        // With nothing selected, the pair is appended; otherwise it replaces the selected entry at
        // the same index.
        Button("Save pair", LocalizationService.Current["Save pair"], () => { var next = pairs.ToList(); var pair = new VocabularyPair(variant.Text, preferred.Text); if (list.SelectedIndex < 0) next.Add(pair); else next[list.SelectedIndex] = pair; Commit(next); }, panel);
        // Does nothing without a selection.
        Button("Delete selected", LocalizationService.Current["Delete selected"], () => { if (list.SelectedIndex < 0) return; var next = pairs.ToList(); next.RemoveAt(list.SelectedIndex); Commit(next); }, panel);
        panel.Children.Add(status); panel.Children.Add(new TextBlock { Text = path, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) });
        // The guard ignores a cleared selection (-1), so the text fields keep whatever was typed.
        list.SelectionChanged += (_, _) => { if (list.SelectedIndex >= 0) { var pair = pairs[list.SelectedIndex]; variant.Text = pair.Variant; preferred.Text = pair.Preferred; } };
        // A file that failed to load shows as an empty list, and this message says the next save
        // will keep it as a backup.
        Refresh(); if (loaded.Unavailable) status.Text = LocalizationService.Current["Dictionary unavailable or invalid. It is bypassed. Saving a new pair preserves the old file as .bak."];
    }
    /// <summary>
    /// Each item is shown as "variant → preferred", rebuilt from pairs in order so that indexes
    /// stay aligned.
    /// </summary>
    void Refresh() => list.ItemsSource = pairs.Select(p => p.Variant + " → " + p.Preferred).ToArray();
    void Commit(List<VocabularyPair> next)
    {
        // Save runs first, so if it throws, pairs, the list and the text fields stay as they were.
        // Any exception ends in the generic message below.
        try { VocabularyStore.Save(new(1, [.. next]), path); pairs.Clear(); pairs.AddRange(next); Refresh(); variant.Clear(); preferred.Clear(); status.Text = LocalizationService.Current["Saved. Changes apply to the next recording."]; }
        catch { status.Text = LocalizationService.Current["Cannot save: check duplicates, empty entries, limits (256 pairs, 128 characters) and file permissions."]; }
    }
    /// <summary>
    /// The label comes from translate, which is given the English text and the localized string.
    /// </summary>
    void Button(string en, string ru, Action action, StackPanel panel)
    { var b = new Button { Content = translate(en, ru), Margin = new(0, 5, 0, 0) }; b.Click += (_, _) => action(); panel.Children.Add(b); }
}
