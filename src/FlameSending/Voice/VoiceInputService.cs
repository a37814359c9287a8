/*
 * Runs one hotkey-driven dictation cycle. A first press starts microphone capture and, for some
 * modes, a live preview. A second press, or the audio ending, stops capture, waits for the model,
 * recognizes and post-processes the text, then tries to insert it into the window that was in
 * front at the press. If insertion is refused, the overlay shows a clipboard fallback instead.
 * Background model loading is tagged with a generation counter, so only the newest settings update
 * the status. Window-event hooks and a 150 ms timer invalidate the target when focus moves during
 * a press, and Cleanup resets all per-press state back to Idle.
 */
#define IXLERA_RC_OFFLINE
using System.Diagnostics;
using System.Runtime.InteropServices;
using FlameSending.Models;
using FlameSending.Services;
using System.Windows;
using TextRange = System.Windows.Documents.TextRange;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Application = System.Windows.Application;
using Forms = System.Windows.Forms;
using InputLanguageManager = System.Windows.Input.InputLanguageManager;
using Threading = System.Windows.Threading;

namespace FlameSending.Voice;

public sealed class VoiceInputService : IDisposable
{
    private readonly Func<Configuration> configuration;
    private readonly Func<bool> running;
    private readonly TextInjectionService injection;
    /// <summary>
    /// Captured from Application.Current when the field is initialized, so the service must be
    /// created after the WPF application exists; hotkey presses, audio end and preview results are
    /// all marshalled here.
    /// </summary>
    private readonly Threading::Dispatcher dispatcher = Application.Current.Dispatcher;
    private readonly VoiceOverlay overlay = new();
    /// <summary>
    /// Runs only between observer.Start in Toggle and observer.Stop in StopAsync or Cleanup,
    /// polling whether the press's target window is still in front.
    /// </summary>
    private readonly Threading::DispatcherTimer observer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private AudioCaptureService? audio;
    private VoicePreviewSession? preview;
    private Action<float>? previewLevel;
    /// <summary>
    /// Stays a completed task when no preview runs; StopAsync awaits it before recognition so
    /// preview inference has finished first.
    /// </summary>
    private Task previewWork = Task.CompletedTask;
    /// <summary>
    /// Token returned by overlay.Listening and passed back on every live or source update, so the
    /// overlay can match updates to the press that produced them.
    /// </summary>
    private long overlaySession;
    private DiagnosticStage diagnosticStage;
    private string diagnosticSession = "none";
    private bool sourcePreview;
    private VoiceTarget? target;
    /// <summary>
    /// Compared by reference in ReceiveTargetAsync, so a capture finishing after its press was
    /// cancelled or replaced is ignored.
    /// </summary>
    private Task<VoiceTarget?>? targetCapture;
    /// <summary>
    /// Latest PrepareAsync task; SuspendModelAsync, RepairRuntimeAsync and StopAsync await it so
    /// they never race a background load.
    /// </summary>
    private Task preparation = Task.CompletedTask;
    /// <summary>
    /// Window handle handed to Toggle by the hotkey and reset to zero by Cleanup; any foreground
    /// window other than this one invalidates the press.
    /// </summary>
    private nint initialWindow;
    /// <summary>
    /// Sticky for the rest of a press: set by the timer or the hook callback, and cleared only when
    /// Toggle starts a new press.
    /// </summary>
    private bool targetInvalidated;
    /// <summary>
    /// Prevents overlapping VerifyAsync calls, since the async tick can fire again while a
    /// verification is still awaiting; StopAsync waits for it to clear.
    /// </summary>
    private bool observing;
    private CancellationTokenSource? operation;
    private CancellationTokenSource? preload;
    private bool disposed;
    /// <summary>
    /// Incremented by every QueuePreload; PrepareAsync compares its captured value against it to
    /// decide whether its outcome still applies.
    /// </summary>
    private long settingsGeneration;
    private nint foregroundHook, focusHook;
    /// <summary>
    /// Kept in a field so the delegate handed to SetWinEventHook stays referenced for the service's
    /// lifetime and cannot be collected while native code still calls it.
    /// </summary>
    private readonly WinEventProc focusCallback;

