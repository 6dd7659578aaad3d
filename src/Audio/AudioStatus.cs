/*
 * A snapshot of audio state, levels, profile and virtual device.
 */
namespace ZenviVel.Audio;

public record AudioStatus(string State, string Message, double InputLevel, double OutputLevel,
    string ActiveProfile, bool VirtualDeviceAvailable, bool Running, string VirtualCaptureName);
