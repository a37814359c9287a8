using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using FlameSending.Shared;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace FlameSending.Voice.Worker;

/// <summary>
/// The speech worker that SpeechEngine runs from VoiceEngine/ beside the app, and that
/// VoiceRuntimeRecovery runs to check and repair the Visual C++ runtime. stdout carries only the
/// protocol (the ready line and one JSON reply per frame); stderr carries WorkerSignal lines.
/// </summary>
internal static class Program
{
    /// <summary>Above about 2 hours of 16 kHz 16-bit audio a frame is refused.</summary>
    const int MaxFrame = 256 << 20;
    static readonly Stream Output = Console.OpenStandardOutput();
    static string stage = "start";

    static async Task<int> Main(string[] args)
    {
        // Anything written through Console goes to stderr, so stdout stays the protocol's.
        Console.SetOut(Console.Error);
        Stage("start");
        try
        {
            switch (args)
            {
                case ["--serve", var model, var backend and ("auto" or "cpu"), var threads] when int.TryParse(threads, out var count) && count is >= 1 and <= 64:
                    await ServeAsync(model, backend, count);
                    return 0;
                case ["--runtime-check"]:
                    Reply(Probe());
                    return 0;
                case ["--runtime-install"]:
                    var result = await VoiceRuntimePolicy.EnsureAsync(Probe, VerifyInstaller, RunInstallerAsync);
                    Reply(result);
                    return result.HelperExit;
                default:
                    throw new ArgumentException("Usage: --serve <model> <auto|cpu> <threads> | --runtime-check | --runtime-install");
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(WorkerSignal.Format(stage, error));
            return 1;
        }
    }

    static void Stage(string name)
    {
        stage = name;
        Console.Error.WriteLine(WorkerSignal.Format(name));
    }

    /// <summary>One JSON line; the default encoder escapes everything outside ASCII.</summary>
    static void Reply<T>(T value)
    {
        Output.Write(JsonSerializer.SerializeToUtf8Bytes(value));
        Output.WriteByte((byte)'\n');
        Output.Flush();
    }

    static async Task ServeAsync(string model, string backend, int threads)
    {
        Stage("model-load");
        var watch = Stopwatch.StartNew();
        RuntimeOptions.RuntimeLibraryOrder = backend == "cpu" ? [RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx] : [RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx];
        if (!File.Exists(model)) throw new FileNotFoundException("Model not found.");
        using var factory = WhisperFactory.FromPath(model, new WhisperFactoryOptions { UseGpu = backend == "auto" });
        // Building a processor loads the model now, so a broken one fails before the ready line.
        using (factory.CreateBuilder().WithThreads(threads).Build()) { }
        Stage("ready");
        Reply(new { ready = true, backend = RuntimeOptions.LoadedLibrary?.ToString() ?? "Cpu", loadMs = watch.ElapsedMilliseconds, preview = true });

        // Frames are read while one is processed, so a zero-length frame can cancel the preview in
        // flight; while idle it is ignored. Every other frame gets exactly one reply, in order.
        var frames = Channel.CreateUnbounded<(byte Mode, byte[] Pcm, CancellationTokenSource? Preview)>();
        CancellationTokenSource? inFlight = null;
        var reader = Task.Run(async () =>
        {
            try
            {
                var input = Console.OpenStandardInput();
                var header = new byte[5];
                while (await input.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false) == header.Length)
                {
                    var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length == 0) { Volatile.Read(ref inFlight)?.Cancel(); continue; }
                    if (length is < 0 or > MaxFrame) throw new InvalidDataException("Bad frame length.");
                    var pcm = new byte[length];
                    await input.ReadExactlyAsync(pcm);
                    var preview = (header[4] & 0x80) != 0 ? new CancellationTokenSource() : null;
                    if (preview is not null) Volatile.Write(ref inFlight, preview);
                    await frames.Writer.WriteAsync((header[4], pcm, preview));
                }
            }
            finally { frames.Writer.Complete(); }
        });
        await foreach (var (mode, pcm, preview) in frames.Reader.ReadAllAsync())
        {
            var name = VoiceRecognitionMode.Decode((byte)(mode & 0x7F));
            if (preview is null) Reply(await RecognizeAsync(factory, threads, name, pcm));
            else
            {
                Reply(await PreviewAsync(factory, threads, name, pcm, preview.Token));
                Interlocked.CompareExchange(ref inFlight, null, preview);
            }
        }
        await reader;
        Stage("exit");
    }

    static WhisperProcessorBuilder Builder(WhisperFactory factory, int threads, string mode)
    {
        var builder = factory.CreateBuilder().WithThreads(threads).WithLanguage(VoiceRecognitionMode.Language(mode));
        return VoiceRecognitionMode.IsTranslation(mode) ? builder.WithTranslate() : builder;
    }

    /// <summary>16-bit little-endian mono PCM to samples in -1..1.</summary>
    static float[] Samples(byte[] pcm)
    {
        var samples = new float[pcm.Length / 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2)) / 32768f;
        return samples;
    }

    static async Task<object> RecognizeAsync(WhisperFactory factory, int threads, string mode, byte[] pcm)
    {
        Stage("recognize");
        var watch = Stopwatch.StartNew();
        var samples = Samples(pcm);
        var prepareMs = watch.Elapsed.TotalMilliseconds;
        watch.Restart();
        using var processor = Builder(factory, threads, mode).Build();
        var setupMs = watch.Elapsed.TotalMilliseconds;
        watch.Restart();
        var text = "";
        await foreach (var segment in processor.ProcessAsync(samples)) text += segment.Text;
        var inferenceMs = watch.Elapsed.TotalMilliseconds;
        Stage("idle");
        return new
        {
            text = text.Trim(), prepareMs, setupMs, inferenceMs,
            translationMs = VoiceRecognitionMode.IsTranslation(mode) ? inferenceMs : 0,
            peakBytes = Process.GetCurrentProcess().PeakWorkingSet64,
        };
    }

    /// <summary>
    /// The text, and its whole words with their times in seconds from the frame's start: a token
    /// that begins with a space starts a word. A cancelled preview answers with no text.
    /// </summary>
    static async Task<object> PreviewAsync(WhisperFactory factory, int threads, string mode, byte[] pcm, CancellationToken cancellation)
    {
        Stage("preview");
        var text = "";
        var words = new List<(string Text, long Start, long End)>();
        try
        {
            // DisposeAsync waits for a cancelled pass to stop; a plain Dispose during processing throws.
            await using var processor = Builder(factory, threads, mode).WithTokenTimestamps().Build();
            await foreach (var segment in processor.ProcessAsync(Samples(pcm), cancellation))
            {
                text += segment.Text;
                foreach (var token in segment.Tokens ?? [])
                {
                    // Special tokens ([_BEG_], [_TT_n], <|endoftext|>) carry no text.
                    if (string.IsNullOrEmpty(token.Text) || token.Text.StartsWith("[_") || token.Text.StartsWith("<|")) continue;
                    if (words.Count == 0 || token.Text.StartsWith(' ')) words.Add((token.Text, token.Start, token.End));
                    else words[^1] = (words[^1].Text + token.Text, words[^1].Start, token.End);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { text = ""; words.Clear(); }
        Stage("idle");
        return new
        {
            text = text.Trim(),
            // Token times are in 10 ms units.
            words = words.Where(w => w.Text.Trim().Length > 0).Select(w => new { text = w.Text.Trim(), start = w.Start / 100.0, end = w.End / 100.0 }),
        };
    }

    static readonly string NativeFolder = Path.Combine(AppContext.BaseDirectory, "runtimes",
        (OperatingSystem.IsWindows() ? "win-" : OperatingSystem.IsMacOS() ? "macos-" : "linux-") + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());

    /// <summary>
    /// Loads the Visual C++ runtime's libraries (Windows), then the CPU runtime's own, and keeps
    /// the first loader error of each.
    /// </summary>
    static VoiceRuntimeProbe Probe()
    {
        Stage("runtime-check");
        var native = new[] { "ggml-base-whisper", "ggml-cpu-whisper", "ggml-whisper", "whisper" }
            .Select(name => Path.Combine(NativeFolder, OperatingSystem.IsWindows() ? name + ".dll" : OperatingSystem.IsMacOS() ? "lib" + name + ".dylib" : "lib" + name + ".so")).ToArray();
        var exists = native.All(File.Exists);
        var componentError = OperatingSystem.IsWindows() ? new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" }.Select(LoadError).FirstOrDefault(e => e != 0) : 0;
        var nativeError = exists ? native.Select(LoadError).FirstOrDefault(e => e != 0) : 0;
        var (registered, bundled) = Registration();
        return new VoiceRuntimeProbe(componentError == 0, exists, nativeError, componentError, registered) { BundledVersionInstalled = bundled };
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern nint LoadLibraryW(string name);

    /// <summary>The Win32 loader error (126 module missing, 127 entry missing), 0 when it loads.</summary>
    static int LoadError(string library)
    {
        if (!OperatingSystem.IsWindows()) return NativeLibrary.TryLoad(library, out _) ? 0 : 126;
        return LoadLibraryW(library) != 0 ? 0 : Marshal.GetLastPInvokeError();
    }

    /// <summary>Whether the x64 Visual C++ runtime is registered, and at the bundled version or later.</summary>
    static (bool Registered, bool Bundled) Registration()
    {
        if (!OperatingSystem.IsWindows()) return (false, false);
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
        var installed = key?.GetValue("Installed") is 1;
        var version = Version.TryParse((key?.GetValue("Version") as string)?.TrimStart('v'), out var found) ? found : null;
        return (installed, installed && version >= Version.Parse(VoiceRuntimePolicy.InstallerVersion));
    }

    static readonly string Installer = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Prerequisites", "VC_redist.x64.exe"));

    static bool VerifyInstaller()
    {
        Stage("installer-verify");
        if (!File.Exists(Installer)) return false;
        using var file = File.OpenRead(Installer);
        return Convert.ToHexString(SHA256.HashData(file)).Equals(VoiceRuntimePolicy.InstallerSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Runs the installer elevated and returns its exit code; a declined prompt is 1223.</summary>
    static async Task<int> RunInstallerAsync(string arguments)
    {
        Stage("installer-run");
        try
        {
            using var setup = Process.Start(new ProcessStartInfo(Installer, arguments) { UseShellExecute = true, Verb = "runas" }) ?? throw new InvalidOperationException();
            await setup.WaitForExitAsync();
            return setup.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception error) when (error.NativeErrorCode == 1223) { return 1223; }
    }
}
