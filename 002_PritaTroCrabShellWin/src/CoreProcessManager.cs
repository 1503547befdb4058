using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

/// <summary>
/// Starts and keeps the local core (CoreExe) running, and hands it the signed-in cloud identity.
/// </summary>
internal sealed class CoreProcessManager : IDisposable
{
    private readonly ShellHostOptions options;
    private readonly HttpClient httpClient = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(2)
    };
    // Serializes starts and restarts; socket-drop recovery may call in while another start runs.
    private readonly SemaphoreSlim gate = new(1, 1);
    private Process? process;
    private string[]? lastIdentity;

    public CoreProcessManager(ShellHostOptions options)
    {
        this.options = options;
        // Core checks X-Crab-Token against this variable. It is made once and set in this process
        // too, so the server's core calls carry it and the started core inherits it.
        if (options.ManagedCore && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN")))
        {
            Environment.SetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN", Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        }
    }

    public async Task EnsureRunningAsync(CancellationToken cancellationToken)
    {
        // Unmanaged mode assumes something else runs the core.
        if (!options.ManagedCore)
        {
            return;
        }
        if (process is { HasExited: false } && await HealthReadyAsync(cancellationToken))
        {
            return;
        }
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A healthy core on the configured address, started by an earlier caller or by
            // someone else, is reused.
            if (await HealthReadyAsync(cancellationToken))
            {
                return;
            }
            await StartAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Empty values take the core offline; partial ones are passed on as they are.
    /// </summary>
    public async Task ConfigureCloudIdentityAsync(string coreToken, string enterpriseCode, string instanceCode, string userID, CancellationToken cancellationToken)
    {
        lastIdentity = [coreToken, enterpriseCode, instanceCode, userID];
        await EnsureRunningAsync(cancellationToken);
        await HandOverIdentityAsync(lastIdentity, cancellationToken);
    }

    public async Task RestartAdapterAsync(CancellationToken cancellationToken)
    {
        if (!options.ManagedCore)
        {
            return;
        }
        await gate.WaitAsync(cancellationToken);
        try
        {
            KillProcess();
            await StartAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Callers hold the gate. Polls health every 500 ms for 30 s and fails fast when the core
    /// exits; callers pass no deadline of their own, so this bounds itself.
    /// </summary>
    private async Task StartAsync(CancellationToken cancellationToken)
    {
        var coreExe = Path.IsPathFullyQualified(options.CoreExe)
            ? options.CoreExe
            : Path.Combine(AppContext.BaseDirectory, options.CoreExe);
        if (!File.Exists(coreExe))
        {
            throw new FileNotFoundException("Core executable was not found.", coreExe);
        }
        Directory.CreateDirectory(options.CoreRuntimeDir);
        var startInfo = new ProcessStartInfo
        {
            FileName = coreExe,
            Arguments = BuildCoreArgs(),
            WorkingDirectory = options.CoreRuntimeDir,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.EnvironmentVariables["WINCRABSHELL_AI_ROOT"] = options.AIRuntimeDir;
        foreach (var (name, path) in ExternalToolConfiguration.ConfiguredEnvironment(options.RuntimeStateDir))
        {
            startInfo.EnvironmentVariables[name] = path;
        }
        KillProcess();
        process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Start();
        var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (process.HasExited)
            {
                throw new InvalidOperationException("Core exited during startup.");
            }
            if (await HealthReadyAsync(cancellationToken))
            {
                // A restarted core starts without identity; the last one handed over is applied
                // again.
                if (lastIdentity is not null)
                {
                    await HandOverIdentityAsync(lastIdentity, cancellationToken);
                }
                return;
            }
            await Task.Delay(500, cancellationToken);
        }
        throw new TimeoutException("Timed out waiting for Core health.");
    }

    /// <summary>
    /// The generated address, socket and state arguments follow CoreArgs.
    /// </summary>
    private string BuildCoreArgs()
    {
        var args = new StringBuilder(options.CoreArgs.Trim());
        RuntimeProcessManager.AppendArg(args, "--addr", options.CoreAddr);
        RuntimeProcessManager.AppendArg(args, "--socket-addr", options.CrabCoreSocketAddr);
        RuntimeProcessManager.AppendArg(args, "--runtime-addr", options.RuntimeAddr);
        RuntimeProcessManager.AppendArg(args, "--state-dir", options.CoreRuntimeDir);
        return args.ToString();
    }

    private async Task HandOverIdentityAsync(string[] identity, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, options.CrabCoreUrl.TrimEnd('/') + "/pritatro/v1/runtime/identity");
        request.Headers.ConnectionClose = true;
        var desktopToken = Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
        if (!string.IsNullOrWhiteSpace(desktopToken))
        {
            request.Headers.TryAddWithoutValidation("X-Crab-Token", desktopToken.Trim());
        }
        request.Content = new StringContent(new JsonObject
        {
            ["core_token"] = identity[0],
            ["enterprise_code"] = identity[1],
            ["instance_code"] = identity[2],
            ["user_id"] = identity[3],
        }.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    private async Task<bool> HealthReadyAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(options.CrabCoreUrl.TrimEnd('/') + "/pritatro/v1/health", cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure counts as not ready so the poll loop keeps trying.
            return false;
        }
    }

    private void KillProcess()
    {
        if (process is not null && !process.HasExited)
        {
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch
            {
            }
        }
        process?.Dispose();
        process = null;
    }

    public void Dispose()
    {
        KillProcess();
        httpClient.Dispose();
        gate.Dispose();
    }
}
