/*
 * Runs mono float audio at a fixed 48 kHz through a voice chain and cross-fades the result with
 * the untouched input. Process sends each sample through Stage (four biquads, optional de-esser,
 * input gain, level envelope), then StudioCompress, which reads that envelope, then Protect, a
 * peak limiter. Filter, envelope, gain and blend state carry across calls, so one instance must
 * see one continuous stream, and Reset clears it all.
 */
using System;

namespace ZenviVel.Audio;

/// <summary>Tone and dynamics of a Studio Voice profile; the defaults are the original Studio settings.</summary>
internal sealed record StudioVoiceSettings(double RumbleHz = 70.0, double WarmthDb = 0.342, double BodyDb = -1.3075,
    double PresenceDb = 2.092, double GainDb = StudioVoiceProcessor.ProfileGainDb, double ThresholdDb = -18.0,
    double Ratio = 2.0, double MakeupDb = 2.0, double? DeEssDb = null);

/// <summary>Rumble filter, warmth shelf, 500 Hz body cut, presence shelf, optional de-esser, compressor and final protection limiter.</summary>
internal sealed class StudioVoiceProcessor(StudioVoiceSettings settings)
{
    internal const double ProfileGainDb = 1.17;
    internal const double ProfileColorX = -0.057;
    internal const double ProfileColorY = 0.523;
    internal const double Ceiling = 0.8912509381337456;
    private const double SampleRate = 48_000.0;
    /// <summary>
    /// At 48 kHz this is 1/960, so a full fade in or out takes 960 samples, 20 ms.
    /// </summary>
    private const double FadeStep = 1.0 / (SampleRate * 0.020);
    private const double KneeDb = 6.0;
    /// <summary>
    /// One-pole smoothing coefficients for 10 ms and 50 ms time constants.
    /// </summary>
    private static readonly double Attack = Math.Exp(-1.0 / (SampleRate * 0.010));
    private static readonly double Release = Math.Exp(-1.0 / (SampleRate * 0.050));
    /// <summary>
    /// Coefficient of a one-pole low-pass near 4.5 kHz; what it removes from the signal is treated
    /// as the sibilant band.
    /// </summary>
    private static readonly double SibilanceSplit = 1.0 - Math.Exp(-2.0 * Math.PI * 4_500.0 / SampleRate);
    private readonly double inputGain = Math.Pow(10.0, settings.GainDb / 20.0);
    private readonly double makeup = Math.Pow(10.0, settings.MakeupDb / 20.0);
    private readonly double sibilanceLimit = Math.Pow(10.0, settings.DeEssDb.GetValueOrDefault() / 20.0);

    private readonly Biquad rumble = Biquad.HighPass(settings.RumbleHz, Math.Sqrt(0.5));
    private readonly Biquad warmth = Biquad.Shelf(160.0, settings.WarmthDb, high: false);
    private readonly Biquad body = Biquad.Peak(500.0, 0.8, settings.BodyDb);
    private readonly Biquad clarity = Biquad.Shelf(3_500.0, settings.PresenceDb, high: true);
    private double envelope;
    private double sibilanceLow;
    private double sibilanceEnvelope;
    private double blend;
    private double compressorGain = 1.0;
    private double targetGain = 1.0;
    private double limiterGain = 1.0;
    private int controlSample;

    public void Process(Span<float> samples, bool enabled, bool entitled)
    {
        // Without entitlement the samples are left as they are and any partial blend is dropped at
        // once rather than faded.
        if (!entitled) { if (blend > 0.0) Reset(); return; }
        if (!enabled && blend == 0.0) return;
        for (int index = 0; index < samples.Length; index++)
        {
            ref float sample = ref samples[index];
            // A NaN or infinite sample enters the chain and the dry mix as zero.
            double dry = float.IsFinite(sample) ? sample : 0.0;
            double wet = Stage(dry);
            wet = StudioCompress(wet);
            wet = Protect(wet);
            // The wet chain keeps running during a fade-out so the blend ramps down from live
            // processed audio; blend moves one FadeStep per sample.
            blend = enabled ? Math.Min(1.0, blend + FadeStep) : Math.Max(0.0, blend - FadeStep);
            sample = (float)(dry + blend * (wet - dry));
        }
        // Once fully faded out, state is cleared so the next enable starts from silent filters and
        // unity gains.
        if (!enabled && blend == 0.0) Reset();
    }

    public bool Idle => blend == 0.0;

    public void Reset()
    {
        rumble.Reset(); warmth.Reset(); body.Reset(); clarity.Reset();
        envelope = blend = sibilanceLow = sibilanceEnvelope = 0.0; compressorGain = targetGain = limiterGain = 1.0; controlSample = 0;
    }

    private double Stage(double input)
    {
        double value = DeEss(clarity.Apply(body.Apply(warmth.Apply(rumble.Apply(input))))) * inputGain;
        double level = Math.Abs(value);
        // The envelope rises with the 10 ms constant and falls with the 50 ms one, and is measured
        // after input gain.
        double coefficient = level > envelope ? Attack : Release;
        envelope = coefficient * envelope + (1.0 - coefficient) * level;
        return value;
    }

