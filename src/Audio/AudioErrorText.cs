/*
 * Translates an audio error message for display; empty input gives empty text, and monitor errors
 * are wrapped in the translated Test Mode playback template.
 */
using ZenviVel.Services;

namespace ZenviVel.Audio;

internal static class AudioErrorText
{
    internal static string Display(string message, string language, bool monitor)
    {
        if (string.IsNullOrEmpty(message)) return "";
        var text = Translator.Text(message, language);
        return monitor ? Translator.Text("Test Mode playback: {0}", language).Replace("{0}", text) : text;
    }
}
