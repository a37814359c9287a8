/*
 * Holds the result of probing and repairing a native runtime for the voice worker and reports it
 * as text. Probing and installing are delegates; by default each starts the worker executable with
 * a command flag and reads one JSON line from its output. InspectFailureAsync fills Probe and
 * Checked, RepairAsync runs the installer only when CanRepair holds and stores the outcome in
 * LastResult, and both record to PipelineDiagnostics. Repairing blocks a second repair while one
 * is running.
 */
using System.Diagnostics;
using System.Text.Json;
using FlameSending.Services;
using FlameSending.Shared;

namespace FlameSending.Voice;

/// <summary>Probes and repairs only a VC++ failure that has actually been observed.</summary>
public sealed class VoiceRuntimeRecovery
{
    private readonly Func<Task<VoiceRuntimeProbe>> detect;
    private readonly Func<Task<RuntimeRepairResult>> install;
    private readonly Func<bool> available;
    public VoiceRuntimeProbe Probe { get; private set; } = VoiceRuntimeProbe.Unknown;
    public bool Checked { get; private set; }
    public bool Repairing { get; private set; }
    /// <summary>
    /// Starts as Unavailable with code 0 until a repair runs.
    /// </summary>
    public RuntimeRepairResult LastResult { get; private set; } = new(RuntimeRepairOutcome.Unavailable, 0, VoiceRuntimeProbe.Unknown);
    public bool InstallerAvailable => available();
    public bool RebootRequired => LastResult.RebootRequired;
    /// <summary>
    /// A repair needs a probe that asked for it, no running repair, no reboot pending from the last
    /// result and the installer file present.
    /// </summary>
    public bool CanRepair => Probe.RepairRequired && !Repairing && !RebootRequired && InstallerAvailable;

    public void MarkWorkerReady()
    {
        // Replaces the probe with a fixed result that keeps only the earlier Registered value.
        Probe = new VoiceRuntimeProbe(true, true, 0, 0, Probe.Registered);
        Checked = true;
    }

    public VoiceRuntimeRecovery(
        Func<Task<VoiceRuntimeProbe>>? detect = null,
        Func<Task<RuntimeRepairResult>>? install = null,
        Func<bool>? available = null)
    {
        // Defaults run the worker with --runtime-check or --runtime-install, and the installer
        // counts as available when the redistributable exists under Prerequisites next to the app.
        this.detect = detect ?? (() => CommandAsync<VoiceRuntimeProbe>("--runtime-check"));
        this.install = install ?? (() => CommandAsync<RuntimeRepairResult>("--runtime-install"));
        this.available = available ?? (() => File.Exists(Path.Combine(AppContext.BaseDirectory, "Prerequisites", "VC_redist.x64.exe")));
    }

    /// <summary>Optional diagnostics. It is deliberately never used to block model load.</summary>
    public async Task InspectFailureAsync()
    {
        try
        {
            Probe = await detect();
            Checked = true;
            // Outcome is Fail when repair is required, Success when healthy, and Degraded
            // otherwise.
            PipelineDiagnostics.Record(DiagnosticComponent.Runtime, DiagnosticStage.Initialize,
                Probe.RepairRequired ? DiagnosticOutcome.Fail : Probe.Healthy ? DiagnosticOutcome.Success : DiagnosticOutcome.Degraded);
        }
        catch (Exception exception)
        {
            PipelineDiagnostics.Record(DiagnosticComponent.Runtime, DiagnosticStage.Initialize, DiagnosticOutcome.Fail, exception);
            // A probe failure leaves Probe Unknown but still marks the check done.
            Probe = VoiceRuntimeProbe.Unknown;
            Checked = true;
        }
    }

    public async Task<RuntimeRepairResult> RepairAsync()
    {
        // Returns the previous result unchanged when repair is not allowed.
        if (!CanRepair) return LastResult;
        Repairing = true;
        try
        {
            LastResult = await install();
            // The installer result carries its own after-probe, which replaces Probe so CanRepair
            // reflects the repaired state.
            Probe = LastResult.After;
            PipelineDiagnostics.Record(DiagnosticComponent.Runtime, DiagnosticStage.Recovery,
                LastResult.Usable ? DiagnosticOutcome.Success : DiagnosticOutcome.Fail, win32: LastResult.Code);
            return LastResult;
        }
        catch (Exception exception)
        {
            PipelineDiagnostics.Record(DiagnosticComponent.Runtime, DiagnosticStage.Recovery, DiagnosticOutcome.Fail, exception);
            // A launch failure keeps the current probe.
            LastResult = new RuntimeRepairResult(RuntimeRepairOutcome.LaunchFailed, 0, Probe);
            return LastResult;
        }
        finally { Repairing = false; }
    }

    public string DiagnosticText()
    {
        // Status reads NotChecked until the first check; the loader failure line is true only when
        // the native file exists and its loader error is nonzero.
        return $"VC++ runtime status: {(Checked ? Probe.Status : "NotChecked")}\n" +
            $"Runtime repair required: {Probe.RepairRequired}\nRuntime installer available: {InstallerAvailable}\n" +
            $"Last runtime repair result: {LastResult.Outcome}\nRuntime setup code: {LastResult.Code}\n" +
            $"Reboot required: {RebootRequired}\nWorker loader failure: {Probe.NativeFileExists && Probe.NativeLoaderError != 0}\n" +
            $"Loader error code: {Probe.NativeLoaderError}\nComponent loader error code: {Probe.ComponentLoaderError}";
    }

    private static async Task<T> CommandAsync<T>(string command)
    {
        string worker = Path.Combine(AppContext.BaseDirectory, "VoiceEngine", "FlameSending.Voice.Worker.exe");
        using var child = Process.Start(new ProcessStartInfo(worker)
        {
            ArgumentList = { command }, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(worker)
        }) ?? throw new InvalidOperationException();
        // Drains standard error in the background so the child is not blocked by a full error
        // pipe; this task is never awaited.
        var errors = child.StandardError.BaseStream.CopyToAsync(Stream.Null);
        // The check is expected within seconds, but a loader that blocks inside a native
        // constructor must not keep device selection hidden indefinitely. Installer orchestration
        // remains cancellation-safe but may exceed this diagnostic-only limit.
        using var limit = new CancellationTokenSource(command == "--runtime-check"
            ? TimeSpan.FromSeconds(15) : Timeout.InfiniteTimeSpan);
        try
        {
            // Only the first output line is read; a missing line or one over 4096 characters is
            // rejected as invalid data.
            string? line = await child.StandardOutput.ReadLineAsync(limit.Token);
            await child.WaitForExitAsync(limit.Token);
            if (line is null || line.Length > 4096) throw new InvalidDataException();
            return JsonSerializer.Deserialize<T>(line) ?? throw new InvalidDataException();
        }
        catch (OperationCanceledException)
        {
            // On timeout the process tree is killed before the cancellation is rethrown.
            try { if (!child.HasExited) child.Kill(entireProcessTree: true); }
            catch { /* Ignore process teardown races during shutdown. */ }
            throw;
        }
    }
}