    private double DeEss(double value)
    {
        if (settings.DeEssDb is null) return value;
        // The low-passed copy is subtracted to leave the high band; its envelope jumps up at once
        // and decays with Release.
        sibilanceLow += SibilanceSplit * (value - sibilanceLow);
        double high = value - sibilanceLow, level = Math.Abs(high);
        sibilanceEnvelope = level > sibilanceEnvelope ? level : Release * sibilanceEnvelope + (1.0 - Release) * level;
        // When the high-band envelope exceeds sibilanceLimit the high band is scaled to
        // limit/envelope; e.g. DeEssDb -20 gives a limit of 0.1, so an envelope of 0.2 keeps half
        // the high band.
        return value - high * Math.Max(0.0, 1.0 - sibilanceLimit / Math.Max(sibilanceEnvelope, 1.0e-12));
    }

    private double StudioCompress(double value)
    {
        // Gain target is recomputed on the first sample and then every 16th; compressorGain still
        // glides every sample.
        if (controlSample++ % 16 == 0)
        {
            double level = 20.0 * Math.Log10(Math.Max(envelope, 1.0e-12));
            double overshoot = level - settings.ThresholdDb;
            // Soft knee 6 dB wide: with a -18 dB threshold and ratio 2, a -12 dB level cuts 3 dB
            // (gain about 0.708), while exactly at threshold the cut is 0.375 dB.
            double reductionDb = overshoot <= -KneeDb * 0.5 ? 0.0
                : overshoot >= KneeDb * 0.5 ? overshoot * (1.0 - 1.0 / settings.Ratio)
                : (1.0 - 1.0 / settings.Ratio) * Math.Pow(overshoot + KneeDb * 0.5, 2.0) / (2.0 * KneeDb);
            targetGain = Math.Pow(10.0, -reductionDb / 20.0);
        }
        double slope = targetGain < compressorGain ? Attack : Release;
        compressorGain = slope * compressorGain + (1.0 - slope) * targetGain;
        return value * compressorGain * makeup;
    }

    private double Protect(double value)
    {
        // The gain that would bring this sample to Ceiling; the limiter drops to it instantly and
        // recovers with Release, and the clamp catches anything the smoothed gain misses.
        double needed = Math.Min(1.0, Ceiling / Math.Max(Math.Abs(value), 1.0e-12));
        limiterGain = needed < limiterGain ? needed : Release * limiterGain + (1.0 - Release) * needed;
        return Math.Clamp(value * limiterGain, -Ceiling, Ceiling);
    }

    private sealed class Biquad
    {
        private double b0, b1, b2, a1, a2, z1, z2;
        public Biquad(double b0, double b1, double b2, double a1, double a2) => (this.b0, this.b1, this.b2, this.a1, this.a2) = (b0, b1, b2, a1, a2);
        public double Apply(double input)
        {
            double output = b0 * input + z1;
            z1 = b1 * input - a1 * output + z2; z2 = b2 * input - a2 * output;
            // A non-finite result clears the state and outputs zero so one bad value cannot keep
            // poisoning later samples.
            if (!double.IsFinite(output) || !double.IsFinite(z1) || !double.IsFinite(z2)) { Reset(); return 0.0; }
            if (Math.Abs(z1) < 1.0e-24) z1 = 0.0;
            if (Math.Abs(z2) < 1.0e-24) z2 = 0.0;
            return output;
        }
        public void Reset() => z1 = z2 = 0.0;
        private static Biquad Normalize(double b0, double b1, double b2, double a0, double a1, double a2) =>
            new(b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0);
        public static Biquad HighPass(double frequency, double q)
        {
            double omega = 2.0 * Math.PI * frequency / SampleRate, cos = Math.Cos(omega), alpha = Math.Sin(omega) / (2.0 * q);
            return Normalize((1.0 + cos) / 2.0, -(1.0 + cos), (1.0 + cos) / 2.0, 1.0 + alpha, -2.0 * cos, 1.0 - alpha);
        }
        public static Biquad Peak(double frequency, double q, double gainDb)
        {
            double omega = 2.0 * Math.PI * frequency / SampleRate, cos = Math.Cos(omega), alpha = Math.Sin(omega) / (2.0 * q);
            double gain = Math.Pow(10.0, gainDb / 40.0);
            return Normalize(1.0 + alpha * gain, -2.0 * cos, 1.0 - alpha * gain, 1.0 + alpha / gain, -2.0 * cos, 1.0 - alpha / gain);
        }
        public static Biquad Shelf(double frequency, double gainDb, bool high)
        {
            double omega = 2.0 * Math.PI * frequency / SampleRate, cos = Math.Cos(omega);
            double gain = Math.Pow(10.0, gainDb / 40.0), alpha = Math.Sin(omega) * Math.Sqrt(2.0 * gain);
            if (!high)
                return Normalize(gain * (gain + 1.0 - (gain - 1.0) * cos + alpha),
                    2.0 * gain * (gain - 1.0 - (gain + 1.0) * cos), gain * (gain + 1.0 - (gain - 1.0) * cos - alpha),
                    gain + 1.0 + (gain - 1.0) * cos + alpha, -2.0 * (gain - 1.0 + (gain + 1.0) * cos), gain + 1.0 + (gain - 1.0) * cos - alpha);
            return Normalize(gain * (gain + 1.0 + (gain - 1.0) * cos + alpha),
                -2.0 * gain * (gain - 1.0 + (gain + 1.0) * cos), gain * (gain + 1.0 + (gain - 1.0) * cos - alpha),
                gain + 1.0 - (gain - 1.0) * cos + alpha, 2.0 * (gain - 1.0 - (gain + 1.0) * cos), gain + 1.0 - (gain - 1.0) * cos - alpha);
        }
    }
}
