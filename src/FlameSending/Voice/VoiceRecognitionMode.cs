/*
 * Maps the five recognition mode strings to a language, to the transcription mode used for
 * previews, and to byte codes 0 to 4 and back; any other string or byte throws ArgumentException.
 */
namespace FlameSending.Voice;

/// <summary>Keeps the closed vocabulary for recognition and translation in one place.</summary>
public static class VoiceRecognitionMode
{
    public static bool IsSupported(string mode) => mode is "transcribe" or "translate" or "transcribe_ru" or "transcribe_uk" or "translate_uk";
    public static bool IsTranslation(string mode) => mode is "translate" or "translate_uk";
    /// <summary>
    /// A translation mode previews as the transcription mode of its language, so "translate" gives
    /// "transcribe_ru"; "transcribe" has language auto and also gives "transcribe_ru".
    /// </summary>
    public static string SourceMode(string mode) => Language(mode) == "uk" ? "transcribe_uk" : "transcribe_ru";

    public static string Language(string mode) => mode switch
    {
        "transcribe" => "auto",
        "translate" or "transcribe_ru" => "ru",
        "translate_uk" or "transcribe_uk" => "uk",
        _ => throw new ArgumentException("Unsupported recognition mode.")
    };

    /// <summary>
    /// Encode and Decode are inverses over the five modes.
    /// </summary>
    public static byte Encode(string mode) => mode switch
    {
        "transcribe" => 0,
        "translate" => 1,
        "transcribe_ru" => 2,
        "transcribe_uk" => 3,
        "translate_uk" => 4,
        _ => throw new ArgumentException("Unsupported recognition mode.")
    };

    public static string Decode(byte code) => code switch
    {
        0 => "transcribe",
        1 => "translate",
        2 => "transcribe_ru",
        3 => "transcribe_uk",
        4 => "translate_uk",
        _ => throw new ArgumentException("Unsupported recognition mode.")
    };
}
