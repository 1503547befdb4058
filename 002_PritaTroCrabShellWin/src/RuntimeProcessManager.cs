/*
 * Starts a separate Shell Runtime executable when the runtime is managed, and waits until it
 * answers a health check. StartAsync probes health first, then launches the resolved executable
 * with either the configured argument string or one built from individual options. It then polls
 * until the runtime is healthy, exits or times out. The process it launched is kept for Dispose,
 * which kills its whole tree.
 */
using System.Diagnostics;
using System.Text;

namespace PritaTro.CrabShellWin;

internal sealed class RuntimeProcessManager : IDisposable
{
    private readonly ShellHostOptions options;
    /// <summary>
    /// Health probes bypass any system proxy, and each probe gives up after two seconds.
    /// </summary>
    private readonly HttpClient httpClient = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(2)
    };
    private Process? process;

    public RuntimeProcessManager(ShellHostOptions options)
    {
        this.options = options;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!options.ManagedRuntime)
        {
            return;
        }

        // If something already answers health, no process is launched and process stays null, so
        // Dispose has nothing to kill.
        if (await HealthReadyAsync(cancellationToken))
        {
            return;
        }

        var runtimeExe = ResolveRuntimeExe();
        if (!File.Exists(runtimeExe))
        {
            throw new FileNotFoundException("Shell Runtime executable was not found.", runtimeExe);
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = runtimeExe,
            Arguments = BuildRuntimeArgs(),
            WorkingDirectory = Path.GetDirectoryName(runtimeExe) ?? AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        process.Start();

        // Checks every 500 ms for up to 20 seconds. Slow probes that hit the two-second timeout
        // reduce the number of attempts, and an early exit fails at once.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (process.HasExited)
            {
                throw new InvalidOperationException("Shell Runtime exited during startup.");
            }

            if (await HealthReadyAsync(cancellationToken))
            {
                return;
            }

            await Task.Delay(500, cancellationToken);
        }

        throw new TimeoutException("Timed out waiting for Shell Runtime health.");
    }

    private string ResolveRuntimeExe()
    {
        // A relative name is resolved against the application directory; for example,
        // runtime\shell.exe becomes BaseDirectory\runtime\shell.exe.
        return Path.IsPathFullyQualified(options.RuntimeExe)
            ? options.RuntimeExe
            : Path.Combine(AppContext.BaseDirectory, options.RuntimeExe);
    }

    private string BuildRuntimeArgs()
    {
        // A non-blank RuntimeArgs replaces all generated arguments.
        if (!string.IsNullOrWhiteSpace(options.RuntimeArgs))
        {
            return options.RuntimeArgs;
        }

        var args = new StringBuilder();
        AppendArg(args, "--addr", options.RuntimeAddr);
        AppendArg(args, "--cloud-url", options.CrabCloudUrl);
        AppendArg(args, "--core-url", options.CrabCoreUrl);
        AppendArg(args, "--core-socket-addr", options.CrabCoreSocketAddr);
        AppendArg(args, "--state-dir", options.RuntimeStateDir);
        // Produces name=value pairs; for example, state dir C:\My Data\ gives --state-dir="C:\My
        // Data\\".
        return args.ToString().Trim();
    }

    private async Task<bool> HealthReadyAsync(CancellationToken cancellationToken)
    {
        try
        {
            var healthUri = new Uri(new Uri(options.RuntimeUrl), "/api/health");
            using var response = await httpClient.GetAsync(healthUri, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure, including an invalid RuntimeUrl, a timeout or cancellation, counts as
            // not ready.
            return false;
        }
    }

    private static string QuoteArg(string value)
    {
        // Only values with spaces are quoted; embedded quotes are escaped only inside that branch,
        // and trailing backslashes are doubled so the closing quote is not escaped.
        return value.Contains(' ') ? "\"" + value.Replace("\"", "\\\"") + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"" : value;
    }

    internal static void AppendArg(StringBuilder builder, string name, string? value)
    {
        // Blank values drop the option entirely instead of passing an empty value.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        if (builder.Length > 0)
        {
            builder.Append(' ');
        }
        builder.Append(name);
        builder.Append('=');
        builder.Append(QuoteArg(value));
    }

    /// <summary>
    /// Kills only a process this instance started that is still running, and ignores errors from
    /// the kill.
    /// </summary>
    public void Dispose()
    {
        httpClient.Dispose();
        if (process is not null && !process.HasExited)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }
        process?.Dispose();
    }
}
