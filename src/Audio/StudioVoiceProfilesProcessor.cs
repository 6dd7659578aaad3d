namespace ZenviVel.Audio;

internal sealed class StudioVoiceProfilesProcessor(string profile)
{
    public void Process(float[] hop, bool enabled, bool entitled, string profile) => throw new NotImplementedException();
}
