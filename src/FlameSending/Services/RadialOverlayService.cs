/*
 * Drives a radial phrase picker opened by holding a trigger gesture. The gesture reports begin,
 * release and cancel. A hold timer decides whether the overlay opens, and a 16 ms mouse timer
 * tracks which sector the pointer is over. Release delivers the chosen shortcut to the window that
 * was in front when the gesture began. Begin captures the foreground window, its focused child,
 * its process and the active profile, and later steps recheck them through Eligible, while a
 * generation counter bumped by Begin and Cancel voids any queued delivery. The define keeps this
 * file's calls to Log.Input, which is conditional on that symbol.
 */
#define IXLERA_RC_OFFLINE
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using FlameSending.Models;
using FlameSending.Views;
using FlameSending.Voice;

namespace FlameSending.Services;

public sealed class RadialOverlayService : IDisposable
{
    private struct CursorPoint { public int X, Y; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out CursorPoint p);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint h);
    private readonly Func<Configuration> configuration;
    private readonly Func<bool> allowed;
    private readonly Func<Shortcut, nint, Func<bool>, Task> deliver;
    private readonly Action<string> status;
    private readonly DispatcherTimer hold = new(), mouse = new() { Interval = TimeSpan.FromMilliseconds(16) }, testExpiry = new() { Interval = TimeSpan.FromSeconds(8) };
    private Profile profile;
    private nint target;
    private nint field;
    private uint targetProcess;
    private bool test;
    private bool open;
    private bool disposed;
    private RadialOverlaySettings settings = new();
    private bool escapeConsumed;
    private long generation;
    public RadialOverlayWindow Window { get; private set; }
    public bool IsPolling => mouse.IsEnabled;
    public Func<Point> Pointer { get; set; } = Cursor;
    public RadialGesture Gesture { get; } = new();
    private string diagnosticId = "none";
    public RadialOverlayService(Func<Configuration> config, Func<bool> canUse, Func<Shortcut, nint, Func<bool>, Task> insert, Action<string> showStatus, Func<string, bool> validTrigger = null)
    {
        configuration = config;
        allowed = canUse;
        deliver = insert;
        status = showStatus;
        Gesture.Trigger = () => configuration().Settings.RadialOverlay.Trigger;
        // The test flag lets a preview run no matter whether the overlay is enabled or allowed;
        // otherwise the overlay must be enabled and allowed, and its trigger must pass the
        // validator when one was given.
        Gesture.Allowed = () => test || (configuration().Settings.RadialOverlay.Enabled && allowed() && (validTrigger is null || validTrigger(configuration().Settings.RadialOverlay.Trigger)));
        Gesture.Begin = Begin;
        Gesture.Release = Release;
        Gesture.Cancelled = Cancel;
        // Stopping first makes the hold timer fire once. The overlay opens only if the gesture is
        // still pending and the captured target still qualifies.
        hold.Tick += (_, _) => { hold.Stop(); if (Gesture.Pending && Eligible()) Show(false); else Cancel(); };
        // Each tick updates the highlighted sector. If the window was closed some other way, or a
        // real gesture stops being pending or eligible, the whole overlay is cancelled.
        mouse.Tick += (_, _) => { if (test || (Gesture.Pending && Eligible())) { if (Window?.IsVisible != true) { Cancel(); return; } Window.Selection(Pointer()); } else Cancel(); };
        testExpiry.Tick += (_, _) => Cancel();
    }
    public bool Handle(uint key, bool up, bool injected)
    {
        if (disposed) return false;
        // Non-injected Escape aborts a pending, open or test overlay. Both its key-down and
        // the matching key-up are swallowed, so the focused app never sees half a key press.
        if (!injected && key == Native.VK_ESCAPE)
        {
            // While the flag is set, auto-repeat key-downs are swallowed as well; only the key-up
            // clears it.
            if (escapeConsumed) { if (up) escapeConsumed = false; return true; }
            if (!up && (Gesture.Pending || open || test)) { escapeConsumed = true; Gesture.Cancel(); Cancel(); return true; }
        }
        return Gesture.Handle(key, up, injected);
    }
    private void Begin()
    {
        // A real gesture is ignored during a test preview, so it cannot replace the preview's
        // profile and settings.
        if (test) return;
        using var _ = PipelineDiagnostics.Enter(diagnosticId = PipelineDiagnostics.NewId());
        Log.Input("Radial trigger accepted");
        // Bumping the generation voids any delivery queued by an earlier release.
        generation++;
        profile = Active();
        settings = configuration().Settings.RadialOverlay.Normalize();
        target = Native.GetForegroundWindow();
        field = VoiceTarget.FocusedWindow(target);
        Native.GetWindowThreadProcessId(target, out targetProcess);
        // A gesture on no window, or on this process's own window, is cancelled before the hold
        // timer starts.
        if (target == nint.Zero || targetProcess == (uint)Environment.ProcessId || !Eligible()) { Gesture.Cancel(); return; }
        hold.Interval = TimeSpan.FromMilliseconds(settings.HoldDelay);
        hold.Start();
    }
    private Profile Active() { var c = configuration(); return c.Profiles.FirstOrDefault(p => p.Id == c.ActiveProfileId); }
    /// <summary>
    /// The active profile must still be the one captured at Begin, so switching profiles
    /// mid-gesture disqualifies it.
    /// </summary>
    private bool Eligible() => !disposed && allowed() && configuration().Settings.RadialOverlay.Enabled && profile != null && Active()?.Id == profile.Id && SafeTarget();
    /// <summary>
    /// The target must still exist, still be in front, keep the same focused child and belong to
    /// the same process id.
    /// </summary>
    private bool SafeTarget() { return target != nint.Zero && IsWindow(target) && Native.GetForegroundWindow() == target && VoiceTarget.FocusedWindow(target) == field && Native.GetWindowThreadProcessId(target, out var pid) != 0 && pid == targetProcess; }
    private void Show(bool preview)
    {
        using var _ = PipelineDiagnostics.Enter(diagnosticId);
        Log.Input($"Radial overlay opening preview={preview}");
        if (profile == null) return;
        // The window is created once and then reused. SetCount runs before Open so the sector
        // count matches the normalized settings.
        Window ??= new RadialOverlayWindow();
        Window.SetCount(settings.Sectors);
        Window.Open(settings, profile, Pointer(), preview);
        open = true;
        mouse.Start();
        if (!preview) PipelineDiagnostics.Record(DiagnosticComponent.Radial, DiagnosticStage.OverlayOpen, DiagnosticOutcome.Pass);
    }
    private void Release()
    {
        hold.Stop();
        if (!open) { Cancel(); return; }
        var index = Window.Selection(Pointer());
        // A negative index means no sector is under the pointer; otherwise the index picks a slot
        // from the layout for the current sector count, and that slot is resolved to a shortcut.
        var chosen = profile != null && index >= 0 ? RadialOverlaySettings.Resolve(profile, RadialOverlaySettings.Slots(profile, settings.Sectors)[index]) : null;
        // These values are captured before the reset below clears test and open, because the
        // queued delivery runs later.
        var wasTest = test;
        var wasEligible = test || Eligible();
        var version = generation;
        var profileId = profile?.Id;
        var destination = target;
        mouse.Stop(); testExpiry.Stop();
        Window.Dismiss(true);
        open = false; test = false;
        if (wasTest) status(index >= 0 ? $"Radial test: sector {index + 1} — {chosen?.Name ?? "Unassigned"}" : "Radial test: cancelled");
        else if (wasEligible && chosen != null && chosen.Enabled && chosen.Text.Length > 0)
            Dispatcher.CurrentDispatcher.BeginInvoke(async () =>
            {
                using var trace = PipelineDiagnostics.Enter(diagnosticId);
                // Valid is checked once before delivery and is also passed to deliver, so it can
                // be checked again later.
                if (!Valid()) return;
                try { await deliver(chosen, destination, Valid); }
                catch (Exception ex) { Log.Error(ex); status("Input failed: clipboard busy or target has higher privileges. Try Keyboard Input."); }
            });
        // Any Begin or Cancel after release makes this false. For example, if version 5 was
        // captured and a Cancel raises the generation to 6, the delivery is skipped. It is also
        // false if the profile changed or the shortcut was edited, disabled or emptied.
        bool Valid() => version == generation && !disposed && Eligible() && Active()?.Id == profileId && RadialOverlaySettings.Resolve(profile, chosen.Id) == chosen && chosen.Enabled && chosen.Text.Length > 0;
    }
    public void Test()
    {
        // Any gesture or preview already running is cleared before the test opens.
        Cancel();
        profile = Active();
        settings = configuration().Settings.RadialOverlay.Normalize();
        test = true;
        Show(true);
        testExpiry.Start();
    }
    public void Cancel()
    {
        // Raising the generation here makes Valid fail for any pending delivery.
        generation++;
        hold.Stop(); mouse.Stop(); testExpiry.Stop();
        Window?.Dismiss(false);
        open = false; test = false;
    }
    public void SettingsChanged()
    {
        // Cancel does not touch the gesture, so the gesture is cancelled here separately.
        Gesture.Cancel();
        Cancel();
    }
    public void Dispose()
    {
        if (disposed) return;
        // The flag is set first, so Handle and Eligible refuse work while teardown runs.
        disposed = true;
        Gesture.Reset();
        Cancel();
        Window?.Close();
        Window = null;
    }
    public static Point Cursor()
    {
        GetCursorPos(out var p);
        return new Point(p.X, p.Y);
    }
}
