/*
 * Immutable description of an audio endpoint; Muted and VolumeScalar stay null unless set through
 * an initializer.
 */
namespace ZenviVel.Audio;

public record AudioEndpointInfo(
    string Id,
    string Name,
    string Direction,
    string State,
    string DeviceDescription,
    string? AdapterName,
    string? ControllerId,
    string? ContainerId)
{
    public bool? Muted { get; init; }
    public float? VolumeScalar { get; init; }
}
