namespace FlameSending.Voice;

/// <summary>UI-friendly recognized word with start and end times in seconds.</summary>
public sealed record VoicePreviewWord(string Text, double StartSeconds, double EndSeconds);

public sealed record VoicePreviewResult(string Text, VoicePreviewWord[] Words);

public sealed record VoiceAudioSnapshot(byte[] Pcm, int StartByte, int TotalBytes);

public sealed record VoicePreviewText(string CommittedText, string CurrentPartialText)
{
    /// <summary>
    /// The two parts are joined with no separator, so "Hello " + "wor" gives "Hello wor".
    /// </summary>
    public string Text => CommittedText + CurrentPartialText;
}
