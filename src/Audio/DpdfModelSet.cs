namespace ZenviVel.Audio;

internal sealed class DpdfModelSet(string directory) : IDisposable
{
    public DpdfModel Get(bool efficient) => throw new NotImplementedException();
    public DpdfModel? TryGet(bool efficient) => throw new NotImplementedException();
    public void ResetReady() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}

internal sealed class DpdfModel
{
    public void Process(float[] input, float[] output) => throw new NotImplementedException();
    public void Reset() => throw new NotImplementedException();
}
