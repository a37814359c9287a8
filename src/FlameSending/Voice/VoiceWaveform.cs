/*
 * Draws a row of up to 30 rounded bars that animate a microphone level. ReportLevel stores only
 * the latest RMS value and its timestamp, using Volatile and Interlocked so the UI timer can read
 * them without a lock. Every 40 ms the timer passes that value through the meter and pushes the
 * result into a short history. It then sizes the bars so the newest level sits at the center and
 * older levels spread outward. SetState resets all of this and then starts live rendering, shows a
 * pulsing static shape, or leaves the bars flat; ConfigureBars changes how many bars take part.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Duration = System.Windows.Duration;
using Timeline = System.Windows.Media.Animation.Timeline;
using FlameSending.Views;

namespace FlameSending.Voice;

public sealed class VoiceWaveform : Grid
{
    public const int BarCount = 30;
    private readonly Rectangle[] bars = new Rectangle[BarCount];
    private readonly ScaleTransform[] scales = new ScaleTransform[BarCount];
    /// <summary>
    /// Index 0 is the newest level. Each bar reads the entry at its whole distance from the center,
    /// so with 30 bars the outer bar reads index (int)14.5 = 14, which still fits.
    /// </summary>
    private readonly double[] history = new double[15];
    private readonly VoiceLevelMeter meter = new();
    private readonly System.Windows.Threading.DispatcherTimer renderTimer = new(
        System.Windows.Threading.DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
    private int visibleBars = BarCount;
    private float latestRms;
    private long sampleTimestamp;
    private long lastFrame;
    /// <summary>
    /// Set to 1 only while Listening; at 0, ReportLevel drops incoming samples.
    /// </summary>
    private int accepting;
    public int VisibleBars => visibleBars;
    public bool IsRenderLoopRunning => renderTimer.IsEnabled;
    public double DisplayLevel => meter.Value;
    public VoiceOverlayState State { get; private set; }

    public VoiceWaveform()
    {
        Height = 40;
        Margin = new Thickness(0, 12, 0, 0);
        IsHitTestVisible = false;
        ClipToBounds = true;
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = UiPalette.Glow,
            BlurRadius = 4,
            ShadowDepth = 0,
            Opacity = 0.2
        };

        var brush = new SolidColorBrush(UiPalette.Primary);
        brush.Freeze();
        for (var i = 0; i < BarCount; i++)
        {
            ColumnDefinitions.Add(new ColumnDefinition());

            // ScaleY 0.05 of the 40-pixel bar gives the 2-pixel flat resting height that SetState
            // also restores.
            var scale = new ScaleTransform(1, 0.05);
            scales[i] = scale;
            var bar = new Rectangle
            {
                Fill = brush,
                Height = 40,
                Width = 3,
                RadiusX = 1.5,
                RadiusY = 1.5,
                RenderTransform = scale,
                RenderTransformOrigin = new Point(0.5, 0.5),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(bar, i);
            bars[i] = bar;
            Children.Add(bar);
        }

        SizeChanged += (_, _) =>
        {
            foreach (var bar in bars) bar.Height = Height;
        };
        renderTimer.Tick += (_, _) => RenderFrame();
        // Going to Hidden when unloaded stops the timer and the opacity animation.
        Unloaded += (_, _) => SetState(VoiceOverlayState.Hidden);
    }

    public void ReportLevel(float rms)
    {
        if (Volatile.Read(ref accepting) == 0) return;
        Volatile.Write(ref latestRms, rms);
        Interlocked.Exchange(ref sampleTimestamp, Stopwatch.GetTimestamp());
    }

    public void SetState(VoiceOverlayState state)
    {
        // Each call starts from a full reset, so every state begins with flat bars, an empty
        // history and no running animation.
        Volatile.Write(ref accepting, 0);
        renderTimer.Stop();
        // Removing the animation lets the plain Opacity value set below take effect.
        BeginAnimation(OpacityProperty, null);
        meter.Reset();
        Array.Clear(history);
        Volatile.Write(ref latestRms, 0);
        State = state;
        foreach (var scale in scales) scale.ScaleY = 0.05;
        Opacity = state == VoiceOverlayState.Error ? 0.25 : 1;

        if (state == VoiceOverlayState.Listening && visibleBars > 0)
        {
            // Stamping both times with now keeps the first frame's elapsed time small and the
            // stored zero level from counting as stale.
            lastFrame = Stopwatch.GetTimestamp();
            Interlocked.Exchange(ref sampleTimestamp, lastFrame);
            Volatile.Write(ref accepting, 1);
            renderTimer.Start();
        }
        else if (state == VoiceOverlayState.Processing && visibleBars > 0)
        {
            // The bars run from 8 px at the center down to 2 + 6 × 0.3 = 3.8 px at the edges.
            for (var i = 0; i < visibleBars; i++) scales[i].ScaleY = (2 + 6 * Envelope(i)) / 40.0;
            Opacity = .4;
            // The pulse only runs when the system setting for client-area animation is on.
            if (SystemParameters.ClientAreaAnimation)
            {
                var pulse = new DoubleAnimation(.25, .55, TimeSpan.FromSeconds(.9))
                {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                Timeline.SetDesiredFrameRate(pulse, 25);
                BeginAnimation(OpacityProperty, pulse);
            }
        }
    }

    /// <summary>
    /// Cosine falloff from 1 at the center to 0.3 at the ends: with 30 bars, index 0 is 14.5 / 14.5
    /// = 1 from the center, cos(π/2) = 0, so 0.3. With fewer than 2 bars the result is 1, which
    /// avoids dividing by zero.
    /// </summary>
    private double Envelope(int index) => visibleBars < 2
        ? 1 : 0.3 + 0.7 * Math.Cos(Math.Abs(index - (visibleBars - 1) / 2.0) /
            ((visibleBars - 1) / 2.0) * Math.PI / 2);
    public void ConfigureBars(int count)
    {
        if (count == visibleBars) return;
        SetState(VoiceOverlayState.Hidden);
        visibleBars = Math.Clamp(count, 0, BarCount);
        // Columns exist only for visible bars, so those bars share the full width.
        ColumnDefinitions.Clear();
        for (var i = 0; i < visibleBars; i++) ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < BarCount; i++)
            bars[i].Visibility = i < visibleBars ? Visibility.Visible : Visibility.Collapsed;
    }
    public void ShowStaticPreview()
    {
        SetState(VoiceOverlayState.Hidden);
        // Every third bar is scaled to 55% so the still image looks like a waveform.
        for (var i = 0; i < visibleBars; i++)
            scales[i].ScaleY = .12 + .6 * Envelope(i) * (i % 3 == 0 ? .55 : 1);
    }

    private void RenderFrame()
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = (now - lastFrame) / (double)Stopwatch.Frequency;
        lastFrame = now;
        var staleSeconds = (now - Interlocked.Read(ref sampleTimestamp)) / (double)Stopwatch.Frequency;
        // If no sample has arrived for 200 ms, the frame feeds silence so the bars fall back.
        var rms = staleSeconds > .2 ? 0f : Volatile.Read(ref latestRms);
        var level = meter.Step(rms, elapsed);

        for (var i = history.Length - 1; i > 0; i--) history[i] = history[i - 1];
        history[0] = level;

        // Each bar has a 2-pixel floor plus up to 38 pixels from its history level times the
        // envelope.
        for (var i = 0; i < visibleBars; i++)
            scales[i].ScaleY = (2 + 38 * history[(int)Math.Abs(i - (visibleBars - 1) / 2.0)] * Envelope(i)) / 40.0;
    }
}
