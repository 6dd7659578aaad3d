/*
 * Loads translations once from the Resources JSON files and looks up text by key and language,
 * with a fallback that treats English keys containing {0} as patterns. Localization.Current
 * exposes an indexer and raises PropertyChanged when Language changes, so bindings that watch
 * Language re-query the text. For right-to-left languages, BidirectionalText wraps Latin runs so
 * they read left to right inside the surrounding text. PublisherIdentity checks a certificate by
 * comparing its SHA-256 hash with a fixed hex value for each bundled publisher.
 */
using System.Globalization;
using System.ComponentModel;
using System.IO;
using System.Windows.Markup;
using ZenviVel.Audio;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenviVel.Services;

public sealed class Localization : INotifyPropertyChanged
{
    public static Localization Current { get; } = new();
    private string language = "en";
    /// <summary>
    /// Assigning the current value returns early, so no change notification is raised.
    /// </summary>
    public string Language { get => language; set { if (language == value) return; language = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language))); } }
    public string this[string key] => BidirectionalText.ForDisplay(
        Translator.Text(key, language),
        language);
    public event PropertyChangedEventHandler? PropertyChanged;
}

public static class Translator
{
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var merged = new Dictionary<string, Dictionary<string, string>>();
        // Files are merged in this order, so a key in the second file replaces the same key for
        // the same language from the first.
        foreach (var file in new[] { "Translations.json", "WindowsTranslations.json" })
        {
        try
        {
            // A missing, unreadable or malformed file is skipped, so Load returns whatever did
            // load, possibly an empty dictionary.
            var path = Path.Combine(AppContext.BaseDirectory, "Resources", file);
            var decoded = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
            if (decoded is null) continue;
            foreach (var (language, translations) in decoded)
            {
                if (!merged.TryGetValue(language, out var all)) merged[language] = all = [];
                foreach (var item in translations) all[item.Key] = item.Value;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return merged;
    }
    public static string Text(string key, string language = "en")
    {
        // An unknown language returns the key unchanged; this includes "en" if no file supplied
        // English entries.
        if (!Languages.TryGetValue(language, out var localized)) return key;
        if (localized.TryGetValue(key, out var value)) return value;
        // Templates are tried in array order and the first match wins. For example, "Connected to
        // {0}" becomes ^Connected\ to\ (.+?)$, so the key "Connected to Mic" captures "Mic", and
        // the localized "Connected to {0}" string has {0} replaced by that capture.
        foreach (var template in Templates)
        {
            Match match;
            // Each pattern has a 100 ms timeout; a template that times out is skipped.
            try { match = template.Expression.Match(key); }
            catch (RegexMatchTimeoutException) { continue; }
            if (!match.Success || !localized.TryGetValue(template.Key, out var format)) continue;
            // Only {0} and {1} become capture groups; a placeholder index with no matching group
            // stays as literal text.
            return Regex.Replace(format, @"\{([0-9]+)\}", placeholder =>
                int.TryParse(placeholder.Groups[1].Value, out var argument) && argument < match.Groups.Count - 1
                    ? RuntimeToken(match.Groups[argument + 1].Value, language)
                    : placeholder.Value);
        }
        return key;
    }
    /// <summary>
    /// "en" is always listed, even when nothing loaded, and the list is sorted.
    /// </summary>
    public static IReadOnlyList<string> SupportedLanguages => [.. new[] { "en" }.Concat(Languages.Keys).Distinct().Order()];
    private static string RuntimeToken(string value, string language)
    {
        // Translates fixed connecting words that may appear inside a captured value, such as "
        // (playback)".
        return value.Replace(") and ", ") " + Text("and", language) + " ")
            .Replace(" (playback)", " (" + Text("playback", language) + ")")
            .Replace(" (recording)", " (" + Text("recording", language) + ")");
    }
    /// <summary>
    /// Static fields initialize in textual order, so Languages must stay above English and
    /// Templates, which read it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Languages = Load();
    private static readonly Dictionary<string, string> English = Languages.GetValueOrDefault("en") ?? [];
    /// <summary>
    /// Only English keys containing {0} become templates.
    /// </summary>
    private static readonly (string Key, Regex Expression)[] Templates = English.Keys.Where(key => key.Contains("{0}"))
        .Select(key => (key, new Regex(
            "^" + Regex.Escape(key).Replace("\\{0}", "(.+?)").Replace("\\{1}", "(.+?)") + "$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100))))
        .ToArray();
}

internal static class BidirectionalText
{
    internal static string ForDisplay(string text, string language)
    {
        bool rightToLeft;
        // An unrecognized culture name leaves the text unchanged.
        try { rightToLeft = CultureInfo.GetCultureInfo(language).TextInfo.IsRightToLeft; }
        catch (CultureNotFoundException) { return text; }
        if (!rightToLeft || text.Length == 0) return text;
        // Runs of Latin letters, digits and symbols such as @:/.-+%, including spaces between
        // words, are wrapped in U+2066 and U+2069 (left-to-right isolate and pop isolate) so they
        // keep their order inside right-to-left text.
        return Regex.Replace(text,
            """[A-Za-z0-9][A-Za-z0-9_@:/\\.\-+%]*(?:[ \u00A0]+[A-Za-z0-9][A-Za-z0-9_@:/\\.\-+%]*)*""",
            match => "\u2066" + match.Value + "\u2069");
    }
}

public static class PublisherIdentity
{
    public const string DotNetCertificateSha256 = "B89F8F6BF4F50250528995FD16E228F1B24EE0017D8F87B0C756C1B85B82F58C";
    public const string CppCertificateSha256 = "224D2D27DCF6AF3D93044F66A040422CC28498D8C1D26100AAB1261C6B2F13C4";
    public const string VbCertificateSha256 = "6C37D5DDA6B7E880B38339E233689C302E7D26CCFDAC019B3C3F4BD16330A794";

    public static bool MatchesCertificate(ReadOnlySpan<byte> certificateDer, BundledPublisher publisher)
    {
        // Any publisher outside the three listed throws.
        var expected = publisher switch
        {
            BundledPublisher.MicrosoftDotNet => DotNetCertificateSha256,
            BundledPublisher.MicrosoftCpp => CppCertificateSha256,
            BundledPublisher.VbCable => VbCertificateSha256,
            _ => throw new ArgumentOutOfRangeException(nameof(publisher))
        };
        // Convert.ToHexString returns uppercase hex, so the constants must be uppercase to match
        // under the ordinal comparison.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(certificateDer))
            .Equals(expected, StringComparison.Ordinal);
    }
}
