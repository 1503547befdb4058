/*
 * Builds the shell's startup settings from command-line arguments, then environment variables,
 * then built-in defaults, taking the first one found for each value. Parse resolves the runtime
 * state directory first because the device identity and the core and AI runtime directories are
 * derived from it. It also resolves each URL before the address that falls back to that URL's host
 * and port. The resulting record holds only strings, flags and numbers, and SocketAddr converts
 * the socket address string into an endpoint each time it is read.
 */
namespace PritaTro.CrabShellWin;

/// <summary>
/// Width and Height come only from --width and --height; every other setting can also come from an
/// environment variable.
/// </summary>
internal sealed record ShellHostOptions(
    string RuntimeUrl,
    bool ManagedCore,
    bool ManagedRuntime,
    string CoreExe,
    string CoreArgs,
    string CoreRuntimeDir,
    string AIRuntimeDir,
    string CoreAddr,
    string RuntimeExe,
    string RuntimeArgs,
    string RuntimeAddr,
    bool ExternalRuntime,
    string RuntimeStateDir,
    DesktopDeviceIdentity DeviceIdentity,
    string CrabCloudUrl,
    string CrabCoreUrl,
    string CrabCoreSocketAddr,
    string WindowTitle,
    int Width,
    int Height)
{
    /// <summary>
    /// The core socket address as an endpoint; the framed socket calls connect by its address and
    /// port.
    /// </summary>
    internal System.Net.IPEndPoint SocketAddr => new(
        System.Net.IPAddress.Parse(CrabCoreSocketAddr[..CrabCoreSocketAddr.LastIndexOf(':')]),
        int.Parse(CrabCoreSocketAddr[(CrabCoreSocketAddr.LastIndexOf(':') + 1)..]));

    internal static string ResolveRuntimeStateDir(string[] args)
    {
        // The --runtime-state-dir argument wins over the environment variable, which wins over a
        // Runtime folder under the user's local application data.
        return GetArg(args, "--runtime-state-dir")
               ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_RUNTIME_STATE_DIR")
               ?? Path.Combine(
                   Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                   "PritaTro",
                   "CrabShellWin",
                   "Runtime");
    }

    public static ShellHostOptions Parse(string[] args)
    {
        // Managed mode stays on unless the flag is given or the variable is a recognised false
        // value, so an unset or unrecognised value such as "maybe" leaves it enabled.
        var managedCore = !HasFlag(args, "--no-managed-core") && !IsFalsey(Environment.GetEnvironmentVariable("WINCRAB_SHELL_MANAGED_CORE"));
        var managedRuntime = !HasFlag(args, "--no-managed-runtime") && !IsFalsey(Environment.GetEnvironmentVariable("WINCRAB_SHELL_MANAGED_RUNTIME"));
        var runtimeUrl = GetArg(args, "--url")
                         ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_RUNTIME_URL")
                         ?? "http://127.0.0.1:19390/web/";
        var runtimeExe = GetArg(args, "--runtime-exe")
                         ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_RUNTIME_EXE")
                         ?? "crabshell-runtime.exe";
        var runtimeArgs = GetArg(args, "--runtime-args")
                          ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_RUNTIME_ARGS")
                          ?? "";
        // This relies on runtimeUrl already being resolved, so the address follows an overridden
        // URL unless it is set explicitly.
        var runtimeAddr = GetArg(args, "--runtime-addr")
                          ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_RUNTIME_ADDR")
                          ?? RuntimeAddrFromUrl(runtimeUrl);
        // Unlike the managed flags, this defaults to off and needs the flag or a recognised true
        // value to turn on.
        var externalRuntime = HasFlag(args, "--external-runtime")
                              || IsTruthy(Environment.GetEnvironmentVariable("WINCRAB_SHELL_EXTERNAL_RUNTIME"));
        // This must run before the identity and directory defaults below, which all build on it.
        var runtimeStateDir = ResolveRuntimeStateDir(args);
        // Each of the three optional overrides is passed as null when neither its argument nor its
        // variable is set.
        var deviceIdentity = DesktopDeviceIdentity.LoadOrCreate(
            runtimeStateDir,
            GetArg(args, "--instance-code")
                ?? Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_INSTANCE_CODE"),
            GetArg(args, "--machine-id")
                ?? Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_MACHINE_ID"),
            GetArg(args, "--host-name")
                ?? Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_HOST_NAME"));
        var crabCloudUrl = GetArg(args, "--cloud-url")
                           ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_CRABCLOUD_URL")
                           ?? "https://shell-cloud.example/wincrabshell/cloud";
        var crabCoreUrl = GetArg(args, "--core-url")
                          ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_CRABCORE_URL")
                          ?? "http://127.0.0.1:19190";
        var coreExe = GetArg(args, "--core-exe")
                      ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_CRABCORE_EXE")
                      ?? "WinCrabCore.exe";
        var coreArgs = GetArg(args, "--core-args")
                       ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_CRABCORE_ARGS")
                       ?? "--run";
        var coreRuntimeDir = GetArg(args, "--core-runtime-dir")
                             ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_CRABCORE_RUNTIME_DIR")
                             ?? Path.Combine(
                                 runtimeStateDir,
                                 "core");
        var aiRuntimeDir = GetArg(args, "--ai-runtime-dir")
                           ?? Environment.GetEnvironmentVariable("WINCRABSHELL_AI_ROOT")
                           ?? Path.Combine(
                               runtimeStateDir,
                               "ai");
        var coreAddr = GetArg(args, "--core-addr")
                       ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_CRABCORE_ADDR")
                       ?? AddrFromUrl(crabCoreUrl, "127.0.0.1:19190");
        var crabCoreSocketAddr = GetArg(args, "--core-socket-addr")
                                 ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_CRABCORE_SOCKET_ADDR")
                                 ?? "127.0.0.1:39280";
        var title = GetArg(args, "--title")
                    ?? Environment.GetEnvironmentVariable("WINCRAB_SHELL_TITLE")
                    ?? "小蟹AI";
        // A missing, non-numeric, zero or negative width or height falls back to the default, for
        // example --width=-5 gives 1280.
        var width = ParseInt(GetArg(args, "--width"), 1280);
        var height = ParseInt(GetArg(args, "--height"), 820);
        return new ShellHostOptions(
            runtimeUrl,
            managedCore,
            managedRuntime,
            coreExe,
            coreArgs,
            coreRuntimeDir,
            aiRuntimeDir,
            coreAddr,
            runtimeExe,
            runtimeArgs,
            runtimeAddr,
            externalRuntime,
            runtimeStateDir,
            deviceIdentity,
            crabCloudUrl,
            crabCoreUrl,
            crabCoreSocketAddr,
            title,
            width,
            height);
    }

    /// <summary>
    /// Returns the value of the first matching argument, written either as two tokens ("--url x")
    /// or joined ("--url=x"), or null if none matches.
    /// </summary>
    private static string? GetArg(string[] args, string name)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // The two-token form matches the name case-sensitively and is skipped when the name is
            // the last token, so the search continues.
            if (args[i] == name && i + 1 < args.Length)
            {
                return args[i + 1];
            }

            // The joined form matches case-insensitively, and "--url=" yields an empty string
            // rather than null, which stops the environment fallback.
            if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                return args[i][(name.Length + 1)..];
            }
        }

        return null;
    }

    private static int ParseInt(string? value, int fallback)
    {
        return int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
    }

    private static bool HasFlag(string[] args, string name)
    {
        // Flags match case-insensitively anywhere in the arguments, including tokens that GetArg
        // consumed as values.
        return args.Any(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsTruthy(string? value)
    {
        // Only 1, true, yes and on count; IsFalsey is its counterpart, and a value matching
        // neither leaves each caller's default in place.
        return value is not null
               && (value.Equals("1", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("on", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsFalsey(string? value)
    {
        return value is not null
               && (value.Equals("0", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("false", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("no", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("off", StringComparison.OrdinalIgnoreCase));
    }

    private static string RuntimeAddrFromUrl(string runtimeUrl)
    {
        return AddrFromUrl(runtimeUrl, "127.0.0.1:19390");
    }

    private static string AddrFromUrl(string url, string fallback)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsDefaultPort)
        {
            return fallback;
        }

        return uri.Host + ":" + uri.Port;
    }
}
