/*
 * Runs the real speech worker executable as a child process and checks its stdin/stdout/stderr
 * protocol. Start launches it from the folder baked into the test assembly. Frame builds the
 * binary audio messages written to stdin. Finish drains both output streams and waits for exit.
 * Results come back as JSON lines on stdout, and stage signals on stderr are parsed with
 * WorkerSignal.Read.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using FlameSending.Shared;
using FlameSending.Voice;
using Xunit;

namespace FlameSending.Tests;

/// <summary>The speech worker, run as the app runs it, on a tiny model made here.</summary>
public class WorkerTests
{
    /// <summary>
    /// The worker's build folder comes from an AssemblyMetadata entry keyed "WorkerFolder", and
    /// Single fails if it is absent or duplicated.
    /// </summary>
    static readonly string Folder = typeof(WorkerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "WorkerFolder").Value!;

    static Process Start(params string[] arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Folder, OperatingSystem.IsWindows() ? "FlameSending.Voice.Worker.exe" : "FlameSending.Voice.Worker"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    /// <summary>
    /// A frame is a 4-byte little-endian payload length in bytes, one mode byte, then 16-bit
    /// little-endian samples of a sine of amplitude 3000. For 8000 samples the frame is 5 + 16000
    /// bytes with length 16000. An all-zero 5-byte frame is what the tests send as a cancel.
    /// </summary>
    static byte[] Frame(byte mode, int samples)
    {
        var frame = new byte[5 + samples * 2];
        BinaryPrimitives.WriteInt32LittleEndian(frame, samples * 2);
        frame[4] = mode;
        for (var i = 0; i < samples; i++) BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(5 + i * 2), (short)(3000 * Math.Sin(i / 10.0)));
        return frame;
    }

    static async Task<(int Exit, string[] Output, string[] Signals)> Finish(Process worker)
    {
        // Both streams are read concurrently before waiting, so a full stderr or stdout pipe
        // cannot block the worker from exiting. The wait is bounded at two minutes.
        var output = worker.StandardOutput.ReadToEndAsync();
        var errors = worker.StandardError.ReadToEndAsync();
        Assert.True(worker.WaitForExit(120_000));
        return (worker.ExitCode, (await output).Split('\n', StringSplitOptions.RemoveEmptyEntries), (await errors).Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public async Task ServesFramesInOrderAndExitsAtEndOfInput()
    {
        var model = Path.Combine(TestSetup.Folder(), "ggml-tiny-test.bin");
        TinyWhisperModel.Write(model);
        using var worker = Start("--serve", model, "cpu", "2");
        var ready = JsonDocument.Parse(worker.StandardOutput.ReadLine()!).RootElement;
        Assert.True(ready.GetProperty("ready").GetBoolean() && ready.GetProperty("preview").GetBoolean());
        Assert.Equal("Cpu", ready.GetProperty("backend").GetString());
        Assert.True(ready.GetProperty("loadMs").GetDouble() >= 0);

        var input = worker.StandardInput.BaseStream;
        // The 0x80 bit marks a frame as a preview. At 16000 samples per second, 60 * 16000 samples
        // is a minute of audio.
        input.Write(new byte[5]); // a cancel while idle is ignored
        // The cancel arrives while Whisper processes a minute-long preview (seconds uncancelled).
        input.Write(Frame((byte)(0x80 | VoiceRecognitionMode.Encode("transcribe_uk")), 60 * 16000));
        input.Flush();
        // The pause lets the worker start on the long preview, so the following cancel lands
        // mid-inference.
        await Task.Delay(500);
        input.Write(new byte[5]);
        input.Write(Frame(VoiceRecognitionMode.Encode("translate"), 16000));
        input.Write(Frame((byte)(0x80 | VoiceRecognitionMode.Encode("transcribe")), 8000));
        input.Close();
        var (exit, lines, signals) = await Finish(worker);

        Assert.Equal(0, exit);
        // Three answers are expected: the empty result of the cancelled preview, the full
        // translate result with timings, and the short preview.
        Assert.Equal(3, lines.Length);
        Assert.Equal("""{"text":"","words":[]}""", lines[0]);
        var full = JsonDocument.Parse(lines[1]).RootElement;
        foreach (var field in new[] { "prepareMs", "setupMs", "inferenceMs", "translationMs" }) Assert.True(full.GetProperty(field).GetDouble() >= 0);
        Assert.True(full.GetProperty("peakBytes").GetInt64() > 0);
        Assert.Equal(JsonValueKind.String, full.GetProperty("text").ValueKind);
        foreach (var preview in lines[2..].Select(line => JsonDocument.Parse(line).RootElement))
        {
            Assert.Equal(JsonValueKind.String, preview.GetProperty("text").ValueKind);
            Assert.All(preview.GetProperty("words").EnumerateArray(), word => Assert.True(word.GetProperty("end").GetDouble() >= word.GetProperty("start").GetDouble()));
        }
        Assert.All(lines, line => Assert.True(line.All(char.IsAscii)));
        // Every stderr line must parse as a signal, opening with start, model-load, ready and
        // ending with exit after stdin closes.
        var stages = signals.Select(WorkerSignal.Read).ToArray();
        Assert.All(stages, stage => Assert.NotNull(stage));
        Assert.Equal(["start", "model-load", "ready"], stages[..3].Select(s => s!.Value.Stage));
        Assert.Equal("exit", stages[^1]!.Value.Stage);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MissingOrBrokenModelFailsTheStart(bool broken)
    {
        var model = Path.Combine(TestSetup.Folder(), "ggml-base.bin");
        // The broken case writes a four-byte header value followed by three stray bytes, which the
        // native loader cannot load. Otherwise the file is expected not to exist.
        if (broken) File.WriteAllBytes(model, [.. BitConverter.GetBytes(0x67676d6c), 1, 2, 3]);
        using var worker = Start("--serve", model, "auto", "1");
        // Closing stdin at once means only the model load can produce the failure.
        worker.StandardInput.Close();
        var (exit, lines, signals) = await Finish(worker);

        Assert.NotEqual(0, exit);
        Assert.DoesNotContain(lines, line => line.Contains("\"ready\""));
        // A model the native loader rejects aborts the process; the last signal names the stage.
        var last = signals.Select(WorkerSignal.Read).Last(signal => signal is not null)!.Value;
        Assert.Equal("model-load", last.Stage);
        // Only the missing file gives a managed exception with the file-not-found HRESULT. The
        // broken one may abort natively.
        if (!broken) Assert.Equal(("FileNotFoundException", unchecked((int)0x80070002)), (last.Exception, last.HResult));
    }

    [Fact]
    public async Task RuntimeCommandsAnswerOneJsonLine()
    {
        var (exit, lines, _) = await Finish(Start("--runtime-check"));
        var probe = JsonSerializer.Deserialize<VoiceRuntimeProbe>(Assert.Single(lines))!;
        // On this test machine the runtime check must report the native file present and healthy.
        Assert.Equal((0, true, true), (exit, probe.NativeFileExists, probe.Healthy));

        (exit, lines, _) = await Finish(Start("--runtime-install"));
        var result = JsonSerializer.Deserialize<RuntimeRepairResult>(Assert.Single(lines))!;
        // With a healthy runtime, install ends as AlreadyPresent with exit 0, matching
        // EnsureAsync's early stop.
        Assert.Equal((RuntimeRepairOutcome.AlreadyPresent, 0), (result.Outcome, exit));

        (exit, lines, var signals) = await Finish(Start("--serve", "model.bin"));
        // --serve with only a model path is rejected: exit 1 with an ArgumentException as the last
        // signal.
        Assert.Equal((1, "ArgumentException"), (exit, WorkerSignal.Read(signals[^1])?.Exception));
    }
}
