using System.Globalization;
using System.Text.RegularExpressions;

namespace FlameSending.Voice;

/// <summary>
/// The speech worker's stderr signal line, one per stage:
/// "FLAME-WORKER stage=model-load exception=none hresult=00000000". The worker writes it;
/// SpeechEngine.ReadSafeSignal reads it. Only fixed stage names and exception type names travel,
/// never a message or a path.
/// </summary>
public static class WorkerSignal
{
    static readonly Regex Pattern = new(@"\AFLAME-WORKER stage=([a-z0-9-]{1,40}) exception=([A-Za-z0-9]{1,90}) hresult=([0-9A-F]{8})\z", RegexOptions.CultureInvariant);

    public static string Format(string stage, Exception? error = null) =>
        $"FLAME-WORKER stage={stage} exception={error?.GetType().Name ?? "none"} hresult={error?.HResult ?? 0:X8}";

    /// <summary>Null for any other line.</summary>
    public static (string Stage, string Exception, int HResult)? Read(string line)
    {
        var match = Pattern.Match(line);
        return match.Success ? (match.Groups[1].Value, match.Groups[2].Value, int.Parse(match.Groups[3].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)) : null;
    }
}
