/*
 * Builds a WPF settings panel for local voice input from the settings of a VoiceInputService, then
 * rearranges those controls into a hero banner and a responsive grid of cards. Hotkey assignment
 * is a handshake: the Assign button raises a local flag, the service's hotkey hook asks the
 * Capturing delegate whether to grab keys, and the Captured callback checks the combination and
 * saves it when it passes. A 500 ms dispatcher timer copies service state into status text while
 * the panel is visible. The download, delete and microphone test actions are guarded by the
 * download and test fields and the service's Busy and ManagingModels flags. Save builds a fresh
 * VoiceSettings from the controls for service.Apply, and Dispose unhooks the callbacks and stops
 * any pending work.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FlameSending.Services;

namespace FlameSending.Voice;

public sealed class VoiceWindow : UserControl, IDisposable
{
    private readonly VoiceInputService service;
    /// <summary>
    /// ArrangeReferenceLayout later finds these controls by reference among the panel's children,
    /// so each must be added to the panel exactly once in the constructor.
    /// </summary>
    private readonly CheckBox enabled = new(), automatic = new(), space = new(), punctuation = new(), enter = new(), typingKey = new(), vocabulary = new();
    private readonly ComboBox modes = new(), microphones = new(), models = new(), acceleration = new();
    private readonly TextBox hotkey = new() { IsReadOnly = true };
    /// <summary>
    /// True from a press of Assign until the Captured callback or EndCapture runs; the Capturing
    /// delegate reads it.
    /// </summary>
    private bool capturing;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap }, micStatus = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 12, Margin = new Thickness(0, 8, 0, 8) };
    private readonly ProgressBar level = new() { Minimum = 0, Maximum = 100, Height = 10, Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Non-null only while a download runs, so it doubles as a busy marker for delete, model
    /// reselection and repeat downloads; DownloadAsync's finally resets it to null.
    /// </summary>
    private CancellationTokenSource? download;
    /// <summary>
    /// Non-null while a microphone test runs, which allows only one test at a time.
    /// </summary>
    private AudioCaptureService? test;
    /// <summary>
    /// Set by Dispose so that async work finishing afterwards skips writing to the status text.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Polls service state every 500 ms; IsVisibleChanged stops it while the panel is hidden and
    /// restarts it when shown.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer diagnostics = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Lets the vocabulary editor ask the service for English or Russian text without touching
    /// LocalizationService.
    /// </summary>
    private string T(string en, string ru) => service.Text(en, ru);

    public VoiceWindow(VoiceInputService service)
    {
        this.service = service;
        Background = Brushes.Transparent;
        Foreground = Brushes.White;
        var panel = new StackPanel { Margin = new Thickness(8) };
        // Each heading becomes a panel child placed just before its control;
        // ArrangeReferenceLayout counts on that one-step offset.
        void Heading(string text) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 5) });
        void TextOption(CheckBox box, string text, bool value) { box.Content = text; box.IsChecked = value; panel.Children.Add(box); }
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Heading(LocalizationService.Current["Voice Input processes audio locally on your computer. No API key or per-minute fees."]);
        enabled.Content = LocalizationService.Current["Voice Input ON / OFF"]; enabled.IsChecked = service.Settings.Enabled; panel.Children.Add(enabled);
        Heading(LocalizationService.Current["Recognition language / mode"]);
        // The order of these labels must match ModeIds, since a selected index is used directly as
        // an index into that array.
        foreach (var item in new[] { "Speech → Text (auto)", "Russian → English", "Russian speech → Text", "Ukrainian speech → Text", "Ukrainian → English" }) modes.Items.Add(LocalizationService.Current[item]);
        // A stored mode not in ModeIds gives -1, so nothing is selected; Save and LoadVocabulary
        // then clamp the index to 0, the "transcribe" mode.
        modes.SelectedIndex = Array.IndexOf(ModeIds, service.Settings.Mode); panel.Children.Add(modes);

        Heading(LocalizationService.Current["Microphone (choose explicitly)"]);
        // The list shows each device's Name, and SelectedValue is its Id, which is what
        // Settings.Microphone stores and what RefreshMicrophones selects.
        microphones.DisplayMemberPath = "Name"; microphones.SelectedValuePath = "Id"; panel.Children.Add(microphones); RefreshMicrophones();
        var micRow = new WrapPanel();
        Button(micRow, LocalizationService.Current["Refresh devices"], (_, _) => RefreshMicrophones());
        Button(micRow, LocalizationService.Current["Test (3 s)"], async (_, _) => await TestMicrophoneAsync());
        panel.Children.Add(micRow);
        panel.Children.Add(level); panel.Children.Add(micStatus);

        Heading(LocalizationService.Current["Toggle-to-Talk — press once to record, press again to stop"]);
        // The box is read-only, so only the Captured callback below changes the hotkey text.
        hotkey.Text = service.Settings.Hotkey; panel.Children.Add(hotkey);
        Button(panel, LocalizationService.Current["Assign hotkey…"], (_, _) =>
        {
            // Capture is refused during a recording, so the hook is never switched to capture
            // mid-session.
            if (service.Busy) { status.Text = LocalizationService.Current["Finish recording first."]; return; }
            // The local flag gates the Capturing delegate, and the service flag tells the service
            // a capture is in progress; EndCapture clears both together.
            capturing = true;
            service.CapturingHotkey = true;
            status.Text = LocalizationService.Current["Press the desired combination…"];
        });
        typingKey.Content = LocalizationService.Current["Allow a single typing key (it will not type while Voice is ON)"]; typingKey.IsChecked = service.Settings.AllowTypingKey; panel.Children.Add(typingKey);
        // Keys are grabbed only while a capture is pending, this control is visible and its window
        // is the active one, so presses made in other windows are not taken.
        service.Hotkey.Capturing = () => capturing && IsVisible && Window.GetWindow(this)?.IsActive == true;
        // The callback may arrive off the UI thread, so the handling is posted to the dispatcher
        // before controls are touched.
        service.Hotkey.Captured = value => Dispatcher.BeginInvoke(() =>
        {
            capturing = false;
            service.CapturingHotkey = false;
            // The checks run in order and the first failure wins: unparsable or reserved, clash
            // with another app hotkey, same as the current one, then, for gestures with a real
            // key, already registered system-wide. A failure leaves the current hotkey untouched.
            if (!VoiceHotkey.TryParse(value, out var gesture) || VoiceHotkey.Reserved(gesture)) status.Text = LocalizationService.Current["Reserved system shortcut. Choose another."];
            else if (service.HasHotkeyConflict(value)) status.Text = LocalizationService.Current["Conflicts with a message or program hotkey."];
            else if (value == hotkey.Text) status.Text = LocalizationService.Current["This Voice hotkey is already selected."];
            else if (!gesture.ModifierOnly && !HotkeyService.IsAvailable(new Hotkey((int)gesture.Key, gesture.Modifiers))) status.Text = LocalizationService.Current["Shortcut is registered by another application."];
            else
            {
                // A new hotkey clears the typing-key confirmation; a plain typing key then waits
                // for the user to tick it, because Save refuses until it is ticked, while other
                // gestures save at once.
                hotkey.Text = value; typingKey.IsChecked = false;
                if (gesture.TypingKey) status.Text = LocalizationService.Current["Typing key selected: confirm the warning before saving, or use Ctrl/Alt + key."];
                else Save();
            }
        });

        var keyStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(keyStatus);
        // Hiding the panel also cancels a pending capture, so a hidden panel never keeps grabbing
        // keys.
        IsVisibleChanged += (_, _) => { if (!IsVisible) { EndCapture(); diagnostics.Stop(); } else diagnostics.Start(); };
        // Collapsed until the timer sees service.RuntimeRepairVisible; the Name values let the
        // elements be found by name.
        var runtimePanel = new StackPanel { Name = "VoiceRuntimeRecovery", Visibility = Visibility.Collapsed };
        var runtimeText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,6) };
        runtimePanel.Children.Add(runtimeText);
        var runtimeRepair = Button(runtimePanel, LocalizationService.Current["Repair Visual C++"], async (_,_) => await service.RepairRuntimeAsync()); runtimeRepair.Name="RepairVoiceRuntime";
        panel.Children.Add(runtimePanel);
        // Each tick rebuilds the status text from scratch, so nothing from an earlier tick carries
        // over.
        diagnostics.Tick += (_, _) => {
            runtimePanel.Visibility = service.RuntimeRepairVisible ? Visibility.Visible : Visibility.Collapsed;
            runtimeText.Text = service.RuntimeMessage;
            // Repair is offered only when the runtime reports it can be repaired and no recording
            // or model work is running.
            runtimeRepair.IsEnabled = service.Runtime.CanRepair && !service.Busy && !service.ManagingModels;
            // Only the "Vulkan" backend gets a friendlier label; any other backend name is shown
            // as reported.
            var backend = service.Engine.Backend == "Vulkan" ? "GPU / Vulkan" : service.Engine.Backend;
            keyStatus.Text = service.Availability + " • Key: " + service.Hotkey.PressCount + " / " + service.Hotkey.LastDecision + "\nModel: " + service.Settings.Model + " • " + service.ModelStatus + " • Ready: " + service.Engine.Ready + " • Backend: " + backend;
            if (service.VocabularyUnavailable) keyStatus.Text += "\n" + LocalizationService.Current["Vocabulary unavailable — using original recognition. Open the vocabulary editor."];
            var latency = service.Latency;
            // Inference is converted to seconds with two decimals, for example 1234 ms shows as
            // "1.23 s"; stop and insert times stay as whole milliseconds.
            if (latency != null) keyStatus.Text += $"\nStop: {latency.AudioFinalizationMs:F0} ms • Inference: {latency.InferenceMs / 1000.0:F2} s • Insert: {latency.InsertionMs:F0} ms";
        };
        // Started at once as well as on IsVisibleChanged, because the panel may already be visible
        // when it is built.
        diagnostics.Start();
        Heading(LocalizationService.Current["AI model"]);
        // Items are VoiceModel objects matched to the stored model by Id; if nothing matches,
        // SelectedModel falls back to Standard.
        models.ItemsSource = new[] { VoiceModel.Standard, VoiceModel.Balanced, VoiceModel.HighQuality };
        models.DisplayMemberPath = "DisplayName"; models.SelectedValuePath = "Id"; models.SelectedValue = service.Settings.Model;
        panel.Children.Add(models);
        Heading(LocalizationService.Current["Voice acceleration"]);
        // Index 1 stands for "cpu"; any other stored value selects Auto, and Save writes "auto"
        // back for it.
        acceleration.ItemsSource = new[] { "Auto", "CPU" }; acceleration.SelectedIndex = service.Settings.Acceleration == "cpu" ? 1 : 0; panel.Children.Add(acceleration);
        Heading(LocalizationService.Current["Models preload in the background. Balanced offers better translation than Fast on the local benchmark. CPU remains available without a GPU."]);
        panel.Children.Add(status); panel.Children.Add(progress);
        var modelRow = new WrapPanel();
        Button(modelRow, LocalizationService.Current["Download / repair"], async (_, _) => await DownloadAsync());
        // Cancelling only signals the token; DownloadAsync reports the cancellation and cleans up.
        // With no download running, this does nothing.
        Button(modelRow, LocalizationService.Current["Cancel download"], (_, _) => download?.Cancel());
        Button(modelRow, LocalizationService.Current["Delete model"], async (_, _) =>
        {
            // Deleting is refused during a download, a recording or other model work.
            if (download != null || service.Busy || service.ManagingModels) { status.Text = LocalizationService.Current["Wait for the current operation."]; return; }
            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show(Window.GetWindow(this), LocalizationService.Current["Delete the selected model? It can be downloaded again."], "Voice Input", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // The model is suspended before its files are removed, and preload is queued in
            // finally so a model is reloaded even if the delete fails.
            service.ManagingModels = true; try { await service.SuspendModelAsync(); await service.Models.DeleteAsync(SelectedModel); await RefreshModelAsync(); } catch { status.Text = LocalizationService.Current["Could not delete model."]; } finally { service.ManagingModels = false; service.QueuePreload(); }
        });
        panel.Children.Add(modelRow);
        TextOption(vocabulary, LocalizationService.Current["Enable Custom Vocabulary (RU / UA transcription)"], service.Settings.VocabularyEnabled);
        var vocabularySection = new Expander { Header = LocalizationService.Current["Custom Vocabulary · edit pairs"], Margin = new Thickness(0, 12, 0, 20) };
        // Builds a new editor for the vocabulary file of the selected mode, clamping an unselected
        // mode to the first one.
        void LoadVocabulary() => vocabularySection.Content = new VocabularyWindow(T, VocabularyStore.PathFor(ModeIds[Math.Max(0, modes.SelectedIndex)]));
        LoadVocabulary();
        // Switching modes swaps in the editor for that mode's vocabulary file.
        modes.SelectionChanged += (_, _) => LoadVocabulary();
        panel.Children.Add(vocabularySection);
        TextOption(automatic, LocalizationService.Current["Automatically insert into the original field"], service.Settings.AutomaticallyInsert);
        TextOption(space, LocalizationService.Current["Add a space after insertion"], service.Settings.AddSpace);
        TextOption(punctuation, LocalizationService.Current["Keep model punctuation"], service.Settings.AddPunctuation);
        TextOption(enter, LocalizationService.Current["Auto-send with Enter (OFF by default)"], service.Settings.AutoEnter);
        Heading(LocalizationService.Current["Auto Insert targets the original field. If you change focus or the field is unavailable, the result is copied automatically. No focus stealing. Account access is required."]);

        Button(panel, LocalizationService.Current["Save voice settings"], (_, _) => Save());
        // While a download runs, a fresh check would overwrite the progress text, so it is
        // skipped; the combo is disabled then anyway.
        models.SelectionChanged += async (_, _) => { if (download != null) return; await RefreshModelAsync(); };
        Loaded += async (_, _) => await RefreshModelAsync();

        // Must run after every control has been added, since it locates them by position; the
        // overlay card is then inserted before the last child, the Save button, so it sits above
        // it.
        ArrangeReferenceLayout(panel, keyStatus, runtimePanel);
        panel.Children.Insert(panel.Children.Count - 1, new VoiceOverlaySettingsView(service.Settings.OverlayPreset, service.Russian, service.SetOverlayPreset, service.Settings.OverlayAppearance, service.SetOverlayAppearance, service.ResetOverlayPosition) { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 14) });
    }

    /// <summary>
    /// Stored mode ids, in the same order as the labels in the modes combo.
    /// </summary>
    private static readonly string[] ModeIds = { "transcribe", "translate", "transcribe_ru", "transcribe_uk", "translate_uk" };
    /// <summary>
    /// Adds the new button to the given host and also returns it, so callers can name or restyle
    /// it.
    /// </summary>
    internal static Button Button(Panel host, string text, RoutedEventHandler click) { var b = new Button { Content = text, Margin = new Thickness(0, 6, 8, 6) }; b.Click += click; host.Children.Add(b); return b; }
    internal static TextBlock Note(string value, double size = 14) => new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,10) };
    /// <summary>
    /// With the constructor's order, the snapshot holds 31 children with Save last. The enabled box
    /// and modes form the first card, microphones through micStatus the second, and keyStatus with
    /// runtimePanel the third. The intro heading and the mode and microphone headings are dropped.
    /// Everything from the automatic box up to the last item goes into a collapsible section.
    /// </summary>
    private void ArrangeReferenceLayout(StackPanel panel, TextBlock keyStatus, StackPanel runtimePanel)
    {
        var items = panel.Children.Cast<UIElement>().ToArray();
        // Half-open range: Range(5, 9) yields items 5, 6, 7 and 8.
        UIElement[] Range(int start, int end) => items.Skip(start).Take(end - start).ToArray();
        // Subtracting 1 points at the heading just above each control; with the constructor's
        // order this gives mode 2, microphone 4, toggle 9 and ai 15.
        int mode = Array.IndexOf(items, modes) - 1, microphone = Array.IndexOf(items, microphones) - 1;
        int toggle = Array.IndexOf(items, hotkey) - 1, link = Array.IndexOf(items, keyStatus);
        int ai = Array.IndexOf(items, models) - 1, vocab = Array.IndexOf(items, vocabulary), assist = Array.IndexOf(items, automatic);
        panel.Children.Clear();
        panel.Margin = new Thickness(0, 0, 5, 0);
        var hero = new Grid { Name = "VoiceHero", ClipToBounds = true };
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65, GridUnitType.Star) });
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(35, GridUnitType.Star) });
        var heroRobot = new Views.RobotHero { Name="VoiceHeroRobot", IsVoiceHero=true, Height = 240, MaxWidth = 340, Margin = new Thickness(12,0,0,0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(heroRobot, 1); hero.Children.Add(heroRobot);
        // The robot gets 30% of the banner width, clamped: 800 px gives 240, and 400 px gives 120,
        // raised to 180.
        hero.SizeChanged += (_,e) => heroRobot.Height = Math.Clamp(e.NewSize.Width * .30, 180, 280);
        var copy = new StackPanel { Name="VoiceHeroCopy", MaxWidth = 610, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = LocalizationService.Current["Speak. Get text."], FontSize = 30, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Views.UiPalette.Primary), TextWrapping = TextWrapping.Wrap });
        copy.Children.Add(Note(LocalizationService.Current["Dictate messages, emails, notes and replies — IxleRa turns speech into text right where you work."], 16));
        copy.Children.Add(Note(LocalizationService.Current["Client replies   •   Emails and messages   •   Notes   •   Local processing"], 12));
        hero.Children.Add(copy);
        panel.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = hero, Padding = new Thickness(28), MinHeight = 190 });
        var grid = new Grid();
        // The initial 3×2 placement is temporary; ApplyConfigurableCards reassigns every cell on
        // the first size change.
        for (int column = 0; column < 3; column++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (int row = 0; row < 2; row++) grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
        FlameSending.Views.UiIcon Icon(string kind) => new() { Kind = kind, Width = 25, Height = 25, Margin = new Thickness(0,0,12,0) };
        Border Card(string title, string icon, UIElement[] children)
        {
            var stack = new StackPanel();
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,0,0,12) };
            header.Children.Add(Icon(icon));
            header.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(header);
            foreach (var child in children) stack.Children.Add(child);
            return new Border { Style = (Style)FindResource("Card"), Child = stack, Margin = new Thickness(0,0,12,14) };
        }
        void Place(Border card, int column, int row) { Grid.SetColumn(card, column); Grid.SetRow(card, row); grid.Children.Add(card); }
        // items[1] is the enabled checkbox, and Range(3, 4) adds only the modes combo.
        Place(Card(LocalizationService.Current["Recognition mode"], "Statistics", new[] { items[1] }.Concat(Range(mode + 1, microphone)).ToArray()), 0, 0);
        Place(Card(LocalizationService.Current["Microphone"], "Voice", Range(microphone + 1, toggle)), 1, 0);
        Place(Card(LocalizationService.Current["System status"], "About", new UIElement[] { Note(LocalizationService.Current["Audio is processed locally. Model and recording status are shown below."]), keyStatus, runtimePanel }), 2, 0);
        var ixleraCommands = new Grid();
        ixleraCommands.ColumnDefinitions.Add(new ColumnDefinition());
        ixleraCommands.ColumnDefinitions.Add(new ColumnDefinition());
        ixleraCommands.Children.Add(hotkey);
        // The child right after the hotkey box is the Assign button added by the constructor.
        var commandButton = items[Array.IndexOf(items, hotkey) + 1];
        Grid.SetColumn(commandButton, 1); ixleraCommands.Children.Add(commandButton);
        if (commandButton is Button assignButton) { assignButton.Content = LocalizationService.Current["Assign hotkey…"]; assignButton.FontSize = 12; assignButton.Padding = new Thickness(8); }
        // items[toggle] is the Toggle-to-Talk heading, kept here as the card's explanation.
        Place(Card("Toggle-to-Talk", "Keyboard", new[] { items[toggle], ixleraCommands, typingKey }), 0, 1);
        var technical = new StackPanel();
        // With these indexes this takes the acceleration heading and combo, the preload note,
        // progress and the model buttons; status is left out because the card shows it outside the
        // expander.
        foreach (var extra in Range(ai + 2, vocab)) if (!ReferenceEquals(extra, status)) technical.Children.Add(extra);
        var downloadDetails = new Expander { Header = LocalizationService.Current["Download, repair and acceleration"], Content = technical, Margin = new Thickness(0,10,0,0) };
        Place(Card(LocalizationService.Current["AI model"], "Settings", new UIElement[] { models, status, downloadDetails }), 1, 1);
        Place(Card(LocalizationService.Current["Custom Vocabulary"], "Document", Range(vocab, assist)), 2, 1);
        // Card order is fixed here and sets reading order in every column count.
        var cards = grid.Children.Cast<FrameworkElement>().ToArray();
        // Starts at 0 so the first size change always lays out the cards.
        int lastColumns = 0;
        void ApplyConfigurableCards()
        {
            // Under 640 px one column, under 950 px two, otherwise three. With six cards and two
            // columns there are three rows, and the fifth card (i = 4) lands in column 0, row 2.
            int columns = grid.ActualWidth < 640 ? 1 : grid.ActualWidth < 950 ? 2 : 3;
            grid.ColumnDefinitions.Clear(); grid.RowDefinitions.Clear();
            for (int column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int row = 0; row < (cards.Length + columns - 1) / columns; row++) grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cards.Length; i++) { Grid.SetColumn(cards[i], i % columns); Grid.SetRow(cards[i], i / columns); }
        }
        grid.SizeChanged += (_, _) =>
        {
            int desired = grid.ActualWidth < 640 ? 1 : grid.ActualWidth < 950 ? 2 : 3;
            // Resizing within the same breakpoint leaves the grid alone.
            if (desired == lastColumns) return;
            lastColumns = desired;
            ApplyConfigurableCards();
        };
        Views.ResponsiveGrid.SetBreakpoint(ixleraCommands, 420);
        panel.Children.Add(grid);
        var text = new StackPanel();
        // Collects the four delivery checkboxes and the Auto Insert note, stopping before the Save
        // button.
        foreach (var option in Range(assist, items.Length - 1)) text.Children.Add(option);
        panel.Children.Add(new Expander { Header = LocalizationService.Current["Text delivery · Auto Insert / clipboard / Enter"], Content = text, Margin = new Thickness(0,0,0,12) });
        // The last child is styled as the primary action only if it is a Button.
        if (items[^1] is Button primary) { primary.Style = (Style)FindResource("PrimaryButton"); primary.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; }
        panel.Children.Add(items[^1]);
    }

    public void Dispose()
    {
        // Set first, so continuations resuming after this skip their status updates.
        closing = true;
        EndCapture();
        // Clearing both delegates stops the service from calling back into this disposed control.
        service.Hotkey.Captured = null;
        service.Hotkey.Capturing = null;
        diagnostics.Stop();
        download?.Cancel(); test?.Dispose(); test = null;
    }

    private void EndCapture() { capturing = false; service.CapturingHotkey = false; }
    private VoiceModel SelectedModel => models.SelectedItem as VoiceModel ?? VoiceModel.Standard;

    private void RefreshMicrophones()
    {
        try
        {
            var devices = AudioCaptureService.Enumerate().ToArray();
            // Reselects the saved device by Id; if it is no longer present, nothing is selected.
            microphones.ItemsSource = devices; microphones.SelectedValue = service.Settings.Microphone;
            micStatus.Text = devices.Length == 0 ? LocalizationService.Current["No microphone found."] : "";
        }
        catch { micStatus.Text = LocalizationService.Current["Cannot enumerate microphones. Check Windows permissions."]; }
    }

    private async Task RefreshModelAsync()
    {
        // The model is captured before the await so the result can be matched against the
        // selection afterwards.
        var model = SelectedModel; status.Text = LocalizationService.Current["Checking model…"];
        try
        {
            var valid = await ModelManager.VerifyAsync(service.Models.PathFor(model), model);
            // The result is dropped if the selection changed, the panel is closing or a download
            // started while verification ran.
            if (SelectedModel == model && !closing && download == null) status.Text = valid ? LocalizationService.Current["Ready • SHA256 verified"] : LocalizationService.Current["Not downloaded / damaged — download to continue"];
        }
        catch { if (!closing) status.Text = LocalizationService.Current["Model unavailable. Download it again."]; }
    }

    private async Task DownloadAsync()
    {
        // A repeated or conflicting request returns silently.
        if (download != null || service.Busy || service.ManagingModels) return;
        // Disabling the combo keeps the selected model fixed during the download; ManagingModels
        // also blocks Save, delete and runtime repair.
        download = new CancellationTokenSource(); models.IsEnabled = false; service.ManagingModels = true;
        var model = SelectedModel;
        try
        {
            // The loaded model is suspended before its files are replaced.
            await service.SuspendModelAsync(); status.Text = LocalizationService.Current["Downloading…"];
            // Progress<double> posts its callback to the UI context it was created on, so it can
            // update controls. The fraction 0..1 becomes a percent: 0.426 shows as "Downloading 43%".
            await service.Models.DownloadAsync(model, new Progress<double>(p => { progress.Value = p * 100; status.Text = LocalizationService.Current["Downloading "] + (p * 100).ToString("F0") + "%"; }), download.Token);
            status.Text = LocalizationService.Current["Ready • SHA256 verified"];
        }
        catch (OperationCanceledException) { status.Text = LocalizationService.Current["Download cancelled. You can retry."]; }
        catch { status.Text = LocalizationService.Current["Download failed or SHA256 mismatch. Check connection/free space and retry."]; }
        finally { download.Dispose(); download = null; models.IsEnabled = true; service.ManagingModels = false; service.QueuePreload(); }
    }

    private async Task TestMicrophoneAsync()
    {
        // No test starts during a recording or while another test is running.
        if (test != null || service.Busy) return;
        if (microphones.SelectedItem is not MicrophoneDevice device) { micStatus.Text = LocalizationService.Current["Choose a microphone first."]; return; }
        var capture = new AudioCaptureService(); test = capture; service.TestingMicrophone = true;
        try
        {
            // The level event is posted to the dispatcher and scaled by 500 with a cap of 100: a
            // level of 0.05 shows 25, and 0.2 or more fills the bar.
            capture.Level += n => Dispatcher.BeginInvoke(() => level.Value = Math.Min(100, n * 500));
            capture.Start(device.Id);
            micStatus.Text = LocalizationService.Current["Speak now — checking for 3 seconds…"];
            // Returning here still runs finally, which disposes the capture and clears the flags.
            await Task.Delay(3000); if (closing) return;
            var pcm = await capture.StopAsync();
            // An RMS above 0.003 counts as a signal; anything at or below it is reported as
            // silence.
            micStatus.Text = AudioCaptureService.Rms(pcm) > .003f ? LocalizationService.Current["Microphone signal detected."] : LocalizationService.Current["Silence — check device and volume."];
            // The recorded samples are zeroed once the check is done.
            Array.Clear(pcm);
        }
        catch { if (!closing) micStatus.Text = LocalizationService.Current["Microphone unavailable. Check Windows microphone permissions."]; }
        finally { capture.Dispose(); test = null; service.TestingMicrophone = false; }
    }

    private void Save()
    {
        // Saving is refused while a recording or model work is running.
        if (service.Busy || service.ManagingModels) { status.Text = LocalizationService.Current["Wait for processing to finish."]; return; }
        // A plain typing key needs the confirmation box ticked first, otherwise nothing is saved.
        if (VoiceHotkey.TryParse(hotkey.Text, out var gesture) && gesture.TypingKey && !(typingKey.IsChecked ?? false)) { status.Text = LocalizationService.Current["Confirm the typing-key warning or choose a modifier combination."]; return; }
        try
        {
            // A complete new settings object is built. The overlay values are copied from the
            // current settings because this form does not edit them, no selected microphone
            // becomes an empty string, and an unselected mode falls back to index 0.
            service.Apply(new VoiceSettings
            {
                OverlayAppearance = service.Settings.OverlayAppearance, OverlayPreset = service.Settings.OverlayPreset,
                Enabled = enabled.IsChecked ?? false, Mode = ModeIds[Math.Max(0, modes.SelectedIndex)],
                Microphone = microphones.SelectedValue as string ?? "",
                Hotkey = hotkey.Text, AllowTypingKey = typingKey.IsChecked ?? false,
                Model = SelectedModel.Id, Acceleration = acceleration.SelectedIndex == 1 ? "cpu" : "auto", AutomaticallyInsert = automatic.IsChecked ?? false,
                AddSpace = space.IsChecked ?? false, AddPunctuation = punctuation.IsChecked ?? false,
                AutoEnter = enter.IsChecked ?? false, VocabularyEnabled = vocabulary.IsChecked ?? false
            });
            // Shown only when Apply returns without throwing; any exception shows the failure text
            // instead.
            status.Text = LocalizationService.Current["Settings saved."];
        }
        catch { status.Text = LocalizationService.Current["Could not save. Check hotkey conflicts and data-folder permissions."]; }
    }
}
