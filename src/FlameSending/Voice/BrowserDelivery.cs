/*
 * Pastes dictated text into a saved target window. It puts the text on the clipboard, brings the
 * window to the foreground, waits for modifier keys to be released, then synthesizes Ctrl+V with
 * SendInput. InsertAsync wraps the real Win32 calls in a BrowserPastePlatform, and RunAsync sees
 * the system only through those delegates. Each run fills a BrowserDeliveryAttempt, which is
 * appended as one JSON line to a diagnostic file. On failure, the reason and fallback are
 * recorded. Success only means all four key events were accepted, not that the page took the text.
 */
using System.IO;
using System.Text.Json;
using FlameSending.Services;
using static FlameSending.Services.Native;

namespace FlameSending.Voice;

public static class BrowserDelivery
{
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsIconic")]
    static extern bool IsIconic(IntPtr window);
    public static string DiagnosticPath => Path.Combine(Log.Folder, "Voice", "browser-delivery-test.jsonl");
    public static async Task<bool> InsertAsync(string text, VoiceTarget target, Func<bool> permitted)
    {
        var attempt = new BrowserDeliveryAttempt { SavedHwnd = target.Window.ToInt64(), ProcessName = target.ProcessName };
        // Activation restores the window first if it is minimized, then asks for it to be
        // foreground.
        var platform = new BrowserPastePlatform(target.WindowAlive, GetForegroundWindow,
            () => { if (IsIconic(target.Window)) ShowWindow(target.Window, 9); return SetForegroundWindow(target.Window); },
            () => System.Windows.Clipboard.SetText(text, System.Windows.TextDataFormat.UnicodeText),
            () => GetAsyncKeyState(0x10) >= 0 && GetAsyncKeyState(0x11) >= 0 && GetAsyncKeyState(0x12) >= 0 &&
                GetAsyncKeyState(0x5B) >= 0 && GetAsyncKeyState(0x5C) >= 0,
            () =>
            {
                // Ctrl down, V down, V up, Ctrl up.
                var inputs = new[] { Key(0x11, false), Key(0x56, false), Key(0x56, true), Key(0x11, true) };
                var accepted = SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<INPUT>());
                // The error code is read only when fewer than all four events were accepted.
                return (accepted, accepted == inputs.Length ? 0 : System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }, Task.Delay);
        try { return await RunAsync(target.Window, permitted, platform, attempt); }
        finally { WriteDiagnostic(attempt); }
    }
    public static async Task<bool> RunAsync(IntPtr target, Func<bool> permitted, BrowserPastePlatform os, BrowserDeliveryAttempt attempt)
    {
        bool Fail(string reason)
        {
            attempt.Reason = reason;
            attempt.Fallback = "clipboard-notification";
            return false;
        }
        try
        {
            attempt.ForegroundBefore = os.Foreground().ToInt64();
            // The clipboard is set before any check, so the text is still available for manual
            // paste on every failure path.
            os.Clipboard();
            if (!permitted()) return Fail("auto-insert-disabled-or-operation-cancelled");
            if (!os.Alive()) return Fail("original-window-closed-or-process-changed");
            attempt.ActivationAttempted = true;
            attempt.ActivationResult = os.Activate();
            // Polls up to 12 × 25 ms ≈ 300 ms for activation. It aborts if the window dies or
            // permission is withdrawn.
            for (var i = 0; i < 12 && os.Foreground() != target; i++)
            {
                if (!os.Alive() || !permitted()) return Fail("target-lost-during-activation");
                await os.Delay(25);
            }
            attempt.ForegroundAfter = os.Foreground().ToInt64();
            if (os.Foreground() != target) return Fail("activation-did-not-reach-original-window");
            await os.Delay(100);
            // Waits up to another ~300 ms for modifier keys to be released; a held key would
            // combine with the synthesized Ctrl+V.
            for (var i = 0; i < 12 && !os.ModifiersReleased(); i++) await os.Delay(25);
            // Rechecks permission, window and focus right before sending, since the waits may have
            // let them change.
            if (!permitted() || !os.Alive() || os.Foreground() != target) return Fail("target-lost-before-sendinput");
            if (!os.ModifiersReleased()) return Fail("physical-modifiers-still-held");
            attempt.SendInputCalled = true;
            var sent = os.Paste();
            attempt.AcceptedEvents = sent.Accepted;
            attempt.Win32Error = sent.Error;
            // A partial count fails without resending, since some events may already have been
            // delivered.
            if (sent.Accepted != 4) return Fail("sendinput-partial-or-blocked-no-retry");
            attempt.Reason = "four-events-dispatched-page-acceptance-not-observable";
            return true;
        }
        catch (Exception ex) { return Fail("exception-" + ex.GetType().Name); }
        finally { attempt.ForegroundAfter = os.Foreground().ToInt64(); }
    }
    static void WriteDiagnostic(BrowserDeliveryAttempt attempt)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DiagnosticPath)!);
            // When the file passes 2,000,000 bytes, it becomes the single ".previous" copy,
            // replacing any older one.
            if (File.Exists(DiagnosticPath) && new FileInfo(DiagnosticPath).Length > 2_000_000) File.Move(DiagnosticPath, DiagnosticPath + ".previous", true);
            File.AppendAllText(DiagnosticPath, JsonSerializer.Serialize(attempt) + Environment.NewLine);
        }
        catch { }
    }
}
public sealed class BrowserDeliveryAttempt
{
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public string Path { get; set; } = "chromium-hwnd-clipboard-sendinput";
    public string ProcessName { get; set; } = "";
    public long SavedHwnd { get; set; }
    public long ForegroundBefore { get; set; }
    public bool ActivationAttempted { get; set; }
    public bool ActivationResult { get; set; }
    public long ForegroundAfter { get; set; }
    public bool SendInputCalled { get; set; }
    public uint AcceptedEvents { get; set; }
    public int Win32Error { get; set; }
    public string Fallback { get; set; } = "none";
    public string Reason { get; set; } = "";
}
/// <summary>
/// Each member stands in for one system action used by RunAsync. Paste returns the accepted event
/// count and an error code.
/// </summary>
public sealed record BrowserPastePlatform(Func<bool> Alive, Func<IntPtr> Foreground, Func<bool> Activate, Action Clipboard,
    Func<bool> ModifiersReleased, Func<(uint Accepted, int Error)> Paste, Func<int, Task> Delay);
