/*
 * Immutable pairing of a render endpoint id with a capture endpoint id and name.
 */
namespace ZenviVel.Audio;

public record VirtualAudioRoute(string RenderId, string CaptureId, string CaptureName);