    public VoiceRuntimeRecovery Runtime { get; }
    public bool RuntimeFailureActive { get; private set; }
    /// <summary>
    /// Shows repair while a repair runs, when a reboot is pending, or after a preload failure whose
    /// probe says repair is required.
    /// </summary>
    public bool RuntimeRepairVisible =>
        Runtime.Repairing || Runtime.RebootRequired || (RuntimeFailureActive && Runtime.Probe.RepairRequired);
    public VoiceSettings Settings { get; private set; } = VoiceSettings.Load();
    public VoiceState State { get; private set; }
    public VoiceLatency? Latency { get; private set; }
    public double? LiveTranscriptLagSeconds => preview?.LiveLagSeconds;
    public bool TestingMicrophone { get; set; }
    public bool CapturingHotkey { get; set; }
    public bool ManagingModels { get; set; }
    public bool Busy => State != VoiceState.Idle;
    public bool Russian => LocalizationService.Current.Language == "ru";
    public bool VocabularyUnavailable { get; private set; }
    public string ModelStatus { get; private set; } = "—";
    /// <summary>
    /// Checks run in order and the first failing one wins. With voice enabled, running, insert
    /// access and no hotkey conflict, the result is the state name, e.g. "Idle".
    /// </summary>
    public string Availability => !Settings.Enabled ? "Voice OFF" : !running()
        ? LocalizationService.Current["Paused"] : !AccountService.Current.CanInsert
        ? LocalizationService.Current["Active account access required"] : VoiceHotkey.Conflicts(Settings.Hotkey, configuration(), false)
        ? LocalizationService.Current["Hotkey conflict"] : State.ToString();

    public string Text(string en, string ru) => LocalizationService.Current.Translate(en, ru);
    public ModelManager Models { get; } = new();
    public VoiceHotkey Hotkey { get; } = new();
    public SpeechEngine Engine { get; } = new();

    public VoiceInputService(Func<Configuration> configuration, Func<bool> running,
        TextInjectionService injection, VoiceRuntimeRecovery? runtime = null)
    {
        Runtime = runtime ?? new VoiceRuntimeRecovery();
        this.configuration = configuration;
        this.running = running;
        this.injection = injection;
        overlay.PresetProvider = () => Settings.OverlayPreset;
        overlay.AppearanceProvider = () => Settings.OverlayAppearance;
        overlay.UserHidden += () => preview?.Stop();
        Hotkey.GetKey = () => Settings.Hotkey;
        Hotkey.AllowTypingKeys = () => Settings.AllowTypingKey;
        // Recording is deliberately not excluded, so the second press can reach Toggle and stop;
        // only Processing blocks the hotkey.
        Hotkey.Allowed = () => !disposed && !Runtime.Repairing && !CapturingHotkey && !ManagingModels && !TestingMicrophone
            && State != VoiceState.Processing && Settings.Enabled && running()
            && AccountService.Current.CanInsert && !VoiceHotkey.Conflicts(Settings.Hotkey, configuration(), false);
        // Toggle runs through the dispatcher so it and the state fields it changes are only
        // touched on the UI thread.
        Hotkey.Pressed = window => dispatcher.BeginInvoke(() => Toggle(window));
        observer.Tick += async (_, _) =>
        {
            // Losing any precondition mid-press aborts the whole press.
            if (!running() || !Settings.Enabled || !AccountService.Current.CanInsert) { Cancel(); return; }
            // Browser targets skip both the foreground check and verification.
            if (target?.Browser == true) return;
            if (Native.GetForegroundWindow() != initialWindow)
            {
                targetInvalidated = true;
                target?.Invalidate();
            }
            // The target may still be null while VoiceTarget.CaptureAsync is pending; verification
            // starts only once ReceiveTargetAsync has stored it.
            if (target is not null && !observing)
            {
                observing = true;
                try { if (!await target.VerifyAsync()) { targetInvalidated = true; target?.Invalidate(); } }
                finally { observing = false; }
            }
        };
        // Ignored when idle, for browser targets or for a zero window handle.
        focusCallback = (_, evt, window, _, _, _, _) =>
        {
            if (!Busy || target?.Browser == true || window == IntPtr.Zero) return;
            // An event from the foregroundHook registration counts only when it names a window
            // other than initialWindow. Any event from the focusHook registration invalidates a
            // captured non-browser target.
            if ((evt == 0x0003 && window != initialWindow)
                || (evt == 0x8005 && target is not null && !target.Browser)) { targetInvalidated = true; target?.Invalidate(); }
        };
        // Process and thread are zero, so events from all processes and threads are delivered; the
        // handles are released in Dispose.
        foregroundHook = SetWinEventHook(0x0003, 0x0003, 0, focusCallback, 0, 0, 0);
        focusHook = SetWinEventHook(0x8005, 0x8005, 0, focusCallback, 0, 0, 0);
        // The model starts loading at construction, so the first press usually finds the engine
        // ready.
        QueuePreload();
    }

