/*
 * Picks the UI language: a supported explicit setting, or under "system" the current UI culture's
 * full name and then its two-letter code, falling back to English.
 */
using System.Globalization;

namespace ZenviVel.Services;

internal static class LanguagePreference
{
    internal static bool FollowsSystem(string setting) => setting == "system";

    internal static string Resolve(string setting)
    {
        var supported = Translator.SupportedLanguages;
        var culture = CultureInfo.CurrentUICulture;
        string[] candidates = FollowsSystem(setting) ? [culture.Name, culture.TwoLetterISOLanguageName] : [setting];
        return candidates.FirstOrDefault(supported.Contains) ?? "en";
    }
}
