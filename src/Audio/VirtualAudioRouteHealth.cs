namespace ZenviVel.Audio;

public sealed record VirtualAudioRouteHealth(bool Ready, string State, string Message)
{
    public static VirtualAudioRouteHealth Inspect(VirtualAudioRoute route, IReadOnlyList<AudioEndpointInfo> endpoints) => throw new NotImplementedException();
    public static VirtualAudioRouteHealth ForRunningRoute(VirtualAudioRoute route, AudioSetupProbe observed) => throw new NotImplementedException();
    public static bool SameEndpoints(VirtualAudioRoute? a, VirtualAudioRoute? b) => throw new NotImplementedException();
}