    /// <summary>
    /// Validation and both conflict checks throw before anything changes. An active press is
    /// cancelled, and the settings are saved before they replace Settings and restart the preload.
    /// </summary>
    public void Apply(VoiceSettings value)
    {
        value.Validate();
        if (VoiceHotkey.Conflicts(value.Hotkey, configuration(), false)) throw new InvalidOperationException("conflict");
        // A hotkey that parses as a typing key is accepted only when the settings explicitly allow
        // typing keys.
        if (VoiceHotkey.TryParse(value.Hotkey, out var parsed) && parsed.TypingKey && !value.AllowTypingKey)
            throw new InvalidOperationException("typing-key");
        Cancel();
        value.Save();
        Settings = value;
        QueuePreload();
    }

    public void SetOverlayPreset(VoiceOverlayPreset preset)
    {
        // Re-selecting the current preset keeps the appearance; switching presets resets it via
        // ForNewPreset.
        var updated = Settings with
        {
            OverlayPreset = preset,
            OverlayAppearance = preset == Settings.OverlayPreset
                ? Settings.OverlayAppearance
                : Settings.OverlayAppearance.ForNewPreset()
        };
        updated.Save();
        Settings = updated;
    }

    public void SetOverlayAppearance(VoiceOverlaySettings appearance)
    {
        var updated = Settings with { OverlayAppearance = appearance.Normalize() };
        updated.Save();
        Settings = updated;
    }

    public void ResetOverlayPosition() => overlay.ResetPosition();
    public bool HasHotkeyConflict(string value) => VoiceHotkey.Conflicts(value, configuration(), false);

    /// <summary>
    /// Preload is cancelled, then awaited, because PrepareAsync swallows the cancellation, before
    /// unloading, so an in-flight load cannot finish after the unload.
    /// </summary>
    public async Task SuspendModelAsync()
    {
        preload?.Cancel();
        await preparation;
        await Engine.UnloadAsync();
    }

    public void QueuePreload()
    {
        // Clearing the failure flag hides the repair prompt until this new attempt fails again.
        RuntimeFailureActive = false;
        preload?.Cancel();
        preload?.Dispose();
        preload = new CancellationTokenSource();
        // The previous preload is cancelled, and its generation no longer matches, so a late
        // result from it cannot overwrite the status.
        var generation = ++settingsGeneration;
        preparation = PrepareAsync(generation, preload.Token);
    }

