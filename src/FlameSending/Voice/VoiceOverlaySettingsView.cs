/*
 * Builds a WPF settings panel for a voice overlay, with one button per preset, an opacity slider,
 * a size list, six checkboxes, two action buttons and a live preview. User edits go through Select
 * or ChangeAppearance. These persist through the callbacks given to the constructor, store the
 * result and then call Refresh, which rewrites every control from the resolved effective
 * configuration. While Refresh writes to the controls, the refreshing flag is set so that their
 * change events do not feed back into saving. Exceptions from the persistence callbacks are caught
 * and reported in the note line instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FlameSending.Services;
namespace FlameSending.Voice;
public sealed class VoiceOverlaySettingsView : Border
{
    /// <summary>
    /// Maps each preset to its button so that Refresh can restyle the selected one and reset the
    /// others.
    /// </summary>
    private readonly Dictionary<VoiceOverlayPreset, Button> buttons = new();
    private readonly TextBlock note = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Foreground = Brushes.LightGray
    };
    /// <summary>
    /// Values snap to multiples of 5 between 40 and 100. For example, a drag to 62 settles on 60.
    /// </summary>
    private readonly Slider opacity = new() { Minimum = 40, Maximum = 100, TickFrequency = 5, IsSnapToTickEnabled = true, MinWidth = 180, MaxWidth = 300, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox size = new() { Width = 210, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox text = new();
    private readonly CheckBox wave = new();
    private readonly CheckBox timer = new();
    private readonly CheckBox status = new();
    private readonly CheckBox autoHide = new();
    private readonly CheckBox locked = new();
    private readonly TextBlock percent = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>
    /// russian is passed through to the preview. save persists the chosen preset.
    /// </summary>
    private readonly bool russian; private readonly Action<VoiceOverlayPreset> save;
    /// <summary>
    /// Optional. When it is null, appearance changes are kept only in this view's Appearance.
    /// </summary>
    private readonly Action<VoiceOverlaySettings>? personalize;
    /// <summary>
    /// True only while Refresh runs. Handlers and ChangeAppearance check it so that programmatic
    /// control writes are not saved back.
    /// </summary>
    private bool refreshing;
    public VoiceOverlayVisual PreviewVisual { get; } = new();
    public VoiceOverlayPreset SelectedPreset { get; private set; }
    public VoiceOverlaySettings Appearance { get; private set; }
    public Slider OpacitySlider => opacity;
    public ComboBox SizeChoice => size;
    public CheckBox TextToggle => text;
    public CheckBox WaveToggle => wave;
    public CheckBox TimerToggle => timer;
    public CheckBox StatusToggle => status;
    public CheckBox AutoHideToggle => autoHide;
    public CheckBox LockToggle => locked;
    /// <summary>
    /// Normalizes the incoming appearance, builds the control tree, and wires the change handlers
    /// only after building. It ends with Refresh, so the controls start out showing the stored
    /// state.
    /// </summary>
    public VoiceOverlaySettingsView(VoiceOverlayPreset selected, bool ru, Action<VoiceOverlayPreset> persist, VoiceOverlaySettings? appearance = null, Action<VoiceOverlaySettings>? saveAppearance = null, Action? resetPosition = null)
    {
        russian = ru; save = persist; SelectedPreset = selected; Appearance = (appearance ?? new()).Normalize(); personalize = saveAppearance;
        var panel = new StackPanel { }; Child = panel;
        panel.Children.Add(new TextBlock { Text = LocalizationService.Current["Voice Overlay"], FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = LocalizationService.Current["Overlay style"], FontSize = 14, Margin = new Thickness(0, 0, 0, 8) });
        var choices = new WrapPanel(); panel.Children.Add(choices);
        foreach (var preset in Enum.GetValues<VoiceOverlayPreset>())
        {
            var choice = preset;
            var button = new Button
            {
                Content = VoiceOverlayLayout.Name(choice, ru),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 8, 8),
                MinHeight = 36,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // A click persists the preset at once through Select.
            button.Click += (_, _) => Select(choice);
            buttons.Add(choice, button);
            choices.Children.Add(button);
        }
        panel.Children.Add(note);
        panel.Children.Add(new TextBlock { Text = LocalizationService.Current["Personalization"], FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 10) });
        var primary = new Grid();
        primary.ColumnDefinitions.Add(new ColumnDefinition()); primary.ColumnDefinitions.Add(new ColumnDefinition());
        var opacityPanel = new StackPanel { };
        opacityPanel.Children.Add(new TextBlock { Text = LocalizationService.Current["Background opacity"], FontSize = 13 });
        var opacityRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 16, 8) };
        opacityRow.Children.Add(opacity);
        opacityRow.Children.Add(percent);
        opacityPanel.Children.Add(opacityRow);
        primary.Children.Add(opacityPanel);
        var sizePanel = new StackPanel();
        sizePanel.Children.Add(new TextBlock { Text = LocalizationService.Current["Size"], FontSize = 13 });
        // The list index is cast to and from VoiceOverlaySize, so the three entries must stay in
        // that enum's order.
        size.ItemsSource = ru ? new[] { LocalizationService.Current["UI.05c191c0c7cc"], LocalizationService.Current["UI.84ab7f7de9c0"], LocalizationService.Current["UI.05489fd33e1b"] } : new[] { LocalizationService.Current["Small"], LocalizationService.Current["Medium"], LocalizationService.Current["Large"] };
        sizePanel.Children.Add(size); Grid.SetColumn(sizePanel, 1); primary.Children.Add(sizePanel);
        Views.ResponsiveGrid.SetBreakpoint(primary, 620);
        panel.Children.Add(primary);
        var toggles = new Grid();
        toggles.ColumnDefinitions.Add(new ColumnDefinition()); toggles.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel(); var right = new StackPanel { };
        Grid.SetColumn(right, 1); toggles.Children.Add(left); toggles.Children.Add(right);
        text.Content = LocalizationService.Current["Show recognized text"]; wave.Content = LocalizationService.Current["Show waveform"]; timer.Content = LocalizationService.Current["Show recording timer"];
        status.Content = LocalizationService.Current["Show status"]; autoHide.Content = LocalizationService.Current["Automatically hide after insertion"]; locked.Content = LocalizationService.Current["Lock position"];
        foreach (var toggle in new[] { text, wave, timer, status }) left.Children.Add(toggle);
        right.Children.Add(autoHide); right.Children.Add(locked);
        Views.ResponsiveGrid.SetBreakpoint(toggles, 620);
        panel.Children.Add(toggles);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var reset = new Button { Content = LocalizationService.Current["Reset position"], Margin = new Thickness(0, 0, 8, 8) };
        // When resetPosition is null, nothing is invoked but the success text is still shown. Any
        // exception from the callback shows the failure text instead.
        reset.Click += (_, _) => { try { resetPosition?.Invoke(); note.Text = LocalizationService.Current["Position reset. The next recording appears at the bottom right."]; } catch { note.Text = LocalizationService.Current["Could not reset position."]; } };
        actions.Children.Add(reset);
        var resetStyle = new Button { Content = LocalizationService.Current["Restore preset defaults"], Margin = new Thickness(0, 0, 8, 8) };
        resetStyle.Click += (_, _) => ResetAppearance();
        actions.Children.Add(resetStyle);
        panel.Children.Add(actions);
        panel.Children.Add(new TextBlock { Text = LocalizationService.Current["Preview · no recording"], FontSize = 12, Foreground = Brushes.LightGray, Margin = new Thickness(0, 16, 0, 8) });
        PreviewVisual.HorizontalAlignment = HorizontalAlignment.Left; panel.Children.Add(PreviewVisual);
        // Refresh assigns opacity.Value, so without the refreshing check every refresh would save
        // again.
        opacity.ValueChanged += (_, _) => { if (!refreshing) ChangeAppearance(Appearance with { Opacity = opacity.Value }); };
        // A SelectedIndex of -1 means nothing is selected, and it is skipped rather than cast to a
        // size.
        size.SelectionChanged += (_, _) => { if (!refreshing && size.SelectedIndex >= 0) ChangeAppearance(Appearance with { Size = (VoiceOverlaySize)size.SelectedIndex }); };
        // Click is raised only by user interaction, not by Refresh setting IsChecked. Transcript
        // and Waveform become null while their checkbox is disabled for the preset. AutoHide and
        // LockPosition turn an indeterminate state into false, while Timer and Status pass the
        // nullable value through.
        foreach (var toggle in new[] { text, wave, timer, status, autoHide, locked }) toggle.Click += (_, _) => ChangeAppearance(Appearance with
        {
            Transcript = text.IsEnabled ? text.IsChecked : null,
            Waveform = wave.IsEnabled ? wave.IsChecked : null,
            Timer = timer.IsChecked,
            Status = status.IsChecked,
            AutoHide = autoHide.IsChecked ?? false,
            LockPosition = locked.IsChecked ?? false
        });
        Refresh();
    }
    /// <summary>
    /// save runs first, so if it throws, SelectedPreset and Appearance stay unchanged. Picking the
    /// current preset again still saves but keeps Appearance, while switching presets applies
    /// ForNewPreset.
    /// </summary>
    public void Select(VoiceOverlayPreset preset)
    {
        try
        {
            save(preset);
            if (SelectedPreset != preset)
                Appearance = Appearance.ForNewPreset();
            SelectedPreset = preset;
            Refresh();
        }
        catch { note.Text = LocalizationService.Current["Could not save the overlay style. Check settings-folder access."]; }
    }
    /// <summary>
    /// Normalizes the settings before persisting and persists before storing, so Appearance only
    /// changes after a successful save. On failure, Refresh restores the controls from the last
    /// stored Appearance, and only then is the error text set, because Refresh overwrites the note.
    /// </summary>
    public void ChangeAppearance(VoiceOverlaySettings settings)
    {
        if (refreshing) return;
        try
        {
            var normalized = settings.Normalize();
            personalize?.Invoke(normalized);
            Appearance = normalized;
            Refresh();
        }
        catch { Refresh(); note.Text = LocalizationService.Current["Could not save overlay settings."]; }
    }
    /// <summary>
    /// Default settings take the same path as any edit, so they are normalized, persisted and
    /// shown.
    /// </summary>
    public void ResetAppearance() => ChangeAppearance(new VoiceOverlaySettings());
    /// <summary>
    /// Rewrites all controls and the preview from SelectedPreset and Appearance.
    /// </summary>
    private void Refresh()
    {
        // The finally block clears the flag even if a control update throws, so later user edits
        // are not ignored.
        refreshing = true;
        try
        {
            foreach (var pair in buttons)
            {
                var selected = pair.Key == SelectedPreset;
                // The selected preset gets the palette's primary color for its border and text,
                // and the others get fixed dark colors.
                pair.Value.BorderBrush = new System.Windows.Media.SolidColorBrush(selected ? Views.UiPalette.Primary : Color.FromRgb(40, 70, 49));
                pair.Value.Background = new System.Windows.Media.SolidColorBrush(selected ? Color.FromRgb(22, 57, 29) : Color.FromRgb(10, 25, 16));
                pair.Value.Foreground = selected ? new System.Windows.Media.SolidColorBrush(Views.UiPalette.Primary) : Brushes.White;
                pair.Value.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            }
            // Writes the default note on every refresh, so any error text has to be set after
            // Refresh returns.
            note.Text = LocalizationService.Current["Saved automatically. While recording, a style change applies to the next session."];
            // The checkboxes show the effective configuration rather than raw Appearance, so the
            // preset's capabilities decide what can be on.
            var effective = VoiceOverlayEffectiveConfiguration.Resolve(SelectedPreset, Appearance);
            opacity.Value = Appearance.Opacity;
            percent.Text = $"{Appearance.Opacity:0}%";
            size.SelectedIndex = (int)Appearance.Size;
            text.IsEnabled = effective.Capabilities.SupportsTranscript;
            // The waveform box is enabled when either a full waveform or a level indicator is
            // supported. Its label switches to the audio level wording in the second case.
            wave.IsEnabled = effective.Capabilities.SupportsFullWaveform || effective.Capabilities.SupportsLevelIndicator;
            wave.Content = effective.Capabilities.SupportsLevelIndicator
                ? LocalizationService.Current["Show audio level"]
                : LocalizationService.Current["Show waveform"];
            text.IsChecked = effective.Layout.Text;
            // Shown as checked when the resolved layout has at least one bar.
            wave.IsChecked = effective.Layout.Bars > 0;
            timer.IsChecked = effective.Timer;
            status.IsChecked = effective.Status;
            autoHide.IsChecked = effective.AutoHide;
            locked.IsChecked = effective.LockPosition;
            foreach (var toggle in new[] { text, wave })
            {
                toggle.ToolTip = toggle.IsEnabled ? null : LocalizationService.Current["Unavailable for this style"];
                // Lets the "unavailable" tooltip appear even though the checkbox is disabled.
                ToolTipService.SetShowOnDisabled(toggle, true);
            }
            status.ToolTip = LocalizationService.Current["Errors always remain visible."];
            // Profile is read only after Preview, so the preview is sized for the preset and
            // appearance just rendered.
            PreviewVisual.Preview(SelectedPreset, russian, Appearance);
            var profile = PreviewVisual.Profile;
            PreviewVisual.Width = profile.Width;
            PreviewVisual.Height = profile.Height;
        }
        finally { refreshing = false; }
    }
}
