/*
 * Runs speech recognition in a separate worker process that it launches with redirected standard
 * streams and kills on unload, on failure, on a timeout or on cancellation. One semaphore
 * serializes preloading, final recognition and unloading. Preview requests only try to take that
 * semaphore without waiting, and they step aside while a final request is pending. Before launch,
 * the model file is held open, and its length and SHA-256 must match the expected model. The
 * worker must then send a JSON ready line; after that each request is a five-byte header plus PCM,
 * answered by one JSON line, while startup stages, stderr lines and exit state feed a diagnostic
 * snapshot under a separate lock.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FlameSending.Services;

namespace FlameSending.Voice;

public sealed partial class SpeechEngine(string? executable = null) : ISpeechEngine
{
    private readonly string executable = executable ?? Path.Combine(AppContext.BaseDirectory, "VoiceEngine", "FlameSending.Voice.Worker.exe");
    /// <summary>
    /// Single-holder lock guarding process, modelLease and identity; every path that writes to or
    /// reads from the worker holds it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose and linked into each public call, so pending waits end when the engine
    /// is disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private Process? process;
    /// <summary>
    /// Held open with FileShare.Read from verification until StopCore, so other writers cannot open
    /// the checked file while the worker uses it.
    /// </summary>
    private FileStream? modelLease;
    /// <summary>
    /// Full model path, "|" and acceleration of the running worker; empty means no usable worker,
    /// and Ready requires it to be non-empty.
    /// </summary>
    private string identity = "";
    /// <summary>
    /// Acceleration from the last prepare; RecognizeAsync reuses it so a final request keeps the
    /// preloaded setting.
    /// </summary>
    private string preference = "auto";
    /// <summary>
    /// Set when an "auto" launch failed and the worker was relaunched with "cpu".
    /// </summary>
    private bool cpuFallback;
    /// <summary>
    /// The linked source of the preview in flight, so a final request can cancel it; read and
    /// written only under previewGate.
    /// </summary>
    private CancellationTokenSource? activePreview;
    private readonly object previewGate = new();
    /// <summary>
    /// Count of final requests waiting or running; a preview does not start while it is above zero.
    /// </summary>
    private int finalRequests;
    public bool SupportsPreview { get; private set; }
    public bool Ready => process is { HasExited: false } && identity.Length > 0;
    public bool Loading { get; private set; }
    /// <summary>
    /// Reports 0 whenever Ready is false, so callers never see the id of an exited worker.
    /// </summary>
    public int WorkerId => Ready ? process!.Id : 0;
    public string Backend { get; private set; } = "—";
    /// <summary>
    /// Half the logical processors, clamped to 1..4: 12 processors give 6, then 4; 1 processor
    /// gives 0, then 1.
    /// </summary>
    public int Threads { get; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    public SpeechMetrics? Metrics { get; private set; }
    /// <summary>
    /// WallMs is 0 right after launch and null before any launch; both cases yield 0 seconds.
    /// </summary>
    public double LastSeconds => Metrics?.WallMs / 1000 ?? 0;
    public long LastPeakBytes => Metrics?.PeakBytes ?? 0;
    public double LastCpuSeconds { get; private set; }
    private readonly object diagnosticLock = new();
    private readonly Stopwatch startupWatch = new();
    /// <summary>
    /// Snapshot before any attempt; fields are replaced only through with-expressions under
    /// diagnosticLock.
    /// </summary>
    private VoiceWorkerSnapshot diagnostic = new("unknown", "unknown", false, false, 0, false, false, false, null, null, false, 0, "not-attempted", "unknown", "none", 0, "not-attempted", "none", "unavailable-rc5-worker", "none", 0);
    private Process? diagnosticProcess;
    /// <summary>
    /// Partial stderr line carried between read chunks; stderrOverflow marks a line that passed the
    /// 512-character cap.
    /// </summary>
    private readonly StringBuilder stderrLine = new();
    private bool stderrOverflow;

    /// <summary>
    /// Starts a fresh diagnostic record for one load attempt, reading the model size only if
    /// possible, and restarts the startup clock.
    /// </summary>
    private void StartupBeginning(string model, string backend)
    {
        lock (diagnosticLock)
        {
            long size = 0;
            try { if (File.Exists(model)) size = new FileInfo(model).Length; } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // ModelId and SafeBackend reduce inputs to fixed names, so arbitrary paths or backend
            // strings never reach the snapshot.
            diagnostic = new(ModelId(model), SafeBackend(backend), File.Exists(executable), File.Exists(model), size, false, false, false, null, null, false, 0, "begin", "unknown", "none", 0, "none", "none", "unavailable-rc5-worker", "none", 0)
            { AttemptedAt = DateTimeOffset.UtcNow };
            diagnosticProcess = null;
            stderrLine.Clear();
            stderrOverflow = false;
            startupWatch.Restart();
        }
    }
    private void StartupStage(string stage)
    {
        lock (diagnosticLock)
        {
            // Reaching a process start means verification passed. Start resumes the clock after
            // StartupFailed stopped it, so a CPU fallback's time adds to the failed auto attempt.
            if (stage is "process-start-auto" or "process-start-cpu")
            {
                startupWatch.Start();
                diagnostic = diagnostic with
                {
                    ModelVerified = true,
                    BackendAttempt = stage == "process-start-cpu" ? "cpu" : "auto",
                    WorkerStage = "unavailable-rc5-worker",
                    WorkerException = "none",
                    WorkerHResult = 0,
                };
            }
            diagnostic = diagnostic with { Stage = stage };
        }
    }
    /// <summary>
    /// Records the launched worker so ObserveExit can later read its exit code.
    /// </summary>
    private void StartupStarted(Process worker)
    {
        lock (diagnosticLock) { diagnosticProcess = worker; diagnostic = diagnostic with { Started = true, PidPresent = worker.Id > 0, Exited = false, ExitCode = null, ClientStopRequested = false }; }
    }
    /// <summary>
    /// Stops the startup clock and clears failure fields, because a CPU fallback may follow a
    /// recorded auto failure.
    /// </summary>
    private void StartupReady(string backend)
    {
        PipelineDiagnostics.Record(DiagnosticComponent.VoiceWorker, DiagnosticStage.Initialize, DiagnosticOutcome.Pass);
        lock (diagnosticLock)
        {
            startupWatch.Stop();
            diagnostic = diagnostic with
            {
                ReadyReceived = true,
                Stage = "ready",
                BackendSelected = SafeBackend(backend),
                StartupMs = (long)startupWatch.Elapsed.TotalMilliseconds,
                Reason = "none",
                ExceptionType = "none",
                HResult = 0,
            };
        }
    }
    /// <summary>
    /// Maps the stage that was current when the error hit to a reason. For example, the two-minute
    /// ready timeout kills the worker and cancels the read during "ready-wait", giving
    /// "ready-timeout".
    /// </summary>
    private void StartupFailed(Exception error, bool cancelled)
    {
        PipelineDiagnostics.Record(DiagnosticComponent.VoiceWorker, DiagnosticStage.Initialize, cancelled ? DiagnosticOutcome.Cancel : DiagnosticOutcome.Fail, error);
        lock (diagnosticLock)
        {
            ObserveExit();
            startupWatch.Stop();
            string reason = cancelled ? "cancelled" : diagnostic.Stage switch { "executable-check" => "executable-missing", "model-open" => error is FileNotFoundException or DirectoryNotFoundException ? "model-missing" : "model-open-failed", "model-verify" => "model-verification-failed", "process-start-auto" or "process-start-cpu" => "process-start-failed", "process-priority" => "process-priority-failed", "ready-wait" => error is OperationCanceledException ? "ready-timeout" : "ready-read-failed", "ready-parse" => "ready-invalid-or-eof", _ => "startup-failed" };
            // Keeps the first failure of an attempt: when the CPU fallback also fails,
            // PreviousFailure still describes the auto launch.
            string previous = diagnostic.PreviousFailure != "none" ? diagnostic.PreviousFailure : $"{diagnostic.Stage}/{SafeType(error)}/{error.HResult:X8}/exit={(diagnostic.ExitCode?.ToString() ?? "unknown")}/worker={diagnostic.WorkerStage}/{diagnostic.WorkerException}/{diagnostic.WorkerHResult:X8}";
            diagnostic = diagnostic with { ExceptionType = SafeType(error), HResult = error.HResult, Reason = reason, StartupMs = (long)startupWatch.Elapsed.TotalMilliseconds, PreviousFailure = previous };
        }
    }
    /// <summary>
    /// If the worker had not been seen exiting, the exit is marked as client-requested with an
    /// unknown outcome.
    /// </summary>
    private void StartupStopping(Process worker)
    {
        lock (diagnosticLock)
        {
            ObserveExit();
            if (diagnostic.Exited != true) diagnostic = diagnostic with { ClientStopRequested = true, Exited = null };
            diagnosticProcess = null;
        }
    }
    /// <summary>
    /// Splits stderr chunks into lines and drops '\r'. Only complete lines of at most 512
    /// characters are passed on: the chunk "ab\r\ncd" delivers "ab" and holds "cd" until the next
    /// newline.
    /// </summary>
    private void StartupStderr(char[] buffer, int length)
    {
        lock (diagnosticLock)
        {
            for (int i = 0; i < length; i++)
            {
                char value = buffer[i];
                if (value == '\n')
                {
                    if (!stderrOverflow) ReadSafeSignal(stderrLine.ToString());
                    stderrLine.Clear(); stderrOverflow = false;
                }
                else if (value != '\r')
                {
                    if (stderrLine.Length < 512) stderrLine.Append(value); else stderrOverflow = true;
                }
            }
        }
    }

    /// <summary>
    /// Takes the gate for the whole prepare, so it waits for any running recognition or preview.
    /// </summary>
    public async Task PreloadAsync(string model, string acceleration, CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        await gate.WaitAsync(linked.Token);
        try { await PrepareCoreAsync(model, acceleration, linked.Token); } finally { gate.Release(); }
    }

    /// <summary>
    /// Must run with the gate held. It returns at once when the same model and acceleration are
    /// already running; otherwise it tears the worker down and relaunches.
    /// </summary>
    private async Task PrepareCoreAsync(string model, string acceleration, CancellationToken ct)
    {
        // For example "models/ggml-base.bin" with "auto" becomes the absolute path followed by
        // "|auto".
        string key = Path.GetFullPath(model) + "|" + acceleration;
        if (Ready && identity == key) return;
        StopCore();
        Loading = true; preference = acceleration; cpuFallback = false;
        StartupBeginning(model, acceleration);
        try
        {
            StartupStage("executable-check");
            if (!File.Exists(executable)) throw new InvalidOperationException("engine");
            StartupStage("model-open");
            // The expected model comes from the file name: "ggml-small-q5_1.bin" becomes
            // "small-q5_1".
            VoiceModel expected = VoiceModel.Get(Path.GetFileNameWithoutExtension(model).Replace("ggml-", ""));
            modelLease = new FileStream(model, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            var hashWatch = Stopwatch.StartNew();
            StartupStage("model-verify");
            // The length is compared first, so a file of the wrong size fails without being
            // hashed.
            if (modelLease.Length != expected.Bytes || !Convert.ToHexString(await SHA256.HashDataAsync(modelLease, ct)).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("model");
            double hashMs = hashWatch.Elapsed.TotalMilliseconds;
            // Rewinds the lease after hashing read it to the end.
            modelLease.Position = 0;
            // A failed "auto" launch is retried once on "cpu", unless cancellation caused it; the
            // first failure is recorded and its process killed before the retry.
            try { await LaunchAsync(model, acceleration, hashMs, ct); }
            catch (Exception fallback) when (acceleration == "auto" && !ct.IsCancellationRequested)
            {
                StartupFailed(fallback, false);
                KillProcess(); cpuFallback = true;
                await LaunchAsync(model, "cpu", hashMs, ct);
            }
            // Set only after a ready reply, so a failed load leaves Ready false.
            identity = key;
        }
        catch (Exception exception)
        {
            StartupFailed(exception, ct.IsCancellationRequested);
            StopCore();
            // On cancellation the caller gets OperationCanceledException rather than whatever the
            // interrupted step threw.
            ct.ThrowIfCancellationRequested();
            throw;
        }
        finally { Loading = false; }
    }
    private async Task LaunchAsync(string model, string backend, double hashMs, CancellationToken ct)
    {
        StartupStage(backend == "cpu" ? "process-start-cpu" : "process-start-auto");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes the model path as a single argument even when it contains spaces.
        foreach (string item in new[] { "--serve", model, backend, Threads.ToString() }) start.ArgumentList.Add(item);
        var p = Process.Start(start) ?? throw new InvalidOperationException("engine");
        process = p;
        StartupStarted(p);
        StartupStage("process-priority");
        // Set after start, so a failure here is reported as the "process-priority" stage with the
        // process already running.
        p.PriorityClass = ProcessPriorityClass.BelowNormal;
        // Started without awaiting; it reads stderr continuously so the worker is not blocked by a
        // full error pipe.
        _ = DrainAsync(p);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromMinutes(2));
        // Killing the worker on timeout or cancellation also ends the pending ready read.
        using var kill = timeout.Token.Register(() => { try { if (!p.HasExited) p.Kill(true); } catch { } });
        StartupStage("ready-wait");
        string? line = await p.StandardOutput.ReadLineAsync(timeout.Token);
        StartupStage("ready-parse");
        // A missing line means the worker closed stdout; lines over 16 KiB are rejected before
        // parsing.
        if (line is null || line.Length > 16 * 1024) throw new InvalidOperationException("engine");
        using JsonDocument reply = JsonDocument.Parse(line);
        JsonElement root = reply.RootElement;
        if (!root.GetProperty("ready").GetBoolean()) throw new InvalidOperationException("engine");
        Backend = root.GetProperty("backend").GetString() ?? "CPU";
        // Preview is enabled only if the worker says so; older replies without the field leave it
        // off.
        SupportsPreview = root.TryGetProperty("preview", out var preview) && preview.GetBoolean();
        // Launch metrics carry only load and hash times; RequestAsync fills the request timings
        // later.
        Metrics = new SpeechMetrics(Backend, root.GetProperty("loadMs").GetDouble(), hashMs, 0, 0, 0, 0, 0, 0);
        StartupReady(Backend);
    }
    private async Task DrainAsync(Process p)
    {
        // Only feeds diagnostics while p is still the current worker, so output from a replaced
        // worker is ignored; the loop ends at end of stream or on a closed pipe.
        try { var buffer = new char[4096]; int count; while ((count = await p.StandardError.ReadAsync(buffer)) > 0) { if (process == p) StartupStderr(buffer, count); } }
        catch (ObjectDisposedException) { }
        catch (IOException) { }
    }

    public async Task<string?> PreviewAsync(byte[] pcm, string mode, CancellationToken cancellation)
        => (await PreviewResultAsync(pcm, mode, cancellation))?.Text;

    /// <summary>
    /// Returns null instead of waiting or failing when no preview can run. The PCM must be 16,000
    /// to 1,920,000 bytes and a whole number of two-byte samples.
    /// </summary>
    public async Task<VoicePreviewResult?> PreviewResultAsync(byte[] pcm, string mode, CancellationToken cancellation)
    {
        if (!Ready || !SupportsPreview || pcm.Length is < 16000 or > 1920000 || pcm.Length % 2 != 0 || !VoiceRecognitionMode.IsSupported(mode)) return null;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        // Zero-timeout wait: a busy gate means a load or final request is running, so the preview
        // is skipped.
        if (!await gate.WaitAsync(0, linked.Token)) return null;
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            // Rechecked after taking the gate, since a load or unload may have run in between.
            if (!Ready || !SupportsPreview) return null;
            lock (previewGate) { if (finalRequests > 0) return null; activePreview = linked; }
            Process p = process!;
            // Separate 30-second limit not tied to the caller; on expiry the worker is killed,
            // which breaks the read below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var cancelToken = timeout.Token;
            using var kill = cancelToken.Register(() => { try { if (!p.HasExited) p.Kill(true); } catch { } });
            var header = new byte[5];
            BinaryPrimitives.WriteInt32LittleEndian(header, pcm.Length);
            // Setting 0x80 marks a preview; RequestAsync sends the same header without that bit.
            header[4] = (byte)(0x80 | VoiceRecognitionMode.Encode(mode));
            await p.StandardInput.BaseStream.WriteAsync(header, timeout.Token);
            await p.StandardInput.BaseStream.WriteAsync(pcm, timeout.Token);
            await p.StandardInput.BaseStream.FlushAsync(timeout.Token);
            Task cancelWrite = Task.CompletedTask;
            // Caller cancellation during the read sends a cancel header instead of killing the
            // worker; the reply line is still read, then discarded by the check after parsing.
            var cancelRegistration = linked.Token.Register(() => { cancelWrite = SendPreviewCancelAsync(p); });
            string? line;
            try { line = await p.StandardOutput.ReadLineAsync(timeout.Token); }
            finally { cancelRegistration.Dispose(); }
            // Waits for the cancel write to finish so no other request writes to stdin at the same
            // time.
            await cancelWrite;
            if (line is null || line.Length > 64 * 1024) throw new IOException("engine");
            using JsonDocument reply = JsonDocument.Parse(line);
            linked.Token.ThrowIfCancellationRequested();
            JsonElement root = reply.RootElement;
            var words = new List<VoicePreviewWord>();
            if (root.TryGetProperty("words", out var segments))
                foreach (var word in segments.EnumerateArray()) words.Add(new VoicePreviewWord(word.GetProperty("text").GetString() ?? "", word.GetProperty("start").GetDouble(), word.GetProperty("end").GetDouble()));
            return new VoicePreviewResult(root.GetProperty("text").GetString() ?? "", words.ToArray());
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested) { throw; }
        catch { StopCore(); throw; }
        finally { lock (previewGate) { activePreview = null; } gate.Release(); }
    }
    private static async Task SendPreviewCancelAsync(Process p)
    {
        // Five zero bytes form the cancel header; failures writing to a closed or disposed pipe
        // are swallowed.
        try { await p.StandardInput.BaseStream.WriteAsync(new byte[5]); await p.StandardInput.BaseStream.FlushAsync(); }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }
    /// <summary>
    /// Announces the final request before waiting on the gate: it cancels a running preview and
    /// raises finalRequests, so no new preview starts ahead of it.
    /// </summary>
    public async Task<string> RecognizeAsync(byte[] pcm, string model, string mode, CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        lock (previewGate)
        {
            CancellationTokenSource? preview = activePreview;
            if (preview is not null) _ = CancelPreviewAsync(preview);
            ++finalRequests;
        }
        // Prepares again with the stored preference; a different model path relaunches the worker
        // before the request.
        try { await gate.WaitAsync(linked.Token); try { await PrepareCoreAsync(model, preference, linked.Token); return await RequestAsync(pcm, mode, linked.Token); } finally { gate.Release(); } }
        finally { lock (previewGate) { --finalRequests; } }
    }
    /// <summary>
    /// The preview may already have finished and disposed its source, so that exception is ignored.
    /// </summary>
    private static async Task CancelPreviewAsync(CancellationTokenSource source)
    {
        try { await source.CancelAsync(); } catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Runs with the gate held. Cancellation or a three-minute limit kills the worker; Ready then
    /// reads false, so the next prepare relaunches.
    /// </summary>
    private async Task<string> RequestAsync(byte[] pcm, string mode, CancellationToken cancellation)
    {
        Process p = process!;
        var sw = Stopwatch.StartNew();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        linked.CancelAfter(TimeSpan.FromMinutes(3));
        using var cancelRegistration = linked.Token.Register(() => { try { if (!p.HasExited) p.Kill(true); } catch { } });
        var header = new byte[5];
        BinaryPrimitives.WriteInt32LittleEndian(header, pcm.Length);
        header[4] = VoiceRecognitionMode.Encode(mode);
        await p.StandardInput.BaseStream.WriteAsync(header, linked.Token);
        await p.StandardInput.BaseStream.WriteAsync(pcm, linked.Token);
        await p.StandardInput.BaseStream.FlushAsync(linked.Token);
        string? line = await p.StandardOutput.ReadLineAsync(linked.Token);
        if (line is null || line.Length > 64 * 1024) throw new InvalidOperationException("engine");
        using JsonDocument reply = JsonDocument.Parse(line);
        JsonElement root = reply.RootElement;
        // Load and hash are 0 here; wall time covers writing the PCM and waiting for the reply.
        Metrics = new(Backend, 0, 0, root.GetProperty("prepareMs").GetDouble(), root.GetProperty("setupMs").GetDouble(),
            root.GetProperty("inferenceMs").GetDouble(), root.GetProperty("translationMs").GetDouble(), sw.Elapsed.TotalMilliseconds,
            root.GetProperty("peakBytes").GetInt64());
        // Refresh updates the cached process data before reading the worker's total processor time
        // since it started.
        p.Refresh(); LastCpuSeconds = p.TotalProcessorTime.TotalSeconds;
        return root.GetProperty("text").GetString() ?? "";
    }
    /// <summary>
    /// Clears the field before killing, so Ready turns false and DrainAsync stops reporting for
    /// this worker.
    /// </summary>
    private void KillProcess()
    {
        var dying = process;
        process = null;
        if (dying is null) return;
        StartupStopping(dying);
        try { if (!dying.HasExited) dying.Kill(true); } catch (InvalidOperationException) { }
        dying.Dispose();
    }
    private void StopCore()
    {
        // Resets every piece of worker state, so Ready, Backend and SupportsPreview all read as
        // unloaded.
        KillProcess(); modelLease?.Dispose(); modelLease = null; identity = ""; Backend = "—"; SupportsPreview = false;
    }
    /// <summary>
    /// Waits for any running request or load without cancellation before tearing down.
    /// </summary>
    public async Task UnloadAsync() { await gate.WaitAsync(); try { StopCore(); } finally { gate.Release(); } }
    /// <summary>
    /// Cancels lifetime first so pending gate waits end, then stops without taking the gate.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); StopCore(); }
    private static string ModelId(string path) => Path.GetFileName(path) switch { "ggml-base.bin" => "base", "ggml-small-q5_1.bin" => "small-q5_1", "ggml-small.bin" => "small", _ => "unknown" };
    private static string SafeBackend(string backend) => backend switch { "auto" => "auto", "cpu" => "cpu", "Cpu" => "Cpu", "CpuNoAvx" => "CpuNoAvx", "Vulkan" => "Vulkan", _ => "unknown" };
    private static string SafeType(Exception ex) => SafeType(ex.GetType().Name);
    /// <summary>
    /// Only listed exception names are kept; any other type is reported as "OtherException".
    /// </summary>
    private static string SafeType(string type) => type switch { "InvalidOperationException" or "FileNotFoundException" or "DirectoryNotFoundException" or "UnauthorizedAccessException" or "IOException" or "Win32Exception" or "JsonException" or "JsonReaderException" or "KeyNotFoundException" or "DllNotFoundException" or "BadImageFormatException" or "TypeInitializationException" or "WhisperModelLoadException" or "WhisperRuntimeException" or "OperationCanceledException" or "TaskCanceledException" => type, _ => "OtherException" };
    /// <summary>
    /// While the clock is still running, the elapsed startup time shown is live rather than the
    /// last stored value.
    /// </summary>
    public VoiceWorkerSnapshot WorkerDiagnostics { get { lock (diagnosticLock) { ObserveExit(); return diagnostic with { StartupMs = startupWatch.IsRunning ? (long)startupWatch.Elapsed.TotalMilliseconds : diagnostic.StartupMs }; } } }
    /// <summary>
    /// InvalidOperationException is caught if the process can no longer report its state.
    /// </summary>
    private void ObserveExit() { try { if (diagnosticProcess?.HasExited == true) diagnostic = diagnostic with { Exited = true, ExitCode = diagnosticProcess.ExitCode }; } catch (InvalidOperationException) { } }
    /// <summary>
    /// Records why no worker was started, as a missing model or disabled voice, without launching
    /// anything.
    /// </summary>
    public void DiagnoseUnavailable(string model, string backend, bool enabled) { StartupBeginning(model, backend); lock (diagnosticLock) { startupWatch.Stop(); diagnostic = diagnostic with { Stage = enabled ? "model-open" : "disabled", Reason = enabled ? "model-missing" : "voice-disabled" }; } }
}
