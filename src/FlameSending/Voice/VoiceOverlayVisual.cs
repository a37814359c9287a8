/*
 * Builds a voice overlay panel. It has a header holding a microphone badge, a title with a status
 * row, and a hide button. Below that sit a scrolling transcript body, a level row with a waveform
 * and an elapsed timer, an error notice and an action strip. Apply clears the layout grid and
 * rebuilds it from a resolved configuration, either as a vertical card or as a single horizontal
 * strip. SetState recolors the parts for the current state and, in the strip, shows errors.
 * Preview applies a preset with sample text and turns off all mouse input.
 */
using FlameSending.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FlameSending.Voice;

public sealed class VoiceOverlayVisual : Border
{
    public TextBlock Transcript { get; } = new() { FontSize = 18, MaxHeight = 180, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top };
    public TextBlock Status { get; } = new() { FontSize = 12 };
    public TextBlock Elapsed { get; } = new() { Foreground = UiPalette.Secondary, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
    public Ellipse Dot { get; } = new() { Width = 8, Height = 8 };
    /// <summary>
    /// Apply places this strip in the last layout row but never changes its visibility, so whoever
    /// fills it must also make it visible.
    /// </summary>
    public StackPanel Actions { get; } = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    public VoiceWaveform Waveform { get; } = new();
    public Border Microphone { get; } 
    public Grid Header { get; }
    public ScrollViewer Scroller { get; }
    public Button HideButton { get; }

    /// <summary>
    /// This grid is the border's only child, and Apply empties and refills it on every call.
    /// </summary>
    private readonly Grid layout = new();
    /// <summary>
    /// The same level row lives in column 1 of the header in horizontal layouts and in row 2 of the
    /// layout grid otherwise, so it must be detached before each move.
    /// </summary>
    private readonly Grid levelRow = new() { VerticalAlignment = VerticalAlignment.Center, Height = 46 };
    private readonly StackPanel title = new() { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 4, 0) };
    private readonly StackPanel stateRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
    private readonly TextBlock titleLabel = new() { Text = "RU ⇄ EN", Foreground = UiPalette.Text, FontWeight = FontWeights.SemiBold, FontSize = 13 };
    private readonly Border body = new() { Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8), BorderBrush = new SolidColorBrush(Color.FromRgb(34, 55, 47)), BorderThickness = new Thickness(1), Background = new SolidColorBrush(Color.FromArgb(90, 4, 14, 9)) };
    /// <summary>
    /// SetState shows this only in horizontal layouts, where the title holding the status row is
    /// collapsed.
    /// </summary>
    public TextBlock ErrorNotice { get; } = new()
    {
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(255, 185, 86)),
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Builds the parts once: the header holds the microphone, the title with its state row, and
    /// the hide button in three columns; the transcript scrolls inside the body; the level row
    /// holds the waveform and the timer. Apply arranges them per preset.
    /// </summary>
    public VoiceOverlayVisual()
    {
        Microphone = new Border { BorderThickness = new Thickness(1.5), Child = new UiIcon { Kind = "Voice", Margin = new Thickness(6) } };
        HideButton = new Button { Content = "×", Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Top };
        Header = new Grid();
        Header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Dot.Margin = new Thickness(0, 0, 6, 0); Dot.VerticalAlignment = VerticalAlignment.Center;
        stateRow.Children.Add(Dot); stateRow.Children.Add(Status);
        title.Children.Add(titleLabel); title.Children.Add(stateRow);
        // The microphone keeps the default column 0, so the three header columns read microphone,
        // title, hide button.
        Grid.SetColumn(title, 1); Grid.SetColumn(HideButton, 2);
        Header.Children.Add(Microphone); Header.Children.Add(title); Header.Children.Add(HideButton);
        Scroller = new ScrollViewer { Content = Transcript, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Child = Scroller;
        levelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        levelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(Elapsed, 1);
        levelRow.Children.Add(Waveform); levelRow.Children.Add(Elapsed);
        CornerRadius = new CornerRadius(12);
        Child = layout;
        // Property initializers run before this body, so Configuration already holds the resolved
        // Full preset here.
        Apply(Configuration);
    }

    public VoiceOverlayEffectiveConfiguration Configuration { get; private set; } = VoiceOverlayEffectiveConfiguration.Resolve(VoiceOverlayPreset.Full);
    public VoiceOverlayLayout Profile { get; private set; } = VoiceOverlayPreset.Full.Layout();

    public void Apply(VoiceOverlayPreset preset) => Apply(VoiceOverlayEffectiveConfiguration.Resolve(preset));

    /// <summary>
    /// Stores the configuration and layout profile, then sets scale, surface opacity, sizes and
    /// visibility. It then adds the parts back into a five-row grid for the chosen orientation.
    /// </summary>
    public void Apply(VoiceOverlayEffectiveConfiguration configuration)
    {
        Configuration = configuration;
        var preset = configuration.Preset;
        Profile = configuration.Layout;
        // A LayoutTransform is used, so the scaled size takes part in measuring and arranging the
        // overlay.
        LayoutTransform = new ScaleTransform(configuration.Scale, configuration.Scale);
        Background = new LinearGradientBrush(Color.FromRgb(10, 22, 15), Color.FromRgb(14, 25, 20), 45) { Opacity = configuration.SurfaceOpacity };
        body.Background = new SolidColorBrush(Color.FromArgb(90, 4, 14, 9)) { Opacity = configuration.SurfaceOpacity };

        // An element that still has a parent panel cannot be added to another panel, so a level
        // row left in the header by an earlier horizontal call is removed first.
        if (Header.Children.Contains(levelRow)) Header.Children.Remove(levelRow);
        layout.Children.Clear();
        layout.ColumnDefinitions.Clear();
        layout.RowDefinitions.Clear();
        // The waveform is reset to Hidden before its bar count changes. The visible state only
        // comes back when SetState is called again.
        Waveform.SetState(VoiceOverlayState.Hidden);
        Waveform.ConfigureBars(Profile.Bars);

        body.Visibility = Profile.Text ? Visibility.Visible : Visibility.Collapsed;
        Waveform.Visibility = Profile.Bars > 0 ? Visibility.Visible : Visibility.Collapsed;
        var horizontal = Profile.Horizontal;
        // Padding is 6 for any horizontal layout, 12 for the vertical Compact preset and 16 for
        // every other vertical preset.
        Padding = new Thickness(horizontal ? 6 : preset == VoiceOverlayPreset.Compact ? 12 : 16);
        Header.Margin = new Thickness(0, 0, 0, horizontal ? 0 : 10);
        Microphone.Width = Microphone.Height = horizontal ? 30 : 38;
        Microphone.CornerRadius = new CornerRadius(horizontal ? 15 : 19);
        title.Visibility = horizontal ? Visibility.Collapsed : Visibility.Visible;
        title.Margin = new Thickness(10, 0, 4, 0);
        stateRow.Margin = new Thickness(0, 5, 0, 0);
        titleLabel.Visibility = preset == VoiceOverlayPreset.TextOnly ? Visibility.Collapsed : Visibility.Visible;
        Waveform.Height = horizontal ? 26 : preset == VoiceOverlayPreset.Compact ? 28 : 40;
        Waveform.Margin = new Thickness(0);
        Elapsed.Margin = new Thickness(6, 0, 0, 0);
        levelRow.Margin = new Thickness(horizontal ? 6 : 0, horizontal ? 0 : 8, horizontal ? 6 : 0, 0);
        Elapsed.Visibility = configuration.Timer ? Visibility.Visible : Visibility.Collapsed;
        // The row stays if either part is needed. With zero bars and Timer false it collapses, and
        // with zero bars but a timer it shows only the timer.
        levelRow.Visibility = Profile.Bars > 0 || configuration.Timer ? Visibility.Visible : Visibility.Collapsed;
        stateRow.Visibility = configuration.Status ? Visibility.Visible : Visibility.Collapsed;
        ErrorNotice.Visibility = Visibility.Collapsed;

        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // In the vertical layout the star row gives the transcript body all the leftover height.
        // In the horizontal layout row 1 holds only the error notice, so it sizes to content.
        layout.RowDefinitions.Add(new RowDefinition { Height = horizontal ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The horizontal strip never adds the body, so the transcript is not shown there whatever
        // Profile.Text says.
        if (horizontal)
        {
            // The level row shares this star column with the collapsed title, so the waveform
            // fills the width between the microphone and the hide button.
            Header.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(levelRow, 1);
            Header.Children.Add(levelRow);
            layout.Children.Add(Header);
            Grid.SetRow(ErrorNotice, 1); layout.Children.Add(ErrorNotice);
            Grid.SetRow(Actions, 2); layout.Children.Add(Actions);
        }
        else
        {
            if (Header.Children.Contains(levelRow)) Header.Children.Remove(levelRow);
            Grid.SetColumn(levelRow, 0);
            Grid.SetRow(Header, 0); layout.Children.Add(Header);
            Grid.SetRow(body, 1); layout.Children.Add(body);
            Grid.SetRow(levelRow, 2); layout.Children.Add(levelRow);
            Grid.SetRow(ErrorNotice, 3); layout.Children.Add(ErrorNotice);
            Grid.SetRow(Actions, 4); layout.Children.Add(Actions);
        }
    }

    /// <summary>
    /// The waveform gets the state only when the profile has bars. The Error state turns the
    /// status, dot and microphone ring amber, and every other state uses the primary color.
    /// Status.Text should be set before calling, because it is copied into the tooltip and the
    /// error notice.
    /// </summary>
    public void SetState(VoiceOverlayState state)
    {
        Waveform.SetState(Profile.Bars > 0 ? state : VoiceOverlayState.Hidden);
        var color = state == VoiceOverlayState.Error ? Color.FromRgb(255, 185, 86) : UiPalette.Primary;
        Status.Foreground = new SolidColorBrush(color);
        Dot.Fill = new SolidColorBrush(color);
        Microphone.BorderBrush = new SolidColorBrush(color);
        Microphone.ToolTip = Status.Text;
        // An error forces the status row visible even when the configuration hides status.
        stateRow.Visibility = Configuration.Status || state == VoiceOverlayState.Error ? Visibility.Visible : Visibility.Collapsed;
        ErrorNotice.Text = state == VoiceOverlayState.Error ? Status.Text : "";
        // The notice is needed only in the horizontal strip, where the collapsed title hides the
        // status row.
        ErrorNotice.Visibility = Profile.Horizontal && state == VoiceOverlayState.Error ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Renders a sample overlay for a preset and optional appearance settings. Status.Text is set
    /// before SetState so that the tooltip picks it up, and the static waveform is drawn after
    /// SetState has reset it to Hidden.
    /// </summary>
    public void Preview(VoiceOverlayPreset preset, bool ru, VoiceOverlaySettings? appearance = null)
    {
        Apply(VoiceOverlayEffectiveConfiguration.Resolve(preset, appearance));
        Status.Text = Services.LocalizationService.Current["Listening…"];
        Transcript.Text = Services.LocalizationService.Current["Your recognized speech will appear here."];
        Elapsed.Text = "00:12";
        SetState(VoiceOverlayState.Hidden);
        Waveform.ShowStaticPreview();
        HideButton.IsEnabled = false;
        Header.Cursor = Cursors.Arrow;
        // With hit testing off the whole overlay ignores the mouse, so the sample cannot be
        // dragged or clicked.
        IsHitTestVisible = false;
    }
}
