/*
 * An audio device's id, display name, default flag and availability.
 */
namespace ZenviVel.Audio;

public record AudioDeviceInfo(string Id, string Name, bool IsDefault = false)
{
    public bool IsAvailable { get; init; } = true;
}
