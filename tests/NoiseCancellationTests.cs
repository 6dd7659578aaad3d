/*
 * Checks DpdfModelSet and DpdfModel using tiny ONNX graphs written into a temporary folder under
 * the file names the set loads. Each graph takes a 481-bin complex spectrum and a two-value state.
 * It either multiplies the spectrum by the state or returns a fixed spectrum, so the expected
 * output is easy to predict: the input delayed by one 480-sample hop, or a flat level. Loading
 * runs in the background, so TryGet is polled until it yields a model or throws.
 */
using Onnx;
using ZenviVel.Audio;

namespace ZenviVel.Tests;

public sealed class NoiseCancellationTests : IDisposable
{
    /// <summary>
    /// File name of the model that Get loads for false; when it is missing or broken, the
    /// IOException names it.
    /// </summary>
    private const string Quality = "dpdfnet8_48khz_hr.onnx";
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(directory, true);

    // A DPDFNet stand-in: spectrum times state, so it is the identity only when the metadata start values (1, 1) are laid in;
    // with a fixed answer it returns that spectrum whatever it is given.
    private void WriteModel(string file, float[]? answer = null)
    {
        // Declares a float tensor input or output with fixed dimensions.
        static ValueInfoProto Value(string name, params long[] dims)
        {
            var shape = new TensorShapeProto();
            foreach (var dim in dims) shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = dim });
            return new() { Name = name, Type = new() { TensorType = new() { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape } } };
        }
        // Uses IR version 8 with opset 13. The spec tensor is 1×1×481×2, holding the real and
        // imaginary parts of 481 bins, and the two-value state is passed through unchanged.
        var model = new ModelProto
        {
            IrVersion = 8,
            OpsetImport = { new OperatorSetIdProto { Version = 13 } },
            Graph = new()
            {
                Name = "stream",
                Input = { Value("spec", 1, 1, 481, 2), Value("state", 2) },
                Output = { Value("spec_e", 1, 1, 481, 2), Value("state_out", 2) },
                Node =
                {
                    answer is null
                        ? new NodeProto { OpType = "Mul", Input = { "spec", "state" }, Output = { "spec_e" } }
                        : new NodeProto { OpType = "Constant", Output = { "spec_e" }, Attribute = { new AttributeProto { Name = "value",
                            Type = AttributeProto.Types.AttributeType.Tensor, T = new() { DataType = (int)TensorProto.Types.DataType.Float, Dims = { 1, 1, 481, 2 }, FloatData = { answer } } } } },
                    new NodeProto { OpType = "Identity", Input = { "state" }, Output = { "state_out" } },
                },
            },
        };
        // The metadata sizes the state at 2, with one value each for the ERB norm and the spectrum
        // norm, and sets both norm start values to 1.
        foreach (var (key, value) in new[] { ("state_size", "2"), ("erb_norm_state_size", "1"), ("spec_norm_state_size", "1"), ("erb_norm_init", "1"), ("spec_norm_init", "1") })
        {
            model.MetadataProps.Add(new StringStringEntryProto { Key = key, Value = value });
        }
        model.WriteToFile(Path.Combine(directory, file));
    }

    [Fact]
    public void ProcessReturnsTheInputOneHopLaterAndScalesTheAnswerBackAndResetStartsAfresh()
    {
        WriteModel(Quality);
        var answer = new float[962];
        // The fixed answer puts 960 in the real part of the first bin and zero everywhere else.
        answer[0] = 960;
        WriteModel("dpdfnet2_48khz_hr.onnx", answer);
        using var models = new DpdfModelSet(directory);
        // Get(false) returns the multiplying graph loaded from the Quality file.
        var model = models.Get(false);
        var random = new Random(5);
        // Four hops of 480 values in [-0.5, 0.5) from a seeded generator, so both runs see
        // identical input.
        var hops = Enumerable.Range(0, 4).Select(_ => Enumerable.Range(0, 480).Select(_ => random.NextSingle() - 0.5f).ToArray()).ToArray();
        float[][] Run() => [.. hops.Select(hop => { var output = new float[480]; model.Process(hop, output); return output; })];

        var first = Run();
        // ResetReady must clear the model state and overlap so that a second run repeats the first
        // exactly.
        models.ResetReady();
        var again = Run();

        // The first hop comes out silent, and each later hop returns the previous input within
        // 1e-5.
        Assert.All(first[0], sample => Assert.Equal(0f, sample, 1e-6f));
        for (int hop = 1; hop < hops.Length; hop++)
        {
            for (int i = 0; i < 480; i++) Assert.Equal(hops[hop - 1][i], first[hop][i], 1e-5f);
        }
        for (int hop = 0; hop < hops.Length; hop++)
        {
            for (int i = 0; i < 480; i++) Assert.Equal(first[hop][i], again[hop][i], 1e-6f);
        }

        // Get(true) returns the fixed-answer graph, whose output does not depend on its input.
        var fixedAnswer = models.Get(true);
        var overlap = new float[480];
        for (int hop = 0; hop < 3; hop++)
        {
            fixedAnswer.Process(hops[hop], overlap);
            // From the second hop on, every sample is expected to lie between 1 and 1.42.
            if (hop > 0) Assert.All(overlap, sample => Assert.InRange(sample, 1f, 1.42f));
        }
    }

    [Fact]
    public async Task TryGetReturnsNullUntilTheBackgroundLoadIsDone()
    {
        WriteModel("dpdfnet2_48khz_hr.onnx");
        using var models = new DpdfModelSet(directory);

        // Right after construction the model is still loading, so TryGet returns null instead of
        // waiting.
        Assert.Null(models.TryGet(true));
        DpdfModel? model;
        while ((model = models.TryGet(true)) is null) await Task.Delay(5);

        // Get returns the same instance that the background load produced.
        Assert.Same(model, models.Get(true));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not a model")]
    public async Task AModelThatCannotLoadIsThrownByGetAndTryGet(string? content)
    {
        // The null row leaves the file missing; the other row writes text that is not a model.
        if (content is not null) File.WriteAllText(Path.Combine(directory, Quality), content);
        using (var models = new DpdfModelSet(directory))
        {
            // Get surfaces the load failure as an IOException that names the file.
            Assert.Contains(Quality, Assert.Throws<IOException>(() => models.Get(false)).Message);
        }
        using var background = new DpdfModelSet(directory);

        Assert.Null(background.TryGet(false));
        // TryGet first returns null while loading, then throws the load failure once it is known.
        await Assert.ThrowsAsync<IOException>(async () => { while (background.TryGet(false) is null) await Task.Delay(5); });
    }
}
