/*
 * Checks language resolution, the setup helpers when not running on Windows, and the publisher
 * certificate check. The language tests swap CurrentUICulture and restore it afterwards. The
 * certificate test builds a short-lived self-signed certificate with an ECDsa key.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZenviVel.Services;

namespace ZenviVel.Tests;

public class SetupTests
{
    [Theory]
    [InlineData("de-AT")]
    [InlineData("en-GB")]
    [InlineData("pt-BR")]
    [InlineData("ja")]
    public void SystemLanguageFollowsUiCulture(string tag)
    {
        var previous = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(tag);
        try
        {
            // The expected value is the first supported choice among the full tag, its two-letter
            // prefix and en. For example, de-AT falls back to de when only de is supported.
            var expected = new[] { tag, tag[..2], "en" }.First(Translator.SupportedLanguages.Contains);
            Assert.Equal(expected, LanguagePreference.Resolve("system"));
            // "system" is the value that follows the operating system language.
            Assert.True(LanguagePreference.FollowsSystem("system"));
        }
        finally { CultureInfo.CurrentUICulture = previous; }
    }

    [Fact]
    public void ExplicitLanguageIsKeptWhenSupported()
    {
        Assert.All(Translator.SupportedLanguages, language => Assert.Equal(language, LanguagePreference.Resolve(language)));
        // An unsupported explicit language resolves to en, and an explicit language does not
        // follow the system.
        Assert.Equal("en", LanguagePreference.Resolve("xx"));
        Assert.False(LanguagePreference.FollowsSystem("en"));
    }

    [Fact]
    public async Task SetupOffWindowsRunsNothing()
    {
        // Installing prerequisites, installing the driver and opening driver removal are each
        // expected to report unsupported-platform. Each result has no installer exit code and a
        // helper exit code of 1.
        SetupResult[] results =
        [
            await SetupCoordinator.InstallPrerequisitesAsync(false),
            await SetupCoordinator.InstallDriverAsync(true),
            await SetupCoordinator.OpenDriverRemovalAsync()
        ];
        Assert.All(results, result =>
        {
            Assert.Equal("unsupported-platform", result.Status);
            Assert.Null(result.InstallerExitCode);
            Assert.Equal(1, result.HelperExitCode);
        });
        // The native runtime probe also reports the runtime as unavailable.
        Assert.False(SetupCoordinator.ProbeNativeRuntime().Available);
    }

    [Fact]
    public void PublisherIdentityRefusesOtherCertificates()
    {
        using var key = ECDsa.Create();
        // A certificate created here, self-signed and valid for one day, with a publisher-style
        // subject name.
        using var certificate = new CertificateRequest("CN=Microsoft Corporation", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // The certificate must match none of the BundledPublisher values.
        Assert.All(Enum.GetValues<BundledPublisher>(),
            publisher => Assert.False(PublisherIdentity.MatchesCertificate(certificate.RawData, publisher)));
    }
}
