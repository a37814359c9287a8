/*
 * Defines the speech recognition contract and enums for the voice capture state and its overlay's
 * state, preset and size.
 */
using System.IO.Pipes;

namespace FlameSending.Voice;

public interface ISpeechEngine
{
    /// <summary>
    /// Takes raw PCM audio with model and mode strings and returns the recognized text as a string.
    /// </summary>
    Task<string> RecognizeAsync(byte[] pcm, string model, string mode, CancellationToken cancellation);
}

public enum VoiceState { Idle, Recording, Processing }

public enum VoiceOverlayState { Hidden, Listening, Processing, Error, Inserted }
public enum VoiceOverlayPreset { Full, Compact, Minimal, TextOnly, IndicatorOnly }
public enum VoiceOverlaySize { Small, Medium, Large }
