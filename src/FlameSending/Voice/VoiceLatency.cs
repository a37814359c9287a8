namespace FlameSending.Voice;

/// <summary>Durations of each phase of the voice pipeline, in milliseconds, from stopping the recording to inserting the text.</summary>
public sealed record VoiceLatency(double AudioFinalizationMs, double AudioPreparationMs, double ModelWaitMs, double InferenceMs, double TranslationMs, double InsertionMs, double TotalAfterStopMs);
