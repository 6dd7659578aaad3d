/*
 * Maps a stored profile id to one of four profiles, sending null or any unknown id to "studio1",
 * and gives each its index, display name and description.
 */
namespace ZenviVel.Audio;

/// <summary>Selectable tonal treatments for Studio Voice.</summary>
internal static class StudioVoiceProfiles
{
    /// <summary>
    /// Every lookup below goes through Normalize, so index 0 and "Studio" are the fallback for
    /// anything unrecognised.
    /// </summary>
    internal static string Normalize(string? id) => id is "studio2" or "studio3" or "studio4" ? id! : "studio1";

    internal static int Index(string? id) => Normalize(id) switch { "studio2" => 1, "studio3" => 2, "studio4" => 3, _ => 0 };

    internal static string Name(string? id) => Index(id) switch { 1 => "Natural", 2 => "Broadcast", 3 => "Clarity", _ => "Studio" };

    internal static string Description(string? id) => Index(id) switch
    {
        1 => "Experimental: different EQ, level adjustment and de-essing. Compare with Studio.",
        2 => "Experimental: warmer EQ and firmer compression. Compare with Studio.",
        3 => "Experimental: less boom and extra presence. Compare with Studio.",
        _ => "Uses the Preview 14 processor directly, with its original settings."
    };
}
