/*
 * Captures the one text field that dictated text will go into, and later rechecks that it is still
 * the same editable field in the foreground. Capture tries a Chromium browser window first, then a
 * focused native Edit or RichEdit child, then the focused UI Automation Edit element. It rejects
 * the own process, terminals, and password, disabled or read-only fields. A target stores the
 * owner's process id and start time, the focused child handle and, for UIA, the element runtime
 * id, which FastSafe, IsSafe and VerifyAsync compare against live state.
 */
#define IXLERA_RC_OFFLINE
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using Proc=System.Diagnostics.Process;
using FlameSending.Services;
namespace FlameSending.Voice;

/// <summary>Exactly one editable target validated by native HWND/thread/process/class data and UIA. Parent chains are never used as editable sessions.</summary>
public sealed class VoiceTarget
{
    /// <summary>
    /// Shared single-flight flag, set to 1 while a background UIA query from CaptureAsync or
    /// VerifyAsync runs. It is reset only in that task's finally block, not when the wait times
    /// out.
    /// </summary>
    static int automationProbe;
    readonly uint process;
    /// <summary>
    /// Owner start time in UTC ticks; with the pid it tells a reused process id apart from the
    /// original process.
    /// </summary>
    readonly long processStarted;
    /// <summary>
    /// Focused child handle at capture, zero for browser targets; FastSafe requires the current
    /// focus handle to still equal it.
    /// </summary>
    readonly IntPtr nativeField;
    readonly int[] field;
    readonly bool nativeEdit;
    /// <summary>
    /// Set true only by Observe or Invalidate and never cleared.
    /// </summary>
    volatile bool invalidated;
    public IntPtr Window { get; }
    public bool Browser { get; private init; }
    public string ProcessName { get; private init; } = "";
    public string Kind => Browser ? "Chromium HWND" : nativeEdit ? "Native edit" : "UI Automation edit";
    VoiceTarget(IntPtr window, uint pid, long started, IntPtr nativeField, int[] field, bool nativeEdit)
    {
        Window = window; process = pid; processStarted = started; this.nativeField = nativeField; this.field = field; this.nativeEdit = nativeEdit;
    }
    /// <summary>
    /// Never throws: every rejection and any exception is logged through Probe with a reason and
    /// returns null.
    /// </summary>
    public static VoiceTarget Capture(IntPtr window)
    {
        if (CaptureBrowser(window) is { } browser) return browser;
        try
        {
            if (window == 0) { Probe("missing-window"); return null; }
            if (Native.GetForegroundWindow() != window) { Probe("foreground-changed"); return null; }
            Native.GetWindowThreadProcessId(window, out var pid);
            if (pid == (uint)Environment.ProcessId) { Probe("own-window"); return null; }
            using var owner = Proc.GetProcessById((int)pid);
            if (IsTerminal(owner.ProcessName)) { Probe("terminal-window"); return null; }
            var focus = FocusedWindow(window);
            // A focused Win32 edit control is accepted without UIA, because its handle alone
            // identifies the field, so the runtime id stays empty.
            if (IsEditableNative(focus))
            {
                Probe("native-field-captured");
                return new(window, pid, owner.StartTime.ToUniversalTime().Ticks, focus, Array.Empty<int>(), true);
            }
            var element = AutomationElement.FocusedElement;
            if (!Editable(element, pid)) return null;
            // The UIA query can be slow, so the foreground window and focus are read again;
            // otherwise the runtime id could belong to a field the user has already left.
            if (Native.GetForegroundWindow() != window || FocusedWindow(window) != focus)
            {
                Probe("foreground-or-focus-changed");
                return null;
            }
            Probe("uia-field-captured");
            return new(window, pid, owner.StartTime.ToUniversalTime().Ticks, focus, element.GetRuntimeId(), false);
        }
        catch(Exception exception)
        {
            Probe("exception", exception);
            return null;
        }
    }
    /// <summary>
    /// Runs Capture off the calling thread for at most one second. After a timeout the task keeps
    /// running and holds automationProbe, so later calls log probe-busy until it finishes.
    /// </summary>
    public static async Task<VoiceTarget> CaptureAsync(IntPtr window)
    {
        if (CaptureBrowser(window) is { } browser) return browser;
        if (Interlocked.CompareExchange(ref automationProbe, 1, 0) != 0) { Probe("probe-busy"); return null; }
        var probe = Task.Run(() => { try { return Capture(window); } finally { Interlocked.Exchange(ref automationProbe, 0); } });
        try { return await probe.WaitAsync(TimeSpan.FromSeconds(1)); }
        catch(Exception exception) { Probe(exception is TimeoutException ? "probe-timeout" : "probe-exception", exception); return null; }
    }
    static VoiceTarget CaptureBrowser(IntPtr window)
    {
        try
        {
            if (window == 0 || Native.GetForegroundWindow() != window) return null;
            Native.GetWindowThreadProcessId(window, out var pid);
            using var owner = Proc.GetProcessById((int)pid);
            // Browsers are accepted on process name alone, with no focused field or runtime id;
            // later checks cover only window and process identity.
            return IsChromium(owner.ProcessName) ? new(window, pid, owner.StartTime.ToUniversalTime().Ticks, 0, Array.Empty<int>(), false) { Browser = true, ProcessName = owner.ProcessName } : null;
        }
        catch { return null; }
    }
    public bool WindowAlive()
    {
        try
        {
            if (!IsWindow(Window)) return false;
            Native.GetWindowThreadProcessId(Window, out var pid);
            using var owner = Proc.GetProcessById((int)pid);
            // A pid reused by a new process has a different start time, so the comparison fails.
            return pid == process && owner.StartTime.ToUniversalTime().Ticks == processStarted;
        }
        catch { return false; }
    }
    public static bool IsChromium(string name) => new[] { "chrome", "msedge", "brave", "chromium", "vivaldi", "opera" }.Contains(name, StringComparer.OrdinalIgnoreCase);
    static bool Editable(AutomationElement e, uint pid)
    {
        if (e == null) { Probe("uia-no-focused-element"); return false; }
        if (e.Current.ProcessId != pid) { Probe("uia-process-mismatch"); return false; }
        if (e.Current.IsPassword) { Probe("uia-password-field"); return false; }
        if (!e.Current.HasKeyboardFocus) { Probe("uia-field-unfocused"); return false; }
        if (!e.Current.IsEnabled) { Probe("uia-field-disabled"); return false; }
        if (e.Current.ControlType != ControlType.Edit) { Probe("uia-control-type-rejected", controlType: e.Current.ControlType.Id); return false; }
        // A missing ValuePattern counts as editable, and only a pattern reporting IsReadOnly
        // rejects. For example, an Edit whose ValuePattern has IsReadOnly true returns false.
        var editable = !e.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) || !((ValuePattern)pattern).Current.IsReadOnly;
        if (!editable) Probe("uia-field-readonly");
        return editable;
    }
    /// <summary>
    /// Calls are compiled only while IXLERA_RC_OFFLINE is defined, as it is at the top of this
    /// file; without it every probe call, including its arguments, disappears.
    /// </summary>
    [System.Diagnostics.Conditional("IXLERA_RC_OFFLINE")]
    static void Probe(string reason, Exception error = null, int controlType = 0) =>
        Log.Input($"Voice target probe reason={reason} controlType={controlType} exceptionType={error?.GetType().Name ?? "none"} hresult={error?.HResult ?? 0}");
    public static bool IsTerminal(string name) => new[] { "powershell", "pwsh", "cmd", "WindowsTerminal", "conhost", "OpenConsole", "wsl", "mintty" }.Contains(name, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty expected runtime id never matches, so native and browser targets, which store none,
    /// cannot pass.
    /// </summary>
    public static bool SameField(IntPtr expectedWindow, uint expectedProcess, int[] expectedField, IntPtr window, uint pid, int[] currentField) =>
        expectedWindow != 0 && expectedWindow == window && expectedProcess == pid && expectedField.Length != 0 && expectedField.SequenceEqual(currentField);
    /// <summary>
    /// Checks process and focus identity first. Then it checks either the native control's class
    /// and style, or the focused UIA element against the stored runtime id.
    /// </summary>
    public bool IsSafe()
    {
        if (Browser) return FastSafe();
        if (!FastSafe()) return false;
        if (nativeEdit) return IsEditableNative(nativeField);
        try
        {
            var e = AutomationElement.FocusedElement;
            return Editable(e, process) && field.SequenceEqual(e.GetRuntimeId());
        }
        catch { return false; }
    }
    /// <summary>
    /// Gives the same answer as IsSafe, but the UIA query runs under the shared flag with a
    /// one-second limit. A busy flag, a timeout or a failure all yield false.
    /// </summary>
    public async Task<bool> VerifyAsync()
    {
        if (Browser) return FastSafe();
        if (!FastSafe()) return false;
        if (nativeEdit) return IsEditableNative(nativeField);
        if (Interlocked.CompareExchange(ref automationProbe, 1, 0) != 0) return false;
        var probe = Task.Run(() => { try { return IsSafe(); } finally { Interlocked.Exchange(ref automationProbe, 0); } });
        try { return await probe.WaitAsync(TimeSpan.FromSeconds(1)); }
        catch { return false; }
    }
    public bool FastSafe()
    {
        // Browser targets skip the invalidated flag and the focus-handle comparison, so Observe
        // and Invalidate do not change their result.
        if (Browser) return WindowAlive() && Native.GetForegroundWindow() == Window;
        if (invalidated || !IsWindow(Window) || Native.GetForegroundWindow() != Window || FocusedWindow(Window) != nativeField) return false;
        try
        {
            Native.GetWindowThreadProcessId(Window, out var pid);
            using var owner = Proc.GetProcessById((int)pid);
            return pid == process && owner.StartTime.ToUniversalTime().Ticks == processStarted && (!nativeEdit || IsEditableNative(nativeField));
        }
        catch { return false; }
    }
    /// <summary>
    /// One failed FastSafe, such as after a window switch, keeps a non-browser target rejected even
    /// if focus returns.
    /// </summary>
    public void Observe() { if (!FastSafe()) invalidated = true; }
    public void Invalidate() { invalidated = true; }
    public static IntPtr FocusedWindow(IntPtr window)
    {
        var thread = Native.GetWindowThreadProcessId(window, out _);
        // GetGUIThreadInfo needs Size set to the structure's byte size, and a failed call yields
        // zero.
        var info = new GUIThreadInfo { Size = Marshal.SizeOf<GUIThreadInfo>() };
        return GetGUIThreadInfo(thread, ref info) ? info.Focus : 0;
    }
    public static bool IsEditableClass(string name, long style) =>
        (name.Equals("Edit", StringComparison.OrdinalIgnoreCase) || name.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase)) && (style & 0x820) == 0;
    static bool IsEditableNative(IntPtr handle)
    {
        if (handle == 0 || !IsWindowEnabled(handle)) return false;
        var name = new StringBuilder(128); GetClassName(handle, name, name.Capacity);
        // Index -16 reads the window's style value, which is passed on as the style to test.
        return IsEditableClass(name.ToString(), GetWindowLongPtr(handle, -16).ToInt64());
    }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct GUIThreadInfo { public int Size; public uint Flags; public IntPtr Active, Focus, Capture, MenuOwner, MoveSize, Caret; public RECT CaretRect; }
    [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GUIThreadInfo info);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder text, int count);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr h, int index);
}
