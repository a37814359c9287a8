namespace FlameSending.Voice;

public sealed partial class SpeechEngine
{
    /// <summary>
    /// Takes the worker's stage, exception type and HRESULT from a stderr signal line into the
    /// diagnostics; any other line is ignored. Never throws. Called under diagnosticLock.
    /// </summary>
    private void ReadSafeSignal(string line)
    {
        if (WorkerSignal.Read(line) is not { } signal) return;
        diagnostic = diagnostic with
        {
            WorkerStage = signal.Stage,
            WorkerException = signal.Exception == "none" ? "none" : SafeType(signal.Exception),
            WorkerHResult = signal.HResult,
        };
    }
}
