/*
 * Stores the voice overlay's screen position as a JSON file and maps each overlay preset to a
 * fixed layout and a set of features it can show. Load returns null on any read or parse failure,
 * or if a coordinate is not finite. Save writes a temporary file first and then moves it over the
 * real one. Any preset not listed explicitly gets the full layout and full capabilities.
 */
using FlameSending.Services;
using System.Text.Json;
using System.Windows;
namespace FlameSending.Voice;
public sealed class VoiceOverlayPositionStore
{
    public string FilePath { get; }
    public VoiceOverlayPositionStore(string? path = null) => FilePath = path ?? Path.Combine(Log.Folder, "Voice", "overlay-position.json");
    public VoiceOverlayPosition? Load() { try { var v = JsonSerializer.Deserialize<VoiceOverlayPosition>(File.ReadAllText(FilePath)); return v is not null && double.IsFinite(v.X) && double.IsFinite(v.Y) ? v : null; } catch { return null; } }
    /// <summary>
    /// The directory is created first because it may not exist yet. The move overwrites the target,
    /// so a write that fails partway leaves the previous file intact. Failures are logged rather
    /// than thrown.
    /// </summary>
    public void Save(VoiceOverlayPosition value) { try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(value)); File.Move(FilePath + ".tmp", FilePath, true); } catch (Exception ex) { Log.Error(ex); } }
    public void Reset() { if (File.Exists(FilePath)) File.Delete(FilePath); }
    /// <summary>
    /// Math.Max keeps each upper bound at or above the lower one, because Math.Clamp throws if max
    /// is less than min. For example, with a work area from 0 to 1920, a width of 280 and X = 1800,
    /// the bound is 1640, so X becomes 1640. An overlay wider than the work area is pinned to the
    /// left edge.
    /// </summary>
    public static Point Clamp(Point p, Size size, Rect work) => new(Math.Clamp(p.X, work.Left, Math.Max(work.Left, work.Right - size.Width)), Math.Clamp(p.Y, work.Top, Math.Max(work.Top, work.Bottom - size.Height)));
}
public sealed record VoiceOverlayLayout(double Width, double Height, bool Text, int Bars, bool Horizontal)
{
    /// <summary>
    /// The fields are width, height, whether text is shown, bar count and orientation. The fallback
    /// is the full layout of 280 by 270 with 30 bars.
    /// </summary>
    public static VoiceOverlayLayout For(VoiceOverlayPreset preset) => preset switch { VoiceOverlayPreset.Compact => new(260, 210, true, 20, false), VoiceOverlayPreset.Minimal => new(240, 58, false, 12, true), VoiceOverlayPreset.TextOnly => new(280, 310, true, 0, false), VoiceOverlayPreset.IndicatorOnly => new(164, 58, false, 5, true), _ => new(280, 270, true, 30, false) };
    public static string Name(VoiceOverlayPreset preset, bool ru) => preset switch { VoiceOverlayPreset.Compact => Services.LocalizationService.Current["Compact"], VoiceOverlayPreset.Minimal => Services.LocalizationService.Current["Minimal"], VoiceOverlayPreset.TextOnly => Services.LocalizationService.Current["Text only"], VoiceOverlayPreset.IndicatorOnly => Services.LocalizationService.Current["Indicator only"], _ => Services.LocalizationService.Current["Full"] };
}
public static class VoiceOverlayPresetLayout
{
    public static VoiceOverlayLayout Layout(this VoiceOverlayPreset preset) => VoiceOverlayLayout.For(preset);
}
public sealed record VoiceOverlaySettings
{
    public double Opacity { get; init; } = 100;
    public VoiceOverlaySize Size { get; init; } = VoiceOverlaySize.Medium;
    public bool AutoHide { get; init; } = true;
    public bool LockPosition { get; init; }
    public bool? Transcript { get; init; }
    public bool? Waveform { get; init; }
    public bool? Timer { get; init; }
    public bool? Status { get; init; }
    /// <summary>
    /// A NaN or infinite opacity becomes 100, and any other value is clamped to the range 40 to
    /// 100. A Size value outside the enum becomes Medium.
    /// </summary>
    public VoiceOverlaySettings Normalize() => this with { Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, 40, 100) : 100, Size = Enum.IsDefined(Size) ? Size : VoiceOverlaySize.Medium };
    public VoiceOverlaySettings ForNewPreset() => this with { Transcript = null, Waveform = null, Timer = null, Status = null };
}
/// <summary>
/// Timer and status are supported by every preset. Only IndicatorOnly supports the level indicator.
/// </summary>
public sealed record VoiceOverlayCapabilities(bool SupportsTranscript, bool SupportsFullWaveform, bool SupportsLevelIndicator, bool SupportsTimer = true, bool SupportsStatus = true)
{ public static VoiceOverlayCapabilities For(VoiceOverlayPreset preset) => preset switch { VoiceOverlayPreset.Minimal => new(false, true, false, true, true), VoiceOverlayPreset.IndicatorOnly => new(false, false, true, true, true), VoiceOverlayPreset.TextOnly => new(true, false, false, true, true), _ => new(true, true, false, true, true) }; }
