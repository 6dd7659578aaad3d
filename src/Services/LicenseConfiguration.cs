/*
 * Immutable licensing settings, with one bundled instance whose purchase link AppServices opens.
 */
namespace ZenviVel.Services;

public sealed record LicenseConfiguration(string Endpoint, string Product, string PublicKey, string PurchaseUrl)
{
    public static LicenseConfiguration Bundled { get; } = new(
        "https://license.example/v2/activate",
        "<product-id>",
        "<public-key>",
        "https://payhip.com/buy?link=<product-id>");
}
