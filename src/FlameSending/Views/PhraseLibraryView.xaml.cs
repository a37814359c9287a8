/*
 * Shows the active profile's phrases as a searchable, filterable list with an editor card, a
 * multi-select mode for bulk actions, a bulk-import dialog, and dialogs that bind a phrase to a
 * hotkey or a radial sector. Edits, chip clicks and search typing call ScheduleSearch, which
 * restarts a short timer; RefreshAsync then snapshots the profile, searches on a worker thread,
 * drops any result whose generation number is stale, and rebuilds the rows, chips and editor.
 * Every dialog shares one modal host through ShowModal and CloseModal. The bulkSaving flag keeps
 * that host open while an import or bulk action is awaited. The applying flag mutes editor and
 * list handlers while code sets controls itself, so those writes are not treated as user edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FlameSending.Models;
using FlameSending.Services;
using FlameSending.ViewModels;
using FlameSending.Voice;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace FlameSending.Views;

public partial class PhraseLibraryView : UserControl, IDisposable
{
    /// <summary>
    /// One list item. Phrase, Preview, Labels and Assignment are fixed when RefreshAsync builds the
    /// row. Marked, Mode and Copied change in place, and each one also raises notifications for the
    /// display properties derived from it.
    /// </summary>
    public sealed class Row : Observable
    {
        private bool marked;
        private bool mode;
        private bool copied;
        /// <summary>
        /// Raised on every copy of this row. A ResetCopy timer clears Copied only if the revision
        /// it was given is still the latest one.
        /// </summary>
        public int CopyRevision;

        public Row(Phrase phrase, string preview, string labels, string assignment)
        {
            Phrase = phrase;
            Preview = preview;
            Labels = labels;
            Assignment = assignment;
        }

        public Phrase Phrase { get; }
        public string Preview { get; }
        public string Labels { get; }
        public string Assignment { get; }
        public bool Marked
        {
            get => marked;
            // Check is computed from Marked, so a change to Marked also has to announce Check.
            // Otherwise the box glyph in the row would stay stale.
            set { if (Set(ref marked, value)) Changed(nameof(Check)); }
        }
        public bool Mode
        {
            get => mode;
            // Mode drives two opposite visibilities: the selector box in selection mode and the
            // single-row action buttons otherwise. Both must be notified together.
            set { if (Set(ref mode, value)) { Changed(nameof(SelectorVisibility)); Changed(nameof(SingleActionsVisibility)); } }
        }
        public bool Copied
        {
            get => copied;
            set => Set(ref copied, value);
        }
        public string Check => Marked ? "☑" : "☐";
        /// <summary>
        /// Star and FavoriteTip read the phrase directly and raise no notification of their own.
        /// They refresh because favorite toggles call ScheduleSearch, which rebuilds every Row.
        /// </summary>
        public string Star => Phrase.IsFavorite ? "★" : "☆";
        public string FavoriteTip => Tr(Phrase.IsFavorite ? "Unfavorite" : "Favorite");
        public Visibility SelectorVisibility => Mode ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SingleActionsVisibility => Mode ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Being a record, two options with the same Id and Name compare equal. RefreshAsync depends on
    /// this when it uses SequenceEqual to decide whether to rebuild the folder combo box.
    /// </summary>
    private sealed record FolderOption(Guid? Id, string Name);

    private static string T(string key) => LocalizationService.Current["UI.Bulk." + key];
    /// <summary>
    /// Chooses a plural form suffix from the count. For example, 12 or 112 fall in the 11–14 band
    /// and get no suffix, 21 gets "One", 3 or 24 get "Few", and 25 or 0 get no suffix. The suffixed
    /// key is then formatted with the count.
    /// </summary>
    private static string BulkCount(string key, int count)
    {
        var suffix = count % 100 is >= 11 and <= 14 ? "" :
            count % 10 == 1 ? "One" : count % 10 is 2 or 3 or 4 ? "Few" : "";
        return LocalizationService.Current.Format("UI.Bulk." + key + suffix, count);
    }
    /// <summary>
    /// Builds the bulk-import dialog inside the shared modal. The active profile is captured when
    /// the dialog opens, and Save refuses to import if another profile has become active since
    /// then.
    /// </summary>
    private void BulkAdd(object sender, System.Windows.RoutedEventArgs e)
    {
        ExitSelection();
        var profile = vm.Active;
        // ShowModal resets the card width to 480. The wider card, the shorter scroll area and the
        // visible action row are applied after it, and CloseModal restores the scroll height.
        ShowModal(T("Title"));
        ModalCard.MaxWidth = 680;
        ModalScroll.MaxHeight = 390;
        ModalActions.Visibility = Visibility.Visible;
        ModalBody.Children.Add(Hint(T("Hint")));
        TextBox input = new() { AcceptsReturn = true, AcceptsTab = true, TextWrapping = System.Windows.TextWrapping.Wrap, Height = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        System.Windows.Automation.AutomationProperties.SetName(input, T("Title"));
        ModalBody.Children.Add(input);
        TextBlock counts = Hint("");
        counts.Margin = new System.Windows.Thickness(0, 8, 0, 5);
        ModalBody.Children.Add(counts);
        TextBlock preview = new() { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 11 };
        ScrollViewer previewScroll = new() { Content = preview, MaxHeight = 65, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ModalBody.Children.Add(previewScroll);
        TextBlock more = Hint("");
        more.Margin = new System.Windows.Thickness(0, 3, 0, 3);
        ModalBody.Children.Add(more);
        StackPanel options = new();
        ModalBody.Children.Add(new Expander { Header = T("Options"), Content = options, Margin = new System.Windows.Thickness(0, 8, 0, 0) });
        ComboBox mode = new() { ItemsSource = new[] { T("Lines"), T("Blocks") }, SelectedIndex = 0, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
        options.Children.Add(mode);
        CheckBox strip = new() { Content = T("Numbering"), Margin = new System.Windows.Thickness(0, 3, 0, 7) };
        options.Children.Add(strip);
        CheckBox keep = new() { Content = T("Keep"), ToolTip = T("Skip"), Margin = new System.Windows.Thickness(0, 3, 0, 7) };
        options.Children.Add(keep);
        options.Children.Add(Hint(T("Skip")));
        // The first option has a null Id, which stands for importing with no folder. The remaining
        // options are the profile's folders in their stored order.
        FolderOption[] folders = [new(null, T("Uncategorized")), .. profile.PhraseFolders.Select(f => new FolderOption(f.Id, f.Name))];
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel left = new() { Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        StackPanel right = new();
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        left.Children.Add(Hint(T("Category")));
        ComboBox category = new() { ItemsSource = folders, DisplayMemberPath = nameof(FolderOption.Name), SelectedIndex = 0 };
        left.Children.Add(category);
        right.Children.Add(Hint(T("Tags")));
        TextBox tags = new();
        right.Children.Add(tags);
        options.Children.Add(grid);
        CheckBox create = new() { Content = T("NewCategory"), Margin = new System.Windows.Thickness(0, 8, 0, 5) };
        options.Children.Add(create);
        TextBox name = new() { Visibility = Visibility.Collapsed, MaxLength = 80 };
        options.Children.Add(name);
        // With "new category" checked, the category combo is disabled and Save sends the typed
        // name. Save still passes the combo's selected Id alongside it.
        create.Checked += (_, _) => { name.Visibility = Visibility.Visible; category.IsEnabled = false; };
        create.Unchecked += (_, _) => { name.Visibility = Visibility.Collapsed; category.IsEnabled = true; };
        TextBlock error = Hint("");
        error.Margin = new System.Windows.Thickness(0, 0, 0, 4);
        ModalActions.Children.Add(error);
        WrapPanel row = new();
        // The Add button starts at a count of zero and disabled. Only a finished preview that
        // found at least one text enables it and puts the real count on it.
        var add = B(BulkCount("Add", 0), () => { });
        add.IsEnabled = false;
        add.Style = (Style)FindResource("PrimaryButton");
        add.Padding = new System.Windows.Thickness(16, 7, 16, 7);
        // Cancel does nothing while an import is running. CloseModal also refuses while bulkSaving
        // is set, so the dialog cannot vanish mid-save.
        Button cancel = B(LocalizationService.Current["Cancel"], () => { if (!bulkSaving) CloseModal(); });
        row.Children.Add(add);
        row.Children.Add(cancel);
        ModalActions.Children.Add(row);
        // The timer is kept in a field so CloseModal can stop it and drop it. Each time the dialog
        // opens it gets a new timer with its own Tick handler.
        bulkPreviewTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };
        // The tick stops the timer first, so it works as a one-shot debounce. If parsing throws,
        // the error is shown in the dialog instead of escaping the async lambda.
        bulkPreviewTimer.Tick += async (_, _) =>
        {
            bulkPreviewTimer?.Stop();
            try { await UpdatePreviewAsync(); }
            catch { error.Text = T("Error"); }
        };
        // Every input or option change goes through here. Bumping the generation makes any parse
        // already in flight discard its result. Add is disabled until a new preview finishes, and
        // restarting the timer means only the last change within 160 ms triggers a parse.
        void Preview()
        {
            error.Text = "";
            bulkPreviewGeneration++;
            add.IsEnabled = false;
            bulkPreviewTimer?.Stop();
            bulkPreviewTimer?.Start();
        }
        input.TextChanged += (_, _) => Preview();
        mode.SelectionChanged += (_, _) => Preview();
        strip.Checked += (_, _) => Preview();
        strip.Unchecked += (_, _) => Preview();
        keep.Checked += (_, _) => Preview();
        keep.Unchecked += (_, _) => Preview();
        async Task UpdatePreviewAsync()
        {
            // Takes its own generation number. If another change bumps the counter during the
            // await, the check below sees the mismatch and leaves the UI as it is.
            int version = ++bulkPreviewGeneration;
            string text = input.Text;
            // Index 1 of the mode combo is the "Blocks" entry, so the first flag is true only in
            // block mode.
            var options = new PhraseImportOptions(mode.SelectedIndex == 1, strip.IsChecked == true, keep.IsChecked == true);
            // Reads the existing texts on the UI thread before Task.Run. The background parse then
            // works only on this array and the captured text, never on the live profile.
            var existing = profile.Phrases.Select(p => p.Text).ToArray();
            add.IsEnabled = false;
            var parsed = await Task.Run(() => PhraseBulkImport.Parse(text, existing, options));
            // Discards the result if the control was disposed, the modal was closed, or a newer
            // change bumped the generation while parsing ran.
            if (disposed || !ModalHost.IsVisible || version != bulkPreviewGeneration) return;
            previewScroll.Visibility = parsed.Texts.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            counts.Text = LocalizationService.Current.Format("UI.Bulk.Counts", parsed.Parsed, parsed.EmptySkipped, parsed.DuplicatesFound);
            // Lists at most the first ten parsed texts, numbered from 1. With 14 texts, ten are
            // shown and the "More" line below reports 4.
            preview.Text = string.Join("\n", parsed.Texts.Take(10).Select((s, i) => $"{i + 1}. {PhraseBulkImport.Title(s)}"));
            more.Text = parsed.Texts.Length > 10 ? LocalizationService.Current.Format("UI.Bulk.More", parsed.Texts.Length - 10) : "";
            add.Content = BulkCount("Add", parsed.Texts.Length);
            // Stays disabled if a save began while this preview was parsing.
            add.IsEnabled = parsed.Texts.Length > 0 && !bulkSaving;
        }
        // Async void because it is attached directly to Click. It returns at once if a save is
        // already running or if the profile the dialog was opened for is no longer active.
        async void Save(object _, System.Windows.RoutedEventArgs a)
        {
            if (bulkSaving || vm.Active != profile) return;
            bulkSaving = true;
            bulkPreviewTimer?.Stop();
            // Stops and invalidates any pending preview. Otherwise a preview finishing during the
            // save could re-enable Add.
            bulkPreviewGeneration++;
            ModalBody.IsEnabled = false;
            ModalActions.IsEnabled = false;
            int count;
            try
            {
                // When "new category" is checked with a blank name, the conditional throws
                // ArgumentException inside the try. That case lands in the same catch and shows
                // the generic error text. An unchecked box sends an empty string as the new folder
                // name.
                count = await vm.ImportPhrasesAsync(input.Text, new PhraseImportOptions(mode.SelectedIndex == 1, strip.IsChecked == true, keep.IsChecked == true), (category.SelectedItem as FolderOption)?.Id, tags.Text, create.IsChecked == true ? !string.IsNullOrWhiteSpace(name.Text) ? name.Text : throw new ArgumentException() : "");
            }
            catch { error.Text = T("Error"); return; }
            finally { bulkSaving = false; ModalBody.IsEnabled = true; ModalActions.IsEnabled = true; }
            CloseModal();
            assignmentsChanged();
            // Resets the view, folder, search text and sort only if the same profile is still
            // active, so the imported phrases are not hidden by the old filter. It then selects
            // the profile's last phrase.
            if (vm.Active == profile)
            {
                view = "all";
                folder = null;
                SearchInput.Text = "";
                SortChoice.SelectedIndex = 0;
                Selected = profile.Phrases.LastOrDefault();
                RefreshEditor();
                await RefreshAsync();
                SaveStatus.Text = BulkCount("Success", count);
            }
        }
        add.Click += Save;
        Preview();
        input.Focus();
    }
    private static string Tr(string key) => LocalizationService.Current["UI.Library." + key];
    private readonly PhraseSelection selection = new();
    /// <summary>
    /// Debounce for list refreshes. Each ScheduleSearch restarts this 110 ms timer, so only the
    /// last of a burst of changes triggers RefreshAsync.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer searchTimer = new() { Interval = TimeSpan.FromMilliseconds(110) };
    private System.Windows.Threading.DispatcherTimer? bulkPreviewTimer;
    private bool bulkSaving;
    /// <summary>
    /// Version counter for bulk-import previews. It is bumped by every input change, by Save and by
    /// CloseModal, so any older parse result is ignored.
    /// </summary>
    private int bulkPreviewGeneration;
    private bool selectionMode;
    /// <summary>
    /// Set when the search text, sort or filter chip changes, and cleared at the end of the next
    /// RefreshAsync. While it is set, selection commands are ignored, because the selection's
    /// visible ids still describe the old list.
    /// </summary>
    private bool selectionPending;
    private readonly MainViewModel vm;
    /// <summary>
    /// Returns an error message for a key string that is not allowed, or null. A non-null result
    /// sends Captured into the retry dialog.
    /// </summary>
    private readonly Func<string, string?> validateKey;
    private readonly Func<Phrase, Task> insert;
    private readonly Action assignmentsChanged;

    public bool SelectionMode => selectionMode;
    /// <summary>
    /// Exposes the selection's own set of phrase ids, for callers outside this control.
    /// </summary>
    public System.Collections.Generic.IReadOnlySet<Guid> SelectedIds => selection.Selected;

    private void ConfigureSelection()
    {
        // Escape in selection mode first clears a non-empty selection, and a second Escape leaves
        // selection mode. It is skipped while a modal is shown, so the constructor's Escape
        // handler can close the modal instead.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Handled || e.Key != System.Windows.Input.Key.Escape || ModalHost.IsVisible || !selectionMode) return;
            if (selection.Selected.Count > 0) ClearSelection(); else ExitSelection();
            e.Handled = true;
        };
    }

    /// <summary>
    /// Reads the rows currently shown in the list. Before the named list exists, it yields an empty
    /// array so callers can iterate without a null check.
    /// </summary>
    private Row[] Rows => (PhraseList?.Items.Cast<Row>().ToArray()) ?? Array.Empty<Row>();

    /// <summary>
    /// Pushes the selection state onto every visible row and then updates the bar. The bulk buttons
    /// need a non-empty selection and no pending filter change. The editor is disabled in selection
    /// mode even when a phrase is selected.
    /// </summary>
    private void UpdateSelectionUI()
    {
        if (SelectionBar is null) return;
        foreach (var row in Rows)
        {
            row.Mode = selectionMode;
            row.Marked = selection.Selected.Contains(row.Phrase.Id);
        }
        SelectionBar.Visibility = selectionMode ? Visibility.Visible : Visibility.Collapsed;
        SelectionModeButton.Content = Tr(selectionMode ? "Done" : "Select");
        SelectionCount.Text = LocalizationService.Current.Format("UI.Library.Count", selection.Selected.Count, PhraseList.Items.Count);
        BulkButtons.IsEnabled = !selectionPending && selection.Selected.Count > 0;
        SelectAllButton.IsEnabled = !selectionPending;
        EditorCard.IsEnabled = !selectionMode && Selected is not null;
    }

    private void ClearSelection()
    {
        selection.Clear();
        UpdateSelectionUI();
        // Reports the new selection count, which is always zero here, to the pipeline diagnostics.
        PipelineDiagnostics.LibraryEvent(DiagnosticStage.PhraseSelection, 0);
    }

    private void ExitSelection()
    {
        selectionMode = false;
        ClearSelection();
    }

    /// <summary>
    /// Any change to the filter makes the current selection meaningless. The selection is cleared,
    /// and further clicks are blocked until RefreshAsync reports the new visible ids.
    /// </summary>
    private void SelectionFilterChanged()
    {
        selectionPending = true;
        if (selectionMode || selection.Selected.Count > 0) ClearSelection();
    }

    private void ToggleSelection(object sender, System.Windows.RoutedEventArgs e)
    {
        // The toolbar button switches selection mode. Leaving the mode also clears the selection,
        // while entering it keeps whatever is selected.
        if (selectionMode) ExitSelection(); else { selectionMode = true; UpdateSelectionUI(); }
    }

    private void ClearPhrases(object sender, System.Windows.RoutedEventArgs e) => ClearSelection();
    private void SelectAllPhrases(object sender, System.Windows.RoutedEventArgs e) => SelectCurrentView();

    /// <summary>
    /// Registers the ids of the rows now shown as the visible set, then selects all of them, and
    /// turns selection mode on if it was off. It does nothing while a filter change is still
    /// pending.
    /// </summary>
    public void SelectCurrentView()
    {
        if (selectionPending) return;
        selectionMode = true;
        selection.Visible(Rows.Select(r => r.Phrase.Id));
        selection.All();
        UpdateSelectionUI();
        PipelineDiagnostics.LibraryEvent(DiagnosticStage.PhraseSelection, selection.Selected.Count);
    }

    public void SelectRow(Guid id, System.Windows.Input.ModifierKeys modifiers)
    {
        if (selectionPending) return;
        selectionMode = true;
        // Passes the click to PhraseSelection, with Shift and Control read from the modifier
        // flags. Any click enters selection mode.
        selection.Click(id, modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift), modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control));
        UpdateSelectionUI();
        PipelineDiagnostics.LibraryEvent(DiagnosticStage.PhraseSelection, selection.Selected.Count);
    }

    /// <summary>
    /// Walks up from a hit element until it finds a T, or returns null at the root. Visual parents
    /// are followed for Visual and Visual3D, because VisualTreeHelper.GetParent accepts only those.
    /// Other nodes, such as text content elements, are walked through their logical parent.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null)
        {
            if (node is T result) return result;
            node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    private void ListMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks on a button inside a row are left alone, so the row's own copy, favorite and menu
        // buttons keep working.
        if (Ancestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null) return;
        var item = Ancestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject);
        if (item?.DataContext is not Row row) return;
        // In selection mode, or with Ctrl or Shift held, the click toggles the row and is marked
        // handled so the ListBox does not change its own selection. A plain click only records the
        // row as the anchor for a later Shift range.
        if (selectionMode || (System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift)) != 0)
        {
            PhraseList.Focus();
            SelectRow(row.Phrase.Id, System.Windows.Input.Keyboard.Modifiers);
            e.Handled = true;
        }
        else selection.Anchor(row.Phrase.Id);
    }

    private void ListRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Ancestor<System.Windows.Controls.ListBoxItem>(e.OriginalSource as DependencyObject) is not { } item
            || item.DataContext is not Row row) return;
        // Right-clicking a row outside the current selection in selection mode replaces the
        // selection with that single row. The menu then acts on what the user pointed at.
        if (selectionMode && !selection.Selected.Contains(row.Phrase.Id)) { selection.Clear(); SelectRow(row.Phrase.Id, System.Windows.Input.ModifierKeys.None); }
        OpenRowMenu(row, item);
        e.Handled = true;
    }

    private async void ListKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var origin = e.OriginalSource as DependencyObject;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        // Keys typed into text boxes, or pressed while focus is outside the list, are ignored.
        // Ctrl+C acts only outside selection mode, and Space and Delete act only inside it.
        if (Ancestor<System.Windows.Controls.Primitives.TextBoxBase>(origin) is not null || !PhraseList.IsKeyboardFocusWithin) return;
        bool command = modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)
                       && (e.Key == System.Windows.Input.Key.A || (e.Key == System.Windows.Input.Key.C && !selectionMode))
                       || selectionMode && e.Key is System.Windows.Input.Key.Space or System.Windows.Input.Key.Delete
                       || !selectionMode && e.Key == System.Windows.Input.Key.Enter;
        if (!command) return;
        // Marked handled before the await. Routing continues synchronously, so setting it after
        // the await would come too late to stop other handlers.
        e.Handled = true;
        await HandleListKeyAsync(e.Key, modifiers, origin);
    }

    /// <summary>
    /// Public so a host can forward keys. It repeats the text-box and focus checks and returns true
    /// only when one of the commands actually ran. For example, Space with no row found returns
    /// false.
    /// </summary>
    public async Task<bool> HandleListKeyAsync(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers, DependencyObject? origin)
    {
        if (Ancestor<System.Windows.Controls.Primitives.TextBoxBase>(origin) is not null || !PhraseList.IsKeyboardFocusWithin) return false;
        if (key == System.Windows.Input.Key.A && modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            SelectCurrentView();
            return true;
        }
        if (key == System.Windows.Input.Key.C && modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) && !selectionMode)
        {
            if (PhraseList.SelectedItem is not Row row) return false;
            await CopyPhraseAsync(row.Phrase, row);
            return true;
        }
        if (key == System.Windows.Input.Key.Space && selectionMode)
        {
            // Prefers the row of the list item the key came from, and falls back to the list's
            // selected item.
            var row = Ancestor<System.Windows.Controls.ListBoxItem>(origin)?.DataContext as Row ?? PhraseList.SelectedItem as Row;
            if (row is null) return false;
            SelectRow(row.Phrase.Id, modifiers);
            return true;
        }
        if (key == System.Windows.Input.Key.Delete && selectionMode && selection.Selected.Count > 0)
        {
            // Passes a copy of the selected ids, so later selection changes do not alter what the
            // dialog deletes.
            DeleteDialog(selection.Selected.ToHashSet());
            return true;
        }
        if (key == System.Windows.Input.Key.Enter && !selectionMode
            && PhraseList.SelectedItem is Row current)
        {
            OpenEditor(current.Phrase);
            TitleInput.Focus();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Leaves selection mode and shows the phrase in the editor. Setting the list's selected item
    /// under the applying flag stops SelectionChanged from saving and reassigning Selected a second
    /// time.
    /// </summary>
    private void OpenEditor(Phrase phrase)
    {
        ExitSelection();
        Selected = phrase;
        applying = true;
        try { PhraseList.SelectedItem = Rows.FirstOrDefault(r => r.Phrase == phrase); }
        finally { applying = false; }
        RefreshEditor();
    }

    private async void RowCopy(object sender, System.Windows.RoutedEventArgs e)
    {
        // Marked handled so the click on the row's copy button does not also select or toggle the
        // row.
        e.Handled = true;
        if ((sender as System.Windows.FrameworkElement)?.DataContext is Row row)
            await CopyPhraseAsync(row.Phrase, row);
    }

    /// <summary>
    /// The disposed check is repeated after the await, because the control may have been disposed
    /// while the clipboard call ran. Only a copy started from a row shows that row's temporary
    /// copied state.
    /// </summary>
    private async Task CopyPhraseAsync(Phrase phrase, Row? row = null)
    {
        if (disposed) return;
        bool ok = await PhraseClipboard.CopyAsync(phrase);
        if (disposed) return;
        if (!ok) { SaveStatus.Text = Tr("CopyError"); return; }
        SaveStatus.Text = Tr("Copied");
        if (row is not null) { row.Copied = true; _ = ResetCopy(row, ++row.CopyRevision); }
    }

    /// <summary>
    /// Clears the copied mark after one second unless a newer copy happened. Copying twice within a
    /// second gives revisions 1 and 2, so the first timer sees 2 ≠ 1 and leaves the mark on.
    /// </summary>
    private static async Task ResetCopy(Row row, int revision)
    {
        await Task.Delay(1000);
        if (revision == row.CopyRevision) row.Copied = false;
    }

    /// <summary>
    /// Each read builds a new HashSet from the selection, so a dialog keeps the ids it was opened
    /// with.
    /// </summary>
    private HashSet<Guid> CurrentIds => selection.Selected.ToHashSet();

    private void BulkMove(object sender, System.Windows.RoutedEventArgs e) => MoveDialog(CurrentIds);
    private void BulkTags(object sender, System.Windows.RoutedEventArgs e) => TagsDialog(CurrentIds);
    private void BulkDelete(object sender, System.Windows.RoutedEventArgs e) => DeleteDialog(CurrentIds);

    /// <summary>
    /// The ids are captured when the dialog opens, and both buttons apply the favorite action to
    /// that same set.
    /// </summary>
    private void BulkFavorites(object sender, System.Windows.RoutedEventArgs e)
    {
        var ids = CurrentIds;
        ShowModal(Tr("Favorites"));
        ModalBody.Children.Add(B(Tr("Favorite"), () => _ = ExecuteAction(ids, PhraseBulkAction.Favorite)));
        ModalBody.Children.Add(B(Tr("Unfavorite"), () => _ = ExecuteAction(ids, PhraseBulkAction.Unfavorite)));
        ModalBody.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
    }

    /// <summary>
    /// Does nothing for an empty id set. With "new category" checked and a blank name, Move only
    /// outlines and focuses the name box instead of running the action.
    /// </summary>
    private void MoveDialog(HashSet<Guid> ids)
    {
        if (ids.Count == 0) return;
        ShowModal(LocalizationService.Current.Format("UI.Library.MoveTitle", ids.Count));
        FolderOption[] items = [new(null, Tr("NoCategory")),
            .. vm.Active.PhraseFolders.Select(f => new FolderOption(f.Id, f.Name))];
        ComboBox folders = new() { ItemsSource = items, DisplayMemberPath = nameof(FolderOption.Name), SelectedIndex = 0 };
        ModalBody.Children.Add(folders);
        CheckBox create = new() { Content = Tr("NewCategory"), Margin = new System.Windows.Thickness(0, 12, 0, 8) };
        ModalBody.Children.Add(create);
        TextBox name = new() { Visibility = Visibility.Collapsed, MaxLength = 80 };
        ModalBody.Children.Add(name);
        create.Checked += (_, _) => { name.Visibility = Visibility.Visible; folders.IsEnabled = false; };
        create.Unchecked += (_, _) => { name.Visibility = Visibility.Collapsed; folders.IsEnabled = true; };
        ModalBody.Children.Add(B(Tr("Move"), () =>
        {
            if (create.IsChecked == true && string.IsNullOrWhiteSpace(name.Text))
            {
                name.BorderBrush = System.Windows.Media.Brushes.OrangeRed;
                name.Focus();
                return;
            }
            // The combo's folder Id is passed even when a new folder name is given. The new name
            // is empty unless the box is checked.
            _ = ExecuteAction(ids, PhraseBulkAction.Move, (folders.SelectedItem as FolderOption)?.Id,
                newFolder: create.IsChecked == true ? name.Text : "");
        }));
        ModalBody.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
    }

    private void TagsDialog(HashSet<Guid> ids)
    {
        if (ids.Count == 0) return;
        ShowModal(Tr("Tags"));
        ModalBody.Children.Add(Hint(Tr("TagHint")));
        TextBox tags = new();
        ModalBody.Children.Add(tags);
        ModalBody.Children.Add(B(Tr("TagAdd"), () => _ = ExecuteAction(ids, PhraseBulkAction.TagsAdd, text: tags.Text)));
        ModalBody.Children.Add(B(Tr("TagRemove"), () => _ = ExecuteAction(ids, PhraseBulkAction.TagsRemove, text: tags.Text)));
        ModalBody.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
        tags.Focus();
    }

    private void DeleteDialog(HashSet<Guid> ids)
    {
        if (ids.Count == 0) return;
        var profile = vm.Active;
        // Counts the references that deletion will affect: shortcuts pointing at these phrases,
        // the subset that has a hotkey, and radial slots across all layouts.
        var shortcuts = profile.Shortcuts.Count(s => s.PhraseId is { } id && ids.Contains(id));
        var withHotkey = profile.Shortcuts.Count(s => s.PhraseId is { } id && ids.Contains(id) && s.Hotkey.Length > 0);
        var radial = profile.RadialLayouts.Values.SelectMany(x => x).Count(id => id is { } value && ids.Contains(value));
        ShowModal(LocalizationService.Current.Format("UI.Library.DeleteTitle", ids.Count));
        ModalBody.Children.Add(Hint(LocalizationService.Current.Format("UI.Library.References", shortcuts, withHotkey, radial)));
        ModalBody.Children.Add(B(Tr("DeleteConfirm"), () => _ = ExecuteAction(ids, PhraseBulkAction.Delete)));
        ModalBody.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
    }

    /// <summary>
    /// Runs one bulk action for the profile that is active now. The bulkSaving flag prevents a
    /// second action from overlapping and keeps the modal from being closed. On failure, an error
    /// hint is added and the dialog stays open.
    /// </summary>
    private async Task ExecuteAction(HashSet<Guid> ids, PhraseBulkAction action, Guid? folder = null,
        string text = "", string newFolder = "")
    {
        if (bulkSaving) return;
        var profile = vm.Active;
        bulkSaving = true;
        ModalBody.IsEnabled = false;
        int count;
        try
        {
            count = await vm.ApplyPhrasesAsync(profile, ids, action, folder, text, newFolder);
        }
        catch
        {
            ModalBody.Children.Add(Hint(Tr("ActionError")));
            SaveStatus.Text = Tr("ActionError");
            return;
        }
        finally { bulkSaving = false; ModalBody.IsEnabled = true; }
        CloseModal();
        ClearSelection();
        assignmentsChanged();
        await RefreshAsync();
        SaveStatus.Text = LocalizationService.Current.Format("UI.Library.Success", count);
    }

    private void OpenRowMenu(Row row, System.Windows.FrameworkElement target)
    {
        var phrase = row.Phrase;
        // Acts on the whole selection when the right-clicked row is part of it in selection mode,
        // and on that row alone otherwise.
        var ids = selectionMode && selection.Selected.Contains(phrase.Id) ? CurrentIds : [phrase.Id];
        var menu = new ContextMenu { Style = (Style)FindResource("LibraryMenu") };
        void Item(string text, Action run)
        {
            var item = new MenuItem { Header = text, Style = (Style)FindResource("LibraryMenuItem") };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        Item(Tr("Copy"), () => _ = CopyPhraseAsync(phrase, row));
        // Edit, Hotkey and Radial are added only when the menu acts on exactly one phrase.
        if (ids.Count == 1) Item(Tr("Edit"), () => OpenEditor(phrase));
        if (selectionMode)
        {
            Item(Tr("Favorite"), () => _ = ExecuteAction(ids, PhraseBulkAction.Favorite));
            Item(Tr("Unfavorite"), () => _ = ExecuteAction(ids, PhraseBulkAction.Unfavorite));
        }
        else Item(phrase.IsFavorite ? Tr("Unfavorite") : Tr("Favorite"),
            () => { phrase.IsFavorite = !phrase.IsFavorite; RefreshEditor(); ScheduleSearch(); });
        Item(Tr("Move"), () => MoveDialog(ids));
        Item(Tr("TagAdd"), () => TagsDialog(ids));
        if (ids.Count == 1)
        {
            // OpenEditor runs first because AssignKey and AssignRadial both act on Selected.
            Item(Tr("Hotkey"), () => { OpenEditor(phrase); AssignKey(this, new()); });
            Item(Tr("Radial"), () => { OpenEditor(phrase); AssignRadial(this, new()); });
        }
        menu.Items.Add(new System.Windows.Controls.Separator { Style = (Style)FindResource("LibraryMenuSeparator") });
        Item(Tr("Delete"), () => DeleteDialog(ids));
        menu.PlacementTarget = target;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The phrase shown in the editor, stored as a dependency property. It is null when nothing is
    /// selected, which also disables the editor card.
    /// </summary>
    public Phrase? Selected { get => (Phrase?)GetValue(SelectedProperty); set => SetValue(SelectedProperty, value); }

    public static readonly DependencyProperty SelectedProperty =
        DependencyProperty.Register(nameof(Selected), typeof(Phrase), typeof(PhraseLibraryView));

    private bool capturing, applying, disposed;
    /// <summary>
    /// Key listener used only for hotkey capture. Its Capturing, Modifiers and Captured callbacks
    /// are wired in the constructor.
    /// </summary>
    private readonly VoiceHotkey capture = new() { GetKey = () => "", Allowed = () => false };
    /// <summary>
    /// Modifier key codes held down during a capture. HandleCaptureKey adds them on key-down and
    /// removes them on key-up.
    /// </summary>
    private readonly HashSet<uint> modifiers = [];
    private Window? owner;
    private System.Windows.Controls.TextBlock? captureLabel;
    private System.Guid? folder;
    private string view = "all";
    /// <summary>
    /// Version counter for list refreshes. ScheduleSearch, RefreshAsync and Dispose bump it, so an
    /// older search result is discarded.
    /// </summary>
    private int generation;

    /// <summary>
    /// The refresh started by the latest debounce tick, so callers can await a search's completion.
    /// </summary>
    public Task SearchCompleted { get; private set; } = Task.CompletedTask;

    public PhraseLibraryView(MainViewModel model, Func<string, string?> keyValidation,
        Func<Phrase, Task> insertPhrase, Action changed)
    {
        vm = model;
        validateKey = keyValidation;
        insert = insertPhrase;
        assignmentsChanged = changed;
        InitializeComponent();
        DataContext = this;
        SortChoice.SelectedIndex = 0;
        ConfigureSelection();
        // Each tick stops the timer so it fires once, then starts a refresh and keeps its task in
        // SearchCompleted.
        searchTimer.Tick += (_, _) => { searchTimer.Stop(); SearchCompleted = RefreshAsync(); };
        capture.Capturing = () => capturing;
        // Builds the held-modifier mask by OR-ing each key's bit. For example, two keys whose bits
        // are 1 and 2 give 3.
        capture.Modifiers = () => modifiers.Aggregate(0u, (bits, key) => bits | VoiceHotkey.ModifierBit(key));
        // Queues the captured key onto this control's dispatcher instead of handling it in the
        // listener's call.
        capture.Captured = key => Dispatcher.BeginInvoke(new Action(() => Captured(key)));
        vm.PropertyChanged += ModelChanged;
        vm.Saved += Saved;
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape && ModalHost.IsVisible) { CloseModal(); e.Handled = true; } };
        // Hiding the control leaves selection mode, closes any dialog and saves unless disposed.
        // Showing it again schedules a refresh.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                ExitSelection();
                CloseModal();
                if (!disposed) vm.SaveAsync();
            }
            else ScheduleSearch();
        };
        // Subscribes to the host window's Deactivated event, so a hotkey capture is cancelled when
        // the window loses focus. Unloaded removes the subscription.
        Loaded += (_, _) =>
        {
            owner = System.Windows.Window.GetWindow(this);
            if (owner is not null) owner.Deactivated += Deactivated;
            ScheduleSearch();
        };
        Unloaded += (_, _) =>
        {
            CloseModal();
            if (owner is not null) owner.Deactivated -= Deactivated;
            owner = null;
        };
        EditorCard.IsEnabled = false;
    }
    private void Deactivated(object? sender, EventArgs e) { if (capturing) CloseModal(); }

    private void Saved(bool saved)
    {
        if (!disposed) SaveStatus.Text = saved ? LocalizationService.Current["UI.2fe8f2fd7243"] : LocalizationService.Current["UI.1b5793ec7c45"];
    }

    /// <summary>
    /// A profile switch resets selection, dialog, editor, folder, view and search text, because
    /// none of them belong to the new profile. A change to Stats only refreshes the list.
    /// </summary>
    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Active))
        {
            ExitSelection();
            CloseModal();
            Selected = null;
            folder = null;
            view = "all";
            SearchInput.Text = "";
        }
        if (e.PropertyName is nameof(MainViewModel.Active) or nameof(MainViewModel.Stats)) ScheduleSearch();
    }

    /// <summary>
    /// Bumping the generation makes any refresh already awaiting its search discard its result, and
    /// the timer is restarted. The character count and star are updated at once rather than after
    /// the debounce.
    /// </summary>
    private void ScheduleSearch()
    {
        if (disposed || SearchInput is null) return;
        generation++; searchTimer.Stop(); searchTimer.Start();
        if (Selected is not null)
        {
            Characters.Text = LocalizationService.Current.Format("{0:N0} characters", Selected.Text.Length);
            FavoriteTop.Content = FavoriteBottomStar.Text = Selected.IsFavorite ? "★" : "☆";
        }
    }

    /// <summary>
    /// Refreshes the list. Its inputs are read on the UI thread, a profile snapshot is searched on
    /// a worker thread, and the result is applied only if nothing newer started and the profile is
    /// unchanged. It then rebuilds the rows, restores or chooses the edited phrase, and updates the
    /// counts, chips and folder combo.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (disposed) return;
        searchTimer.Stop();
        int version = ++generation;
        var profile = vm.Active;
        var snapshot = PhraseLibrary.Snapshot(profile);
        string query = SearchInput.Text;
        int sort = SortChoice.SelectedIndex;
        string filter = view;
        Guid? category = folder;
        var result = await Task.Run(() => PhraseLibrary.Search(snapshot, query, filter, category, sort));
        if (disposed || version != generation || vm.Active != profile) return;
        // Maps each phrase to its hotkeys, joined with " · ", with " ○" after disabled ones. A
        // phrase with "Ctrl+1" enabled and "F5" disabled shows "Ctrl+1 · F5 ○".
        var assignments = profile.Shortcuts.Where(s => s.Hotkey.Length > 0 && s.PhraseId is not null)
            .GroupBy(s => s.PhraseId!.Value)
            .ToDictionary(g => g.Key, g => string.Join(" · ", g.Select(s => s.Hotkey + (s.Enabled ? "" : " ○"))));
        var radialIds = profile.RadialLayouts.Values.SelectMany(x => x).Where(x => x is not null).Select(x => x!.Value).ToHashSet();
        var folders = profile.PhraseFolders.ToDictionary(x => x.Id, x => x.Name);
        // Replacing ItemsSource and setting SelectedItem raise SelectionChanged. The applying flag
        // keeps that handler from saving and overwriting Selected.
        applying = true;
        try
        {
            // Labels joins the folder name and the tags, dropping empty parts. A phrase with no
            // folder and no tags therefore gets an empty label line.
            PhraseList.ItemsSource = result.Select(p => new Row(p, Preview(p.Text), string.Join("  ·  ",
                    new[] { p.FolderId is { } id ? folders.GetValueOrDefault(id, "") : "", string.Join(" · ", p.Tags) }.Where(x => x.Length > 0)),
                    assignments.GetValueOrDefault(p.Id, "") + (radialIds.Contains(p.Id) ? "  ◉ Radial" : ""))).ToArray();
            PhraseList.SelectedItem = Rows.FirstOrDefault(r => r.Phrase == Selected);
            // Clears a selection whose phrase no longer exists in the profile, and then falls back
            // to the first search result when there is one.
            if (Selected is not null && !profile.Phrases.Contains(Selected)) Selected = null;
            if (Selected is null && result.Length > 0)
            {
                Selected = result[0];
                PhraseList.SelectedItem = PhraseList.Items[0];
                RefreshEditor();
            }
            int total = profile.Phrases.Count;
            // Picks the plural noun for the total with the same 11–14, 1 and 2–4 rules as
            // BulkCount. For example, 22 uses the key of the middle branch.
            string noun = total % 100 is >= 11 and <= 14 ? LocalizationService.Current["UI.6e817cbb7deb"]
                : total % 10 == 1 ? LocalizationService.Current["UI.0f62534dd8b6"] : total % 10 is 2 or 3 or 4
                ? LocalizationService.Current["UI.0baa90e479fb"] : LocalizationService.Current["UI.6e817cbb7deb"];
            CountLabel.Text = LocalizationService.Current.Format("{0:N0} {1} · shown {2:N0}", total, noun, result.Length);
            EmptyLabel.Text = profile.Phrases.Count == 0 ? LocalizationService.Current["UI.9512e0f06dca"] : LocalizationService.Current["UI.480fae1c4bc9"];
            EmptyLabel.Visibility = result.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            EditorCard.IsEnabled = Selected is not null;
            BuildChips();
            RefreshAssignments();
            FolderOption[] options = [new(null, LocalizationService.Current["UI.c1952d18056a"]), .. profile.PhraseFolders.Select(f => new FolderOption(f.Id, f.Name))];
            // The folder combo is rebuilt only when its options differ by value. This avoids
            // resetting the combo on every refresh.
            if (!PhraseFolders().SequenceEqual(options))
            {
                FolderChoice.ItemsSource = options;
                FolderChoice.SelectedItem = options.FirstOrDefault(f => f.Id == Selected?.FolderId);
            }
        }
        finally { applying = false; }
        // Runs after applying is cleared. From here on, selection commands work again on the new
        // list's ids.
        selectionPending = false;
        selection.Visible(result.Select(p => p.Id));
        UpdateSelectionUI();
        System.Collections.Generic.IEnumerable<FolderOption> PhraseFolders() => FolderChoice.Items.Cast<FolderOption>();
    }

    /// <summary>
    /// Flattens line breaks to spaces for a one-line preview. Text longer than 180 characters is
    /// cut to its first 180 and gets "…". For example, a 200-character text shows 180 characters
    /// plus the ellipsis.
    /// </summary>
    private static string Preview(string text) => text.Length > 180 ? text[..180].Replace('\n', ' ').Replace('\r', ' ') + "…" : text.Replace('\n', ' ').Replace('\r', ' ');
    private void SearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        SelectionFilterChanged();
        if (SearchHint is not null) SearchHint.Visibility = SearchInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ScheduleSearch();
    }
    private void SortChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { SelectionFilterChanged(); ScheduleSearch(); }
    /// <summary>
    /// Rebuilds the filter chips for all phrases, favorites, recently used, and each folder with
    /// its phrase count, followed by a "＋" button that opens the new-folder dialog.
    /// </summary>
    private void BuildChips()
    {
        FilterChips.Children.Clear();
        var p = vm.Active;
        Chip(LocalizationService.Current["UI.215816bf4210"], "all", null, p.Phrases.Count);
        Chip(LocalizationService.Current["UI.e4c1d01c5c8f"], "favorites", null, p.Phrases.Count(x => x.IsFavorite));
        Chip(LocalizationService.Current["UI.f4edeae56b65"], "recent", null, p.Phrases.Count(x => x.LastUsedAt is not null));
        // Counts phrases per folder. Folders with no phrases are absent from the dictionary, so
        // GetValueOrDefault gives them 0.
        var counts = p.Phrases.Where(x => x.FolderId is not null).GroupBy(x => x.FolderId!.Value).ToDictionary(g => g.Key, g => g.Count());
        foreach (var f in p.PhraseFolders) Chip(f.Name, "folder", f.Id, counts.GetValueOrDefault(f.Id), f);
        FilterChips.Children.Add(B("＋", () => FolderDialog(null)));
    }
    /// <summary>
    /// A chip click clears the selection, switches the view and folder, and schedules a refresh.
    /// The chip that matches the current view and folder is drawn in the accent color.
    /// </summary>
    private void Chip(string label, string mode, Guid? id, int count, PhraseFolder? record = null)
    {
        var profile = vm.Active;
        var chip = B($"{label}  {count}", () => { SelectionFilterChanged(); view = mode; folder = id; ScheduleSearch(); });
        chip.Margin = new System.Windows.Thickness(0, 0, 6, 0);
        chip.Padding = new System.Windows.Thickness(9, 4, 9, 4);
        chip.MinHeight = 28;
        if (view == mode && folder == id)
        {
            chip.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Accent");
            chip.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Accent");
        }
        if (record is not null)
        {
            var menu = new ContextMenu();
            MenuItem edit = new() { Header = LocalizationService.Current["UI.194306e20807"] };
            edit.Click += (_, _) => FolderDialog(record);
            menu.Items.Add(edit);
            MenuItem delete = new() { Header = LocalizationService.Current["UI.121c72afbdf6"] };
            // After a folder is deleted, the filter goes back to all phrases, since the deleted
            // folder can no longer be shown.
            delete.Click += (_, _) => Confirm(LocalizationService.Current["UI.9a2a961ee1c4"], () => { PhraseLibrary.DeleteFolder(profile, record); folder = null; view = "all"; Changed(); });
            menu.Items.Add(delete);
            chip.ContextMenu = menu;
            chip.ToolTip = LocalizationService.Current["UI.add7a2e9076a"];
        }
        FilterChips.Children.Add(chip);
    }
    /// <summary>
    /// Ignored while code sets the list or while in selection mode. A user's pick becomes the
    /// Shift-range anchor, saves the profile, and loads the phrase into the editor.
    /// </summary>
    private void SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (applying || selectionMode) return;
        if (PhraseList.SelectedItem is Row selected) selection.Anchor(selected.Phrase.Id);
        vm.SaveAsync();
        Selected = (PhraseList.SelectedItem as Row)?.Phrase;
        RefreshEditor();
    }
    /// <summary>
    /// Copies the selected phrase into the editor fields under the applying flag, so the Tags and
    /// Folder handlers do not write the values straight back.
    /// </summary>
    private void RefreshEditor()
    {
        applying = true;
        try
        {
            TagsInput.Text = Selected is null ? "" : string.Join(", ", Selected.Tags);
            FolderChoice.SelectedItem = FolderChoice.Items.Cast<FolderOption>().FirstOrDefault(f => f.Id == Selected?.FolderId);
            FavoriteTop.Content = FavoriteBottomStar.Text = Selected?.IsFavorite == true ? "★" : "☆";
            Characters.Text = LocalizationService.Current.Format("{0:N0} characters", Selected?.Text.Length ?? 0);
            EditorCard.IsEnabled = Selected is not null;
            RefreshAssignments();
        }
        finally { applying = false; }
    }
    /// <summary>
    /// Resets view, folder, search and sort so the new phrase is visible in the list. Changed then
    /// queues a save and a refresh, and the title is focused and selected for typing.
    /// </summary>
    private void NewPhrase(object sender, System.Windows.RoutedEventArgs e)
    {
        ExitSelection();
        vm.SaveAsync();
        view = "all"; folder = null; SearchInput.Text = ""; SortChoice.SelectedIndex = 0;
        Selected = PhraseLibrary.Create(vm.Active, "Новая фраза");
        RefreshEditor();
        Changed();
        TitleInput.Focus();
        TitleInput.SelectAll();
    }
    private void TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (Characters is not null) Characters.Text = LocalizationService.Current.Format("{0:N0} characters", PhraseTextInput.Text.Length);
    }
    /// <summary>
    /// Writes tags and folder changes to the phrase only when they come from the user, not from
    /// RefreshEditor, and then reschedules the list so labels update.
    /// </summary>
    private void TagsChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (!applying && Selected is not null) { PhraseLibrary.SetTags(Selected, TagsInput.Text); ScheduleSearch(); } }
    private void FolderChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!applying && Selected is not null) { Selected.FolderId = (FolderChoice.SelectedItem as FolderOption)?.Id; ScheduleSearch(); } }
    private void Favorite(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is null) return;
        Selected.IsFavorite = !Selected.IsFavorite;
        RefreshEditor();
        ScheduleSearch();
    }

    private void RowFavorite(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Row row)
        {
            row.Phrase.IsFavorite = !row.Phrase.IsFavorite;
            RefreshEditor();
            ScheduleSearch();
        }
    }

    private void RowMenu(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Row row) return;
        OpenRowMenu(row, (FrameworkElement)sender);
        e.Handled = true;
    }

    /// <summary>
    /// Lists every hotkey and radial slot that points at the selected phrase, each with a remove
    /// button. A placeholder line is shown when there are none.
    /// </summary>
    private void RefreshAssignments()
    {
        AssignmentsPanel.Children.Clear();
        if (Selected is null) return;
        var phrase = Selected;
        var profile = vm.Active;
        foreach (var shortcut in profile.Shortcuts.Where(s => s.PhraseId == phrase.Id && s.Hotkey.Length > 0))
            AddAssignment("⌨  " + shortcut.Hotkey + (shortcut.Enabled ? "" : LocalizationService.Current["UI.67dc2c98fdbe"]), () => shortcut.Hotkey = "");
        foreach (var layout in profile.RadialLayouts)
        for (int i = 0; i < layout.Value.Length; i++)
            if (layout.Value[i] == phrase.Id)
            {
                // Copies the loop index and the slot array into locals. The removal closure needs
                // its own index, because the for loop's variable is shared by all iterations.
                int index = i; var slots = layout.Value;
                AddAssignment(LocalizationService.Current.Format("◉  Radial · sector {0} / {1}", i + 1, layout.Key), () => slots[index] = null);
            }
        if (AssignmentsPanel.Children.Count == 0) AssignmentsPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = LocalizationService.Current["UI.596b8cb55126"], Foreground = System.Windows.Media.Brushes.Gray, FontSize = 11 });
    }
    private void AddAssignment(string text, Action clear)
    {
        DockPanel line = new() { Margin = new System.Windows.Thickness(0, 2, 0, 2) };
        // Remove runs the clear action, then queues a save, notifies listeners and refreshes, and
        // finally redraws this panel.
        var remove = B("×", () => { clear(); Changed(); RefreshAssignments(); });
        remove.ToolTip = LocalizationService.Current["UI.fdfeafac37dd"];
        remove.Padding = new System.Windows.Thickness(7, 1, 7, 1);
        remove.MinHeight = 24;
        DockPanel.SetDock(remove, Dock.Right);
        line.Children.Add(remove);
        line.Children.Add(new System.Windows.Controls.TextBlock { Text = text, FontSize = 11, Foreground = System.Windows.Media.Brushes.LightGray, VerticalAlignment = VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap });
        AssignmentsPanel.Children.Add(line);
    }
    /// <summary>
    /// Common follow-up to a change in the profile: queue a save, tell the host that assignments
    /// changed, and refresh the list.
    /// </summary>
    private void Changed() { vm.QueueSave(); assignmentsChanged(); ScheduleSearch(); }
    /// <summary>
    /// The profile is saved before the phrase is handed to the insert callback.
    /// </summary>
    private async void Insert(object sender, System.Windows.RoutedEventArgs e) { if (Selected is not null) { await vm.SaveAsync(); await insert(Selected); } }
    private async void Copy(object sender, System.Windows.RoutedEventArgs e) { if (Selected is not null) await CopyPhraseAsync(Selected); }
    /// <summary>
    /// Closes any previous modal first, which also ends hotkey capture and stops the import
    /// preview. It then resets the width and starts the body with the title.
    /// </summary>
    private void ShowModal(string title)
    {
        CloseModal();
        ModalCard.MaxWidth = 480;
        ModalBody.Children.Clear();
        ModalBody.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 17, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 14) });
        ModalHost.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Does nothing while a bulk save is running. Otherwise it stops and drops the preview timer,
    /// invalidates any pending preview, clears the action row, restores the scroll height, ends
    /// capture and hides the host.
    /// </summary>
    private void CloseModal()
    {
        if (bulkSaving) return;
        bulkPreviewTimer?.Stop();
        bulkPreviewTimer = null;
        bulkPreviewGeneration++;
        if (ModalActions is not null)
        {
            ModalActions.Children.Clear();
            ModalActions.Visibility = Visibility.Collapsed;
            ModalScroll.MaxHeight = 490;
        }
        capturing = false;
        modifiers.Clear();
        if (ModalHost is not null) ModalHost.Visibility = Visibility.Collapsed;
    }
    private void Confirm(string text, Action yes)
    {
        ShowModal(text);
        WrapPanel row = new();
        // The modal is closed before yes runs, so the confirmed action can open its own dialog or
        // close again without conflict.
        row.Children.Add(B(LocalizationService.Current["UI.27bca309f5f8"], () => { CloseModal(); yes(); }));
        row.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
        ModalBody.Children.Add(row);
    }
    private void FolderDialog(PhraseFolder? record)
    {
        ShowModal(record is null ? LocalizationService.Current["UI.1e01ce34879b"] : LocalizationService.Current["UI.83c3d68a5e2d"]);
        TextBox input = new() { Text = record?.Name ?? "", MaxLength = 80 };
        ModalBody.Children.Add(input);
        System.Windows.Controls.TextBlock error = Hint("");
        ModalBody.Children.Add(error);
        WrapPanel row = new() { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        row.Children.Add(B(LocalizationService.Current["Save"], () =>
        {
            var name = input.Text.Trim();
            // Names are trimmed and must be non-empty. They must also differ, ignoring case, from
            // every other folder, while the folder being renamed may keep its own name.
            if (name.Length == 0 || vm.Active.PhraseFolders.Any(f => f != record && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) error.Text = LocalizationService.Current["UI.91e5d88562b4"];
            else { if (record is null) PhraseLibrary.AddFolder(vm.Active, name); else record.Name = name; CloseModal(); Changed(); }
        }));
        row.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal)); ModalBody.Children.Add(row);
        input.Focus(); input.SelectAll();
    }
    private void AssignKey(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is null) return;
        ShowModal(LocalizationService.Current["UI.dbf8a283a379"] + Selected.Title + "»");
        captureLabel = Hint(LocalizationService.Current["UI.80415bb4713f"]);
        ModalBody.Children.Add(captureLabel); ModalBody.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
        // Sets capture on and forgets any modifiers held before, then takes keyboard focus. Keys
        // arriving through HandleCaptureKey now build the gesture.
        capturing = true; modifiers.Clear(); Focus();
    }

    public bool IsCapturing => capturing;

    /// <summary>
    /// Returns true to swallow the key while a capture is active in a focused, visible window.
    /// Losing that state closes the capture. Injected keys and keys after disposal are never taken.
    /// </summary>
    public bool HandleCaptureKey(uint key, bool up, bool injected)
    {
        if (disposed || injected) return false;
        bool active = capturing && IsVisible && Window.GetWindow(this)?.IsActive == true;
        if (capturing && !active) CloseModal();
        if (!up && active && VoiceHotkey.ModifierBit(key) != 0) modifiers.Add(key);
        bool consumed = capture.Handle(key, up, false);
        // The modifier is removed only after the listener has handled the key-up, so the gesture
        // still includes it at that moment.
        if (up) modifiers.Remove(key);
        return active || consumed;
    }
    private void Captured(string key)
    {
        // Ends capture before validating. Escape just cancels. Keys that fail either parser, are
        // reserved, or are rejected by validateKey lead to a retry dialog.
        if (!capturing || Selected is null) return;
        capturing = false;
        if (key == "Escape") { CloseModal(); return; }
        if (!Hotkey.TryParse(key, out _) || !VoiceHotkey.TryParse(key, out var gesture) || VoiceHotkey.Reserved(gesture)) { RetryKey(LocalizationService.Current["UI.b581c5929232"]); return; }
        var error = validateKey(key);
        if (error is not null) { RetryKey(error); return; }
        var phrase = Selected;
        var profile = vm.Active;
        // If another item already uses the key, the user must confirm. The reassignment is forced
        // only if this profile is still active and the phrase still exists.
        var other = PhraseLibrary.KeyConflict(profile, key, phrase);
        if (other is not null)
        {
            ShowModal(key + LocalizationService.Current["UI.a3446039198e"] + other.Name + "»");
            ModalBody.Children.Add(B(LocalizationService.Current["UI.1b9940da1a19"], () => { if (vm.Active == profile && profile.Phrases.Contains(phrase)) { PhraseLibrary.AssignKey(profile, phrase, key, true); Changed(); } CloseModal(); }));
            ModalBody.Children.Add(B(LocalizationService.Current["UI.af570774cb7b"], () => AssignKey(this, new())));
            ModalBody.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
            return;
        }
        PhraseLibrary.AssignKey(profile, phrase, key, false);
        CloseModal();
        Changed();
    }
    private void RetryKey(string error)
    {
        ShowModal(error);
        ModalBody.Children.Add(B(LocalizationService.Current["UI.af570774cb7b"], () => AssignKey(this, new())));
        ModalBody.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
    }
    /// <summary>
    /// Opens the radial picker for the selected phrase. The user can pick 4, 8 or 12 sectors, click
    /// a sector in the preview, or choose one from the list.
    /// </summary>
    private void AssignRadial(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is null) return;
        var phrase = Selected;
        var p = vm.Active;
        int count = vm.Settings.RadialOverlay.Sectors;
        void Show(int sectors)
        {
            // Show reassigns the shared `count`, so the hit test, the sector list and AssignSector
            // all use the sector count the user picked last.
            count = sectors;
            ShowModal(LocalizationService.Current["UI.63a89719ce3a"] + phrase.Title + "»");
            WrapPanel preset = new();
            foreach (var n in new[] { 4, 8, 12 })
                preset.Children.Add(B(n == 4 ? LocalizationService.Current["UI.f65cf92871cf"] : n + LocalizationService.Current["UI.c3c007c23877"], () => Show(n)));
            ModalBody.Children.Add(preset);
            var visual = new RadialOverlayVisual();
            var overlay = vm.Settings.RadialOverlay with { Sectors = sectors };
            visual.Configure(overlay, p, false);
            System.Windows.Controls.Viewbox viewbox = new() { Child = visual, Height = 200, Stretch = Stretch.Uniform, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
            System.Windows.Controls.Border hit = new()
            {
                Child = viewbox,
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The click point is measured from the visual's center, and the hit radius is half its
            // width minus 10. A negative result from Hit is ignored by AssignSector.
            hit.MouseLeftButtonUp += (_, e) =>
            {
                var point = e.GetPosition(visual);
                AssignSector(RadialGeometry.Hit(new Point(point.X - visual.Width / 2, point.Y - visual.Height / 2), visual.Width / 2 - 10, count));
            };
            ModalBody.Children.Add(hit);
            ComboBox selector = new()
            {
                ItemsSource = Enumerable.Range(0, count).Select(i => $"{i + 1:00} · " +
                    (Models.RadialOverlaySettings.Resolve(p, Models.RadialOverlaySettings.Slots(p, count)[i])?.Name ?? LocalizationService.Current["Free"])).ToArray(),
                SelectedIndex = 0,
                MinHeight = 32,
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };
            ModalBody.Children.Add(selector);
            ModalBody.Children.Add(B(LocalizationService.Current["UI.9b5f3a682791"], () => AssignSector(selector.SelectedIndex)));
            ModalBody.Children.Add(B(LocalizationService.Current["Cancel"], CloseModal));
        }
        // A sector that holds a different phrase asks for confirmation first. Apply then checks
        // again that the profile is still active and that the phrase still exists before writing.
        void AssignSector(int index)
        {
            if (index < 0) return;
            var slots = Models.RadialOverlaySettings.Slots(p, count);
            var name = Models.RadialOverlaySettings.Resolve(p, slots[index])?.Name ?? "";
            if (slots[index] is not null && slots[index] != phrase.Id)
                Confirm(LocalizationService.Current.Format("Replace phrase “{0}”?\nSector {1} / {2}", name, index + 1, count), Apply);
            else Apply();
            void Apply()
            {
                if (vm.Active == p && p.Phrases.Contains(phrase))
                {
                    PhraseLibrary.AssignRadial(p, phrase, count, index, true);
                    Changed();
                }
                CloseModal();
            }
        }
        Show(count);
    }
    /// <summary>
    /// Creates a styled button whose Click runs the given action. Every dialog and chip in this
    /// control uses it.
    /// </summary>
    private System.Windows.Controls.Button B(string text, Action action)
    {
        var b = new System.Windows.Controls.Button { Content = text, Style = (Style)FindResource("LibraryButton"), Margin = new System.Windows.Thickness(0, 3, 6, 3) };
        b.Click += (_, _) => action(); return b;
    }
    private static System.Windows.Controls.TextBlock Hint(string text) => new() { Text = text, Foreground = System.Windows.Media.Brushes.LightGray, FontSize = 12, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Runs its body only once. Bumping the generation makes any refresh in flight drop its result,
    /// and the timer, modal and event subscriptions are released.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true; generation++; searchTimer.Stop(); CloseModal();
        vm.PropertyChanged -= ModelChanged; vm.Saved -= Saved; if (owner is not null) owner.Deactivated -= Deactivated;
    }
}
