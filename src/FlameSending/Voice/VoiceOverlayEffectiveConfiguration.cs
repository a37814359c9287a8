/*
 * Turns a preset and optional user settings into one immutable set of overlay values. The preset
 * supplies layout and capabilities, settings can only turn on features those capabilities allow,
 * and the size setting becomes a scale factor that Width and Height apply.
 */
namespace FlameSending.Voice;

/// <summary>Fully resolved overlay parameters.</summary>
public sealed record VoiceOverlayEffectiveConfiguration(
    VoiceOverlayPreset Preset,
    VoiceOverlayLayout Layout,
    VoiceOverlayCapabilities Capabilities,
    double Scale,
    double SurfaceOpacity,
    bool Timer,
    bool Status,
    bool AutoHide,
    bool LockPosition)
{
    public double Width => Layout.Width * Scale;
    public double Height => Layout.Height * Scale;

    public static VoiceOverlayEffectiveConfiguration Resolve(
        VoiceOverlayPreset preset,
        VoiceOverlaySettings? overrides = null)
    {
        // An undefined enum value, such as an integer cast from storage, falls back to Full.
        if (!Enum.IsDefined(preset)) preset = VoiceOverlayPreset.Full;
        var settings = (overrides ?? new VoiceOverlaySettings()).Normalize();
        var layout = VoiceOverlayLayout.For(preset);
        var capabilities = VoiceOverlayCapabilities.For(preset);

        // A null setting keeps the layout default, and the capability check can still force the
        // feature off.
        var transcript = capabilities.SupportsTranscript &&
                         (settings.Transcript ?? layout.Text);
        var waveform = (capabilities.SupportsFullWaveform || capabilities.SupportsLevelIndicator) &&
                       (settings.Waveform ?? layout.Bars > 0);
        // Dropping the transcript in a vertical layout sets height to 120 before scaling, so Large
        // gives 120 × 1.15 = 138.
        var adjustedLayout = layout with
        {
            Text = transcript,
            Bars = waveform ? layout.Bars : 0,
            Height = transcript || layout.Horizontal ? layout.Height : 120
        };
        var scale = settings.Size switch
        {
            VoiceOverlaySize.Small => 0.85,
            VoiceOverlaySize.Large => 1.15,
            _ => 1
        };
        // Opacity is a percentage, so 80 becomes 0.8. Timer and Status are shown unless set.
        return new(
            preset,
            adjustedLayout,
            capabilities,
            scale,
            settings.Opacity / 100d,
            settings.Timer ?? true,
            settings.Status ?? true,
            settings.AutoHide,
            settings.LockPosition);
    }
}
