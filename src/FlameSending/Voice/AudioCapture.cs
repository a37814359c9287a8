/*
 * Records mono 16 kHz 16-bit PCM from a chosen input device into a memory buffer capped at 60
 * seconds. Start resolves the device, clears the buffer and hooks the device events. Each
 * DataAvailable chunk is appended under the lock, raises Level with the chunk's loudness, and
 * stops recording once the cap is reached. RecordingStopped completes a pending task with a copy
 * of the buffer, which StopAsync awaits before disposing the device and clearing the buffer.
 * Callers can read partial audio during recording, and Rejection screens a finished clip as too
 * short or silent.
 */
using NAudio.Wave;

namespace FlameSending.Voice;

public sealed record MicrophoneDevice(int Index, string Id, string Name);
public sealed class AudioCaptureService : IDisposable
{
    public event Action<float>? Level;
    public event Action? Ended;
    WaveInEvent? capture;
    TaskCompletionSource<byte[]>? completed;
    readonly MemoryStream buffer = new();
    readonly object gate = new();
    /// <summary>
    /// 60 s × 16000 samples/s × 2 bytes = 1,920,000 bytes.
    /// </summary>
    public const int MaximumBytes = 60 * 16000 * 2;
    public int RecordedBytes { get { lock (gate) return (int)buffer.Length; } }
    public byte[] Snapshot() { lock (gate) return buffer.ToArray(); }
    public VoiceAudioSnapshot RollingSnapshot(int requestedStart, int maximumBytes)
    {
        lock (gate)
        {
            var end = (int)buffer.Length;
            // Takes at most maximumBytes from the end, rounded down to an even byte so samples
            // stay aligned; e.g. end 100000, maximum 32000, requested 50000 gives start 68000, and
            // a requested 3 with a large maximum gives start 2.
            var start = Math.Clamp(Math.Max(requestedStart, end - maximumBytes), 0, end) / 2 * 2;
            return new(buffer.GetBuffer().AsSpan(start, end - start).ToArray(), start, end);
        }
    }
    public static MicrophoneDevice[] Enumerate()
    {
        var result = new List<MicrophoneDevice>();
        for (var i = 0; i < WaveIn.DeviceCount; i++)
        {
            var c = WaveIn.GetCapabilities(i);
            // The id joins the product GUID and name, so two identical devices share an id and
            // Resolve will reject it.
            result.Add(new(i, c.ProductGuid + "|" + c.ProductName, c.ProductName));
        }
        return result.ToArray();
    }
    public static int Resolve(string id, MicrophoneDevice[] microphones)
    {
        // Throws unless the id is non-empty and matches exactly one device; a missing or
        // duplicated id both fail.
        if (id.Length == 0 || microphones.Count(m => m.Id == id) != 1) throw new InvalidOperationException("microphone");
        return microphones.Single(m => m.Id == id).Index;
    }
    public void Start(string id)
    {
        if (capture is not null) throw new InvalidOperationException("busy");
        buffer.SetLength(0);
        completed = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        capture = new WaveInEvent { DeviceNumber = Resolve(id, Enumerate()), WaveFormat = new(16000, 16, 1), BufferMilliseconds = 50 };
        capture.DataAvailable += (_, e) =>
        {
            bool stop;
            lock (gate)
            {
                // Once the buffer is full, allowed becomes 0 and further chunks are dropped.
                var allowed = Math.Min(e.BytesRecorded, MaximumBytes - (int)buffer.Length);
                buffer.Write(e.Buffer, 0, allowed);
                stop = buffer.Length >= MaximumBytes;
            }
            // Loudness is measured on the whole chunk, including bytes that did not fit into the
            // buffer.
            Level?.Invoke(Rms(e.Buffer.AsSpan(0, e.BytesRecorded)));
            if (stop) capture?.StopRecording();
        };
        capture.RecordingStopped += (_, e) =>
        {
            // TrySet is used so a second completion attempt is ignored; a device error surfaces as
            // InvalidOperationException from StopAsync.
            lock (gate)
                if (e.Exception is null) completed.TrySetResult(buffer.ToArray());
                else completed.TrySetException(new InvalidOperationException("microphone"));
            Ended?.Invoke();
        };
        // On a failed start the device is cleared so Start can be called again.
        try { capture.StartRecording(); } catch { capture.Dispose(); capture = null; throw; }
    }
    public async Task<byte[]> StopAsync()
    {
        // Returns an empty array when nothing is recording.
        var active = capture; if (active is null || completed is null) return [];
        // If the stop event does not arrive within 5 s, WaitAsync throws, but the finally block
        // still disposes the device and empties the buffer.
        try { active.StopRecording(); return await completed.Task.WaitAsync(TimeSpan.FromSeconds(5)); }
        finally { active.Dispose(); capture = null; lock (gate) buffer.SetLength(0); }
    }
    public static float Rms(ReadOnlySpan<byte> pcm)
    {
        double sum = 0;
        for (var i = 0; i + 1 < pcm.Length; i += 2) { var v = (BitConverter.ToInt16(pcm[i..(i + 2)]) / 32768d); sum += v * v; }
        // Averages over samples, not bytes; a lone trailing byte is ignored, and fewer than two
        // bytes gives 0.
        return pcm.Length < 2 ? 0 : (float)Math.Sqrt(sum / (pcm.Length / 2));
    }
    /// <summary>
    /// 16000 bytes is half a second in this format; quieter clips below an RMS of 0.003 count as
    /// silence.
    /// </summary>
    public static string? Rejection(byte[] pcm) => pcm.Length < 16000 ? "short" : Rms(pcm) < 0.003f ? "silence" : null;
    public void Dispose() { capture?.Dispose(); capture = null; buffer.Dispose(); }
}