    private async Task PrepareAsync(long generation, CancellationToken ct)
    {
        try
        {
            // With voice disabled the engine is unloaded and the status shows "Voice OFF" instead
            // of loading.
            if (!Settings.Enabled)
            {
                await Engine.UnloadAsync();
                DiagnoseUnavailable(false);
                ModelStatus = Text("Voice OFF", "Voice OFF");
                return;
            }
            var path = Models.PathFor(VoiceModel.Get(Settings.Model));
            // A missing model file is reported as a status, not an exception, and no load is
            // attempted.
            if (!File.Exists(path))
            {
                DiagnoseUnavailable(true);
                ModelStatus = LocalizationService.Current["Selected model missing — download it or select an installed model"];
                return;
            }
            ModelStatus = LocalizationService.Current["Loading…"];
            await Engine.PreloadAsync(path, Settings.Acceleration, ct);
            // Marks ready only if no newer QueuePreload happened while this load was awaited.
            if (generation == settingsGeneration)
            {
                Runtime.MarkWorkerReady();
                ModelStatus = LocalizationService.Current["Ready"];
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (generation != settingsGeneration) return;
            // An InvalidOperationException with message "model" means a damaged model file, which
            // is reported separately from runtime failures.
            if (exception is InvalidOperationException { Message: "model" })
            {
                ModelStatus = LocalizationService.Current["Model damaged — download it again"];
                return;
            }
            // The generation is checked again after the probe because another QueuePreload may
            // have run during this await.
            await Runtime.InspectFailureAsync();
            if (generation != settingsGeneration) return;
            RuntimeFailureActive = Runtime.Probe.RepairRequired;
            ModelStatus = RuntimeFailureActive ? RuntimeMessage
                : LocalizationService.Current["Model/engine unavailable — repair or choose CPU"];
        }
    }

    /// <summary>
    /// Precedence: pending reboot, then an active repair, then the last repair outcome, then the
    /// generic requirement message.
    /// </summary>
    public string RuntimeMessage => Runtime.RebootRequired ? LocalizationService.Current["Restart Windows to complete Microsoft Visual C++ setup."]
        : Runtime.Repairing ? LocalizationService.Current["Installing Microsoft Visual C++…"]
        : Runtime.LastResult.Outcome == Shared.RuntimeRepairOutcome.Cancelled
            ? LocalizationService.Current["Setup cancelled. Choose Repair to retry."]
        : Runtime.LastResult.Outcome is Shared.RuntimeRepairOutcome.DownloadFailed or Shared.RuntimeRepairOutcome.VerificationFailed
            ? LocalizationService.Current["Microsoft Visual C++ repair failed. Retry or copy diagnostics."]
            : LocalizationService.Current["Microsoft Visual C++ is required for Voice Input."];

    public async Task RepairRuntimeAsync()
    {
        // Repair runs only after a failed preload flagged repair, with nothing else busy and
        // repair possible.
        if (disposed || Busy || ManagingModels || Runtime.Repairing || !RuntimeFailureActive || !Runtime.CanRepair) return;
        // Setting ManagingModels makes Hotkey.Allowed refuse presses for the whole repair.
        ManagingModels = true;
        try
        {
            // The model is unloaded before repair so the engine is not holding the runtime being
            // reinstalled.
            await SuspendModelAsync();
            var result = await Runtime.RepairAsync();
            // Dispose may run during the repair; nothing more is touched then.
            if (disposed)
                return;
            if (result.Usable)
            {
                // After a usable repair a fresh preload runs and is awaited, so ManagingModels
                // stays set until loading settles.
                QueuePreload();
                await preparation;
            }
            else
            {
                ModelStatus = RuntimeMessage;
            }
        }
        finally
        {
            // Cleared in finally, so a throwing repair does not leave hotkeys blocked.
            ManagingModels = false;
        }
    }

    /// <summary>
    /// Calls to this method are compiled in only where IXLERA_RC_OFFLINE is defined. This file
    /// defines it at the top.
    /// </summary>
    [Conditional("IXLERA_RC_OFFLINE")]
    private void DiagnoseUnavailable(bool enabled)
    {
        Engine.DiagnoseUnavailable(Models.PathFor(VoiceModel.Get(Settings.Model)), Settings.Acceleration, enabled);
    }

    /// <summary>
    /// Runs on the dispatcher. While recording it stops; from Idle it starts a press only if
    /// running, enabled, access granted and the model file exists.
    /// </summary>
    private void Toggle(IntPtr window)
    {
        if (disposed) return;
        if (State == VoiceState.Recording) { _ = StopAsync(); return; }
        if (State != VoiceState.Idle || !running() || !Settings.Enabled
            || !AccountService.Current.CanInsert) return;
        if (!File.Exists(Models.PathFor(VoiceModel.Get(Settings.Model))))
        { overlay.Status(LocalizationService.Current["Download a model in Voice Input first."], true); return; }

        // A new diagnostic id is created for each press; the trace scope ends with this method, so
        // later stages re-enter using diagnosticSession.
        using var trace = PipelineDiagnostics.Enter(diagnosticSession = PipelineDiagnostics.NewId());
        diagnosticStage = DiagnosticStage.RecordingStart;
        PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage, DiagnosticOutcome.Started);
        initialWindow = window;
        target = null;
        targetInvalidated = false;
        // State flips to Recording before any capture starts, so a quick second press reaches
        // StopAsync instead of starting again.
        State = VoiceState.Recording;
        operation = new CancellationTokenSource();
        Log.Input($"Voice recording START targetPresent={window != IntPtr.Zero} running={running()} access={AccountService.Current.CanInsert}");
        InputPrivilegeDiagnostics.Record(window);
        overlay.ResetPreview();
        // Target capture starts in the background and is not awaited here, so recording begins
        // immediately.
        targetCapture = VoiceTarget.CaptureAsync(window);
        try
        {
            var session = new VoicePreviewSession();
            preview = session;
            sourcePreview = VoicePreviewSession.EnabledFor(Settings.Mode);
            audio = new AudioCaptureService();
            // The local reference lets the Ended handler ignore events from a capture that Cleanup
            // has since replaced.
            var recording = audio;
            if (sourcePreview)
            {
                // Preview receives the byte count recorded so far with each level sample.
                previewLevel = level => session.ReportAudio(recording.RecordedBytes, level);
                audio.Level += previewLevel;
            }
            audio.Level += overlay.ReportLevel;
            // Audio ending on its own, for example when the device stops, finishes the press as a
            // second press would.
            audio.Ended += () => dispatcher.BeginInvoke(async () => { if (audio == recording && State == VoiceState.Recording) await StopAsync(); });
            audio.Start(Settings.Microphone);
            overlaySession = overlay.Listening(Russian, sourcePreview);
            observer.Start();
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, DiagnosticStage.RecordingStart,
                DiagnosticOutcome.Pass);
            var capture = audio;
            var currentOverlay = overlaySession;
            var previewMode = VoicePreviewSession.PreviewMode(Settings.Mode);
            // Preview inference runs on the thread pool. Each result is shown only if this session
            // is still current, active and recording, using the overlay token captured at start.
            previewWork = sourcePreview
                ? Task.Run(() => session.RunAsync(capture.RollingSnapshot,
                    (pcm, ct) => Engine.PreviewResultAsync(pcm, previewMode, ct),
                    _ => dispatcher.BeginInvoke(() =>
                    {
                        if (preview == session && session.Active && State == VoiceState.Recording)
                            overlay.Live(currentOverlay, session.DisplayText);
                    })))
                : Task.CompletedTask;
            // Not awaited, so the target is stored as soon as capture completes; StopAsync awaits
            // the same capture again before delivery.
            ReceiveTargetAsync(targetCapture);
            // If the engine is neither ready nor loading, for example after a failed preload,
            // another load is queued while the user speaks.
            if (!Engine.Ready && !Engine.Loading) QueuePreload();
        }
        catch (Exception exception)
        {
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage,
                DiagnosticOutcome.Fail, exception);
            // Any start failure, whatever its type, resets the press and shows the microphone
            // error.
            Cleanup();
            overlay.Status(Error("microphone"), true);
        }
    }

    /// <summary>
    /// Raised once per delivered press with the inserted text, a value computed from the PCM
    /// length, and the total elapsed milliseconds.
    /// </summary>
    public event Action<string, double, double>? Delivered;
    private async Task StopAsync()
    {
        // Returns early for a second call, such as Cancel and audio end both stopping one press.
        if (State != VoiceState.Recording || audio is null || operation is null) return;
        using var trace = PipelineDiagnostics.Enter(diagnosticSession);
        // Processing is set before the first await, so Toggle and Hotkey.Allowed refuse further
        // presses until Cleanup.
        State = VoiceState.Processing;
        var ct = operation.Token;
        byte[]? pcm = null;
        var session = preview;
        session?.Stop();
        // total spans the whole stop; phase is restarted per stage to time each one separately.
        var total = Stopwatch.StartNew(); var phase = Stopwatch.StartNew();
        try
        {
            if (sourcePreview) overlay.SourceProcessing(overlaySession, session?.SourceSnapshot ?? "", Russian);
            else overlay.Processing(Russian);
            diagnosticStage = DiagnosticStage.AudioStop;
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage, DiagnosticOutcome.Started);
            Log.Input("Voice pipeline stage=audio-stop exceptionType=none hresult=0");
            pcm = await audio.StopAsync(); var stopMs = phase.Elapsed.TotalMilliseconds;
            ct.ThrowIfCancellationRequested();
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, DiagnosticStage.AudioStop,
                DiagnosticOutcome.Pass);
            diagnosticStage = DiagnosticStage.AudioValidation;
            Log.Input("Voice pipeline stage=audio-validate exceptionType=none hresult=0");
            phase.Restart();
            // Rejection returns an error code such as "short", which the thrown message carries to
            // Error.
            if (AudioCaptureService.Rejection(pcm) is { } rejection) throw new InvalidOperationException(rejection);
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage,
                DiagnosticOutcome.Pass);
            var prepMs = phase.Elapsed.TotalMilliseconds;
            // A snapshot of the settings, so an Apply during processing cannot change this press's
            // model, mode or insertion options midway.
            var settings = Settings with { };
            var model = VoiceModel.Get(settings.Model);
            // Vocabulary processing applies only to the two transcription modes and only when
            // enabled.
            var vocabularyMode = settings.VocabularyEnabled
                && settings.Mode is "transcribe_ru" or "transcribe_uk";
            var vocabulary = vocabularyMode ? VocabularyStore.LoadFor(settings.Mode) : null;
            VocabularyUnavailable = vocabulary?.Unavailable ?? false;
            diagnosticStage = DiagnosticStage.ModelWait;
            Log.Input("Voice pipeline stage=preload-wait exceptionType=none hresult=0");
            // Preview work is awaited before the background preload so both inference paths are
            // idle. PreloadAsync is then called with the snapshot's model, so recognition does not
            // depend on whether the background preload finished or matched these settings.
            phase.Restart(); await previewWork.WaitAsync(ct); await preparation.WaitAsync(ct);
            ct.ThrowIfCancellationRequested();
            await Engine.PreloadAsync(Models.PathFor(model), settings.Acceleration, ct);
            var waitMs = phase.Elapsed.TotalMilliseconds;
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, DiagnosticStage.ModelWait,
                DiagnosticOutcome.Pass);
            // The preview session finalizes its source text from the full recording; the overlay
            // is updated only if the session is still current.
            if (sourcePreview && session is not null)
            {
                var sourceText = await session.FinishSourceAsync(pcm, (tail, token) => Engine.PreviewResultAsync(
                    tail, VoicePreviewSession.PreviewMode(settings.Mode), token), ct);
                ct.ThrowIfCancellationRequested();
                if (preview == session) overlay.UpdateSource(overlaySession, sourceText);
            }
            diagnosticStage = DiagnosticStage.RecognitionStart;
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage,
                DiagnosticOutcome.Started);
            Log.Input("Voice pipeline stage=recognition-start exceptionType=none hresult=0");
            var raw = await Engine.RecognizeAsync(pcm, Models.PathFor(model), settings.Mode, ct);
            Log.Input("Voice pipeline stage=recognition-complete exceptionType=none hresult=0");
            diagnosticStage = DiagnosticStage.RecognitionComplete;
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage,
                DiagnosticOutcome.Pass);
            ct.ThrowIfCancellationRequested();
            var text = VoiceText.Prepare(vocabulary is null ? raw
                : VocabularyStore.Process(raw, settings, vocabulary.Matcher).Text, settings);
            // Empty prepared text becomes the "silence" error rather than an empty insertion.
            if (text.Length == 0) throw new InvalidOperationException("silence");
            if (targetCapture is not null) await ReceiveTargetAsync(targetCapture);
            // The observer stops and any in-flight verification is allowed to finish, so
            // targetInvalidated is final before the delivery gate reads it.
            observer.Stop(); while (observing) await Task.Delay(10, ct); phase.Restart();
            diagnosticStage = DiagnosticStage.DeliveryStart;
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage,
                DiagnosticOutcome.Started);
            // The gate lambda lets delivery insert only if the press is uncancelled, running,
            // enabled and authorized. It also requires a captured non-browser target that was
            // never invalidated and reports FastSafe.
            var inserted = await VoiceDelivery.TryInsertAsync(text, settings, target, injection,
                () => !ct.IsCancellationRequested && running() && Settings.Enabled
                    && AccountService.Current.CanInsert && target?.Browser != true
                    && !targetInvalidated && target?.FastSafe() == true);
            diagnosticStage = DiagnosticStage.DeliveryComplete;
            // A refused insertion is recorded as a warning when automatic insertion was requested,
            // otherwise as unavailable.
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage, inserted
                ? DiagnosticOutcome.Pass
                : settings.AutomaticallyInsert ? DiagnosticOutcome.Warning : DiagnosticOutcome.Unavailable);
            Log.Input($"Voice delivery dispatched={inserted} autoInsert={settings.AutomaticallyInsert} targetPresent={target is not null} invalidated={targetInvalidated} running={running()} access={AccountService.Current.CanInsert}");
            if (inserted)
            {
                overlay.Inserted(text, Russian);
                try
                {
                    // TryMarkDelivered ensures Delivered fires at most once per session;
                    // subscriber exceptions are logged and cannot fail the press.
                    if (session?.TryMarkDelivered() == true)
                        Delivered?.Invoke(text, pcm.Length / 32d, total.Elapsed.TotalMilliseconds);
                }
                catch (Exception exception)
                {
                    Log.Error(exception);
                }
            }
            else { await injection.FlushAsync(); ct.ThrowIfCancellationRequested(); overlay.ClipboardFallback(text, Russian); }
            // Stop time, then preparation including the engine's own prepare time, then model
            // wait, inference, translation, delivery from the last phase restart, and the total.
            Latency = new VoiceLatency(stopMs, prepMs + (Engine.Metrics?.PrepareMs ?? 0),
                waitMs, Engine.Metrics?.InferenceMs ?? 0, Engine.Metrics?.TranslationMs ?? 0,
                phase.Elapsed.TotalMilliseconds, total.Elapsed.TotalMilliseconds);
        }
        catch (OperationCanceledException)
        {
            // Cancellation hides the overlay quietly, with no error message.
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, DiagnosticStage.Cancel,
                DiagnosticOutcome.Cancelled);
            if (!disposed) overlay.Hide();
        }
        catch (Exception exception)
        {
            // The failure is recorded under whichever stage was last entered.
            PipelineDiagnostics.Record(DiagnosticComponent.Voice, diagnosticStage,
                DiagnosticOutcome.Fail, exception);
            Log.Input($"Voice pipeline stage=failed exceptionType={exception.GetType().Name} hresult={exception.HResult}");
            if (!disposed) overlay.Status(Error(exception.Message), true);
        }
        finally
        {
            // Recorded audio is zeroed in every outcome before the buffer is released.
            if (pcm is not null) Array.Clear(pcm);
            Cleanup();
        }
    }

    /// <summary>
    /// Codes come from rejections, from "silence" and from exception messages; any other message,
    /// including a "model" failure during recognition, maps to the generic text.
    /// </summary>
    private string Error(string code) => code switch
    {
        "microphone" => LocalizationService.Current["Microphone unavailable. Select a device and check Windows permissions."],
        "short" => LocalizationService.Current["Recording too short. Press once, speak, then press again."],
        "silence" => LocalizationService.Current["No speech detected. Check microphone level."],
        "model" => LocalizationService.Current["Model missing or damaged. Download it again."],
        _ => LocalizationService.Current["Local recognition failed. Try CPU or repair the model."]
    };

    /// <summary>
    /// Safe while idle. While recording, StopAsync is started and stops at the first cancellation
    /// check after audio stops, then hides the overlay and runs Cleanup.
    /// </summary>
    public void Cancel()
    {
        preview?.Stop();
        operation?.Cancel();
        if (State == VoiceState.Recording) _ = StopAsync();
        if (!disposed) overlay.Hide();
    }

    /// <summary>
    /// Returns every per-press field to its idle value and sets State to Idle; also reached from
    /// Toggle's failure path and Dispose.
    /// </summary>
    private void Cleanup()
    {
        observer.Stop();
        var oldPreview = preview;
        preview = null;
        oldPreview?.Stop();
        var sourceWork = previewWork;
        // The old preview is disposed only after its background work finishes, so RunAsync never
        // uses a disposed session.
        _ = sourceWork.ContinueWith(_ => oldPreview?.Dispose(), TaskScheduler.Default);
        if (audio is not null)
        {
            audio.Level -= overlay.ReportLevel;
            // Both Level handlers are detached before disposal so a late level sample cannot reach
            // the overlay or a finished preview.
            if (previewLevel is not null) audio.Level -= previewLevel;
        }
        previewLevel = null;
        audio?.Dispose();
        audio = null;
        operation?.Dispose();
        operation = null;
        State = VoiceState.Idle;
        target = null;
        targetCapture = null;
        initialWindow = IntPtr.Zero;
    }

    public void Dispose()
    {
        if (disposed) return;
        // Cancel runs before disposed is set, so it can still hide the overlay.
        Cancel(); disposed = true; preload?.Cancel(); Engine.Dispose(); observer.Stop(); overlay.Close();
        if (foregroundHook != 0) UnhookWinEvent(foregroundHook);
        if (focusHook != 0) UnhookWinEvent(focusHook);
        // A running StopAsync performs its own Cleanup, so it is done here only when nothing is
        // busy.
        if (!Busy) Cleanup();
    }

    /// <summary>
    /// Matches the native WinEvent callback signature that SetWinEventHook invokes.
    /// </summary>
    private delegate void WinEventProc(nint hook, uint ev, nint window, int objectId, int childId, uint thread, uint time);

    /// <summary>
    /// Stores the captured target only if this capture still belongs to the active press.
    /// </summary>
    private async Task ReceiveTargetAsync(Task<VoiceTarget?> capture)
    {
        using var trace = PipelineDiagnostics.Enter(diagnosticSession);
        var target = await capture;
        // A cancelled or restarted press must not modify another press's state.
        if (capture != targetCapture || !Busy) return;
        this.target = target;
        // An invalidation that happened before the target arrived is applied to it now, so an
        // early focus change is not lost.
        if (targetInvalidated && this.target?.Browser != true)
            this.target?.Invalidate();
        PipelineDiagnostics.Record(DiagnosticComponent.Voice, DiagnosticStage.TargetCapture,
            target is null ? DiagnosticOutcome.Warning : DiagnosticOutcome.Pass);
        Log.Input($"Voice target capture present={target is not null} kind={target?.Kind ?? "none"} invalidated={targetInvalidated}");
    }

    [DllImport("user32.dll")] private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc callback, uint process, uint thread, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);
}
