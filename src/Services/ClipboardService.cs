namespace ZenviVel.Services;

internal static class ClipboardService
{
    internal static Task<bool> TryCopyAsync(string text, CancellationToken token) => throw new NotImplementedException();
}
