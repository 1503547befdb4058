namespace PritaTro.CrabShellWin;

internal sealed class CoreProcessManager : IDisposable
{
    public CoreProcessManager(ShellHostOptions options) { }
    public Task EnsureRunningAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ConfigureCloudIdentityAsync(string coreToken, string enterpriseCode, string instanceCode, string userID, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task RestartAdapterAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public void Dispose() { }
}
