/*
 * Checks Translator against its shipped translation table: German is offered, labels and templated
 * messages translate, and every Loc key in the main window has a German entry. It also checks that
 * BidirectionalText isolates Latin runs only for right-to-left languages.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenviVel.Services;

namespace ZenviVel.Tests;

public class TranslatorTests
{
    [Fact]
    public void ShippedFileOffersGerman() => Assert.Contains("de", Translator.SupportedLanguages);

    /// <summary>
    /// A language with no table, such as fr, returns the input unchanged; numbers and names in
    /// templates carry over; an untranslated trailing sentence stays in English.
    /// </summary>
    [Theory]
    [InlineData("Noise cancellation", "de", "Rauschunterdrückung")]
    [InlineData("Noise cancellation", "fr", "Noise cancellation")]
    [InlineData("ZenviVel 1.2.0 is available.", "de", "ZenviVel 1.2.0 ist verfügbar.")]
    [InlineData("Downloading update… 42%", "de", "Update wird heruntergeladen… 42 %")]
    [InlineData("Audio is ready, but Windows still reports CABLE Output. Rename it.", "de",
        "Audio ist bereit, aber Windows meldet weiterhin CABLE Output. Rename it.")]
    [InlineData("Studio Voice active. Select ZenviVel (VB-Audio Virtual Cable) in your call app.", "de",
        "Studio Voice aktiv. Wählen Sie ZenviVel (VB-Audio Virtual Cable) in Ihrer Anruf-App.")]
    public void TranslatesLabelsAndFillsTemplates(string text, string language, string expected) =>
        Assert.Equal(expected, Translator.Text(text, language));

    [Fact]
    public void EveryWindowLabelHasGerman()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output directory until it reaches the folder that holds the
        // window markup.
        while (!File.Exists(Path.Combine(directory.FullName, "src", "Views", "MainWindow.xaml")))
            directory = directory.Parent!;
        var xaml = File.ReadAllText(Path.Combine(directory.FullName, "src", "Views", "MainWindow.xaml"));
        var german = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Translations.json")))!["de"];
        // Captures the key of each {services:Loc ...} markup, with or without quotes.
        var missing = Regex.Matches(xaml, @"\{services:Loc '?([^'}]+)'?\}")
            .Select(match => match.Groups[1].Value)
            .Where(key => !german.ContainsKey(key));
        Assert.Empty(missing);
    }

    /// <summary>
    /// For Arabic the Latin run is wrapped in U+2066 and U+2069 (left-to-right isolate and pop
    /// directional isolate); English or an invalid culture name leaves the text as is.
    /// </summary>
    [Theory]
    [InlineData("ar", "اختر ZenviVel 2.0 الآن", "اختر \u2066ZenviVel 2.0\u2069 الآن")]
    [InlineData("en", "Select ZenviVel", "Select ZenviVel")]
    [InlineData("not a culture!", "Select ZenviVel", "Select ZenviVel")]
    public void BidirectionalTextIsolatesLatinRunsInRightToLeftText(string language, string text, string expected)
    {
        Assert.Equal(expected, BidirectionalText.ForDisplay(text, language));
    }
}
