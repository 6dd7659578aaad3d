namespace ZenviVel.Services;

public sealed record LicenseActivationResult(bool Succeeded, string Message);

public sealed class LicenseService : IDisposable
{
    public event EventHandler? Changed;
    public bool CanProcess => throw new NotImplementedException();
    public bool IsActivated => throw new NotImplementedException();
    public string ActivationKey => throw new NotImplementedException();
    public string Badge => throw new NotImplementedException();
    public string Status => throw new NotImplementedException();
    public Task InitializeAsync(CancellationToken token) => throw new NotImplementedException();
    public Task<LicenseActivationResult> ActivateAsync(string key, CancellationToken token) => throw new NotImplementedException();
    public Task DeactivateAsync(CancellationToken token) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
