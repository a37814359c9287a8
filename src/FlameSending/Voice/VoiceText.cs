/*
 * Collapses runs of control, format and whitespace characters to one space and optionally strips
 * punctuation. It appends a space unless the result is empty.
 */
using System;
using System.Text.RegularExpressions;
namespace FlameSending.Voice;

public static class VoiceText
{
    public static string Prepare(string text, VoiceSettings settings)
    {
        text = Regex.Replace(text, @"[\p{Cc}\p{Cf}\s]+", " ").Trim();
        if (!settings.AddPunctuation) text = Regex.Replace(text, @"[.,!?;:…]+", "");
        return text.Length == 0 ? "" : text + (settings.AddSpace ? " " : "");
    }
}
