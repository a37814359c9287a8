/*
 * Holds one speech run's backend name, per-stage millisecond timings and peak byte count.
 */
namespace FlameSending.Voice;

/// <summary>
/// As a positional record, two instances are equal only when every field matches.
/// </summary>
public sealed record SpeechMetrics(
    string Backend,
    double LoadMs,
    double HashMs,
    double PrepareMs,
    double SetupMs,
    double InferenceMs,
    double TranslationMs,
    double WallMs,
    long PeakBytes);
