/*
 * Loads the two DPDFNet ONNX models lazily on background tasks and runs one of them as a per-hop
 * denoiser. DpdfModelSet keeps one load task per model: callers block with Get or poll with
 * TryGet, and ResetReady and Dispose only touch models that loaded. DpdfModel windows each
 * 480-sample hop together with the previous one, transforms it, lets the model rewrite the
 * spectrum and its recurrent state, and overlap-adds the inverse, so output lags input by one hop.
 */
using System.Globalization;
using MathNet.Numerics.IntegralTransforms;
using Microsoft.ML.OnnxRuntime;

namespace ZenviVel.Audio;

/// <summary>The Quality (DPDFNet-8) and Efficient (DPDFNet-2) models, each loaded once on first use.</summary>
internal sealed class DpdfModelSet(string directory) : IDisposable
{
    /// <summary>
    /// Slot 0 holds the Quality load and slot 1 the Efficient load; each is created on first
    /// request and kept, so a failed load stays failed.
    /// </summary>
    private readonly Task<DpdfModel>?[] loads = new Task<DpdfModel>?[2];

    public DpdfModel Get(bool efficient) => Load(efficient).GetAwaiter().GetResult();

    public DpdfModel? TryGet(bool efficient)
    {
        var load = Load(efficient);
        // Gives null while the load is still running and starts it if it never began; a load that
        // finished with an error rethrows here.
        return load.IsCompleted ? load.GetAwaiter().GetResult() : null;
    }

    public void ResetReady()
    {
        foreach (var load in loads) if (load is { IsCompletedSuccessfully: true }) load.Result.Reset();
    }

    public void Dispose()
    {
        // Disposal runs as a continuation, so a model still loading is disposed once it arrives
        // and a failed load is ignored.
        foreach (var load in loads) load?.ContinueWith(done => done.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    private Task<DpdfModel> Load(bool efficient)
    {
        var file = efficient ? "dpdfnet2_48khz_hr.onnx" : "dpdfnet8_48khz_hr.onnx";
        return loads[efficient ? 1 : 0] ??= Task.Run(() =>
        {
            // Any constructor failure, such as a missing metadata key, surfaces as an IOException
            // naming the file.
            try { return new DpdfModel(Path.Combine(directory, file)); }
            catch (Exception e) { throw new IOException("The noise cancellation model " + file + " could not be loaded. Reinstall ZenviVel. " + e.Message, e); }
        });
    }
}

/// <summary>A DPDFNet 48 kHz streaming model on ONNX Runtime with its causal STFT: 960-sample Vorbis window, 480-sample hop.</summary>
internal sealed class DpdfModel : IDisposable
{
    private const int Size = 960, Hop = 480;
    /// <summary>
    /// Applied on analysis and again on synthesis; the squares at i and i + 480 sum to one, so
    /// overlap-add restores an unchanged spectrum exactly.
    /// </summary>
    private static readonly float[] Window = [.. Enumerable.Range(0, Size).Select(i => (float)Math.Sin(Math.PI / 2 * Math.Pow(Math.Sin(Math.PI * (i + 0.5) / Size), 2)))];
    private readonly InferenceSession session;
    private readonly float[] initial, state, spectrum = new float[Size + 2], previous = new float[Hop], overlap = new float[Hop];
    private readonly OrtValue[] inputs;
    private readonly RunOptions run = new();

    public DpdfModel(string path)
    {
        using var options = new SessionOptions { IntraOpNumThreads = 1 };
        session = new InferenceSession(path, options);
        try
        {
            var metadata = session.ModelMetadata.CustomMetadataMap;
            int Count(string key) => int.Parse(metadata[key], CultureInfo.InvariantCulture);
            float[] Values(string key, int count) => [.. metadata[key].Split(',').Take(count).Select(value => float.Parse(value, CultureInfo.InvariantCulture))];
            // The state starts as zeros with the ERB normalisation values first and the spectral
            // normalisation values right after, all read from the model's custom metadata.
            initial = new float[Count("state_size")];
            var erb = Count("erb_norm_state_size");
            Values("erb_norm_init", erb).CopyTo(initial, 0);
            Values("spec_norm_init", Count("spec_norm_state_size")).CopyTo(initial, erb);
            state = (float[])initial.Clone();
            // The tensors wrap spectrum and state in place, so writing those arrays sets the next
            // Run's inputs; spectrum holds 481 complex bins interleaved real and imaginary, the
            // real-FFT layout of Math.NET.
            inputs = [OrtValue.CreateTensorValueFromMemory(spectrum, [1, 1, Size / 2 + 1, 2]), OrtValue.CreateTensorValueFromMemory(state, [state.Length])];
        }
        catch { session.Dispose(); throw; }
    }

    public void Process(float[] input, float[] output)
    {
        for (int i = 0; i < Hop; i++)
        {
            spectrum[i] = previous[i] * Window[i];
            spectrum[i + Hop] = input[i] * Window[i + Hop];
        }
        input.CopyTo(previous, 0);
        Fourier.ForwardReal(spectrum, Size, FourierOptions.NoScaling);
        using (var outputs = session.Run(run, session.InputNames, inputs, session.OutputNames))
        {
            // The second output is the next recurrent state and the first the enhanced spectrum,
            // both written back into the input buffers.
            outputs[1].GetTensorDataAsSpan<float>().CopyTo(state);
            outputs[0].GetTensorDataAsSpan<float>().CopyTo(spectrum);
        }
        Fourier.InverseReal(spectrum, Size, FourierOptions.AsymmetricScaling);
        for (int i = 0; i < Hop; i++)
        {
            output[i] = overlap[i] + spectrum[i] * Window[i];
            overlap[i] = spectrum[i + Hop] * Window[i + Hop];
        }
    }

    public void Reset()
    {
        initial.CopyTo(state, 0);
        Array.Clear(previous);
        Array.Clear(overlap);
    }

    public void Dispose()
    {
        foreach (var input in inputs) input.Dispose();
        run.Dispose();
        session.Dispose();
    }
}
