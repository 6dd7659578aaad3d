/*
 * Runs Studio Voice on 480-sample hops in place, keeping replaced profile chains alive until they
 * go idle.
 */
namespace ZenviVel.Audio;

/// <summary>Studio Voice in the chosen profile; on a profile change the old chain fades out while the new one fades in.</summary>
internal sealed class StudioVoiceProfilesProcessor(string profile)
{
    private static readonly StudioVoiceSettings[] Profiles =
    [
        new(),
        new(WarmthDb: -0.5, BodyDb: -2.0, PresenceDb: 1.0, GainDb: 0.0, MakeupDb: 3.0, DeEssDb: -30.0),
        new(WarmthDb: 3.0, BodyDb: -2.5, ThresholdDb: -24.0, Ratio: 4.0, MakeupDb: 6.0),
        new(RumbleHz: 110.0, WarmthDb: -3.0, PresenceDb: 5.0)
    ];
    private readonly List<StudioVoiceProcessor> fading = [];
    private readonly float[] dry = new float[480], wet = new float[480];
    private int selected = StudioVoiceProfiles.Index(profile);
    private StudioVoiceProcessor chain = new(Profiles[StudioVoiceProfiles.Index(profile)]);

    public void Process(float[] hop, bool enabled, bool entitled, string profile)
    {
        // Without entitlement the hop passes through untouched and every chain state is dropped.
        if (!entitled) { fading.Clear(); chain.Reset(); return; }
        int next = StudioVoiceProfiles.Index(profile);
        // A profile change starts a fresh chain and moves the old one to fading, where it runs
        // disabled.
        if (next != selected) { fading.Add(chain); chain = new(Profiles[next]); selected = next; }
        fading.RemoveAll(old => old.Idle);
        hop.CopyTo(dry, 0);
        chain.Process(hop, enabled, true);
        foreach (var old in fading)
        {
            dry.CopyTo(wet, 0);
            old.Process(wet, false, true);
            // Only each fading chain's change to the dry input is added, so it fades out on top of
            // the new chain's output.
            for (int i = 0; i < hop.Length; i++) hop[i] += wet[i] - dry[i];
        }
    }
}
