using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    private sealed record ComponentUpdatePreparation(string UpdaterPath, string ScriptPath);

    /// <summary>
    /// The installed client release: release_version (or version) of release-manifest.json beside
    /// the program, else the program file's product version, else "0.0.0". Never empty.
    /// </summary>
    private static string InstalledReleaseVersion()
    {
        try
        {
            var manifestPath = Path.Combine(AppContext.BaseDirectory, "release-manifest.json");
            if (File.Exists(manifestPath))
            {
                var manifest = JsonNode.Parse(File.ReadAllText(manifestPath, Encoding.UTF8)) as JsonObject;
                var version = FirstNonEmpty(NodeString(manifest?["release_version"]), NodeString(manifest?["version"]));
                if (version.Length > 0) return version;
            }
        }
        catch { }
        try { return FirstNonEmpty(FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).ProductVersion ?? "", "0.0.0"); }
        catch { return "0.0.0"; }
    }

    /// <summary>
    /// Compares the numeric dot segments of two versions (a missing segment counts as 0); a
    /// leading "v" and any "-" or "+" suffix are ignored, so "v1.2" equals "1.2.0-beta+abc".
    /// Returns -1, 0 or 1.
    /// </summary>
    private static int CompareReleaseVersions(string left, string right)
    {
        static long[] Segments(string value)
        {
            var text = (value ?? "").Trim().TrimStart('v', 'V');
            int suffix = text.IndexOfAny(['-', '+']);
            if (suffix >= 0) text = text.Substring(0, suffix);
            return text.Split('.').Select(part => long.TryParse(part, out var number) ? number : 0L).ToArray();
        }
        var a = Segments(left);
        var b = Segments(right);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            long x = i < a.Length ? a[i] : 0L;
            long y = i < b.Length ? b[i] : 0L;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }

    /// <summary>
    /// Downloads the desktop component archive, checks its hash, extracts it into a staging
    /// folder under the OTA folder and writes the script that copies it over the install folder
    /// once this process has exited, then starts the program again with the same arguments.
    /// </summary>
    private async Task<ComponentUpdatePreparation> DownloadAndPrepareComponentUpdateAsync(JsonObject artifact, string releaseVersion, CancellationToken cancellationToken)
    {
        string downloadURL = NodeString(artifact["url"]).Trim();
        string expectedHash = NodeString(artifact["sha256"]).Trim().ToUpperInvariant();
        long expectedBytes = artifact["bytes"]?.GetValue<long>() ?? 0L;
        // The same contract as the web shell bundle: an absolute https URL, a 64-hex SHA-256, a
        // size and a version, all checked before any download starts.
        if (!Uri.TryCreate(downloadURL, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("desktop_component_update_https_url_required");
        }
        if (expectedHash.Length != 64 || expectedHash.Any(ch => !Uri.IsHexDigit(ch)) || expectedBytes <= 0 || releaseVersion.Length == 0)
        {
            throw new InvalidOperationException("desktop_component_update_integrity_contract_invalid");
        }
        // Only one release is staged at a time: what an earlier update left is removed first, and
        // a failure below removes the whole components folder rather than the version folder,
        // whose name comes from the cloud.
        var componentsRoot = Path.Combine(OtaStateRoot(), "components");
        if (Directory.Exists(componentsRoot))
        {
            Directory.Delete(componentsRoot, true);
        }
        string safeVer = new string(releaseVersion.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_').ToArray());
        string stagingRoot = Path.Combine(componentsRoot, safeVer);
        string filesDir = Path.Combine(stagingRoot, "files");
        Directory.CreateDirectory(filesDir);
        string archivePath = Path.Combine(stagingRoot, "desktop-components.zip");
        try
        {
            await DownloadCheckedArchiveAsync(uri, expectedHash, archivePath, "desktop_component_update", cancellationToken);
            ExtractCheckedArchive(archivePath, filesDir, "desktop_component_update");
            File.Delete(archivePath);
            return WriteComponentUpdateScript(stagingRoot, filesDir);
        }
        catch
        {
            try { Directory.Delete(componentsRoot, true); } catch { }
            throw;
        }
    }

    /// <summary>
    /// The script gets the process id to wait for as its only argument. It copies the staged
    /// files over AppContext.BaseDirectory and starts the program again with this process's
    /// command line; if the copy fails it still starts the program, so the shell comes back
    /// either way. Windows runs it with Windows PowerShell, other systems with /bin/sh.
    /// </summary>
    private static ComponentUpdatePreparation WriteComponentUpdateScript(string stagingRoot, string filesDir)
    {
        string installDir = AppContext.BaseDirectory;
        string programPath = Environment.ProcessPath!;
        var command = new List<string> { programPath };
        command.AddRange(Environment.GetCommandLineArgs().Skip(1));
        // Under Mono the program is an assembly that the runtime loads, so the new version is
        // started through the same runtime binary as this one: `mono <exe> <args>`.
        if (Type.GetType("Mono.Runtime") != null)
        {
            command.Insert(0, Process.GetCurrentProcess().MainModule!.FileName);
        }
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            static string Literal(string value) => "'" + value.Replace("'", "''") + "'";
            // Windows command-line quoting: backslashes are doubled only before a quote or the end.
            static string Argument(string value) => value.Length > 0 && value.IndexOfAny([' ', '\t', '"']) < 0
                ? value
                : "\"" + Regex.Replace(value, "(\\\\*)(\"|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value.Length > 0 ? "\\\"" : "")) + "\"";
            string scriptPath = Path.Combine(stagingRoot, "apply-update.ps1");
            string script = string.Join("\r\n",
                "param([int]$ProcessId)",
                "Wait-Process -Id $ProcessId -ErrorAction SilentlyContinue",
                // This process exits without disposing, so Core and the WebView2 runtime, which run
                // from the install folder, would keep their files locked.
                $"Get-CimInstance Win32_Process | Where-Object {{ $_.ExecutablePath -and $_.ExecutablePath.StartsWith({Literal(installDir)}, 'OrdinalIgnoreCase') }} | ForEach-Object {{ Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }}",
                $"Get-ChildItem -LiteralPath {Literal(filesDir)} -Force | Copy-Item -Destination {Literal(installDir)} -Recurse -Force",
                $"[Diagnostics.Process]::Start({Literal(command[0])}, {Literal(string.Join(" ", command.Skip(1).Select(Argument)))}) | Out-Null",
                "");
            // Windows PowerShell reads a script without a BOM in the ANSI code page, which would
            // garble non-ASCII install paths.
            File.WriteAllText(scriptPath, script, new UTF8Encoding(true));
            return new ComponentUpdatePreparation(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"),
                scriptPath);
        }
        else
        {
            static string Literal(string value) => "'" + value.Replace("'", "'\\''") + "'";
            string scriptPath = Path.Combine(stagingRoot, "apply-update.sh");
            string script = string.Join("\n",
                "while kill -0 \"$1\" 2>/dev/null; do sleep 1; done",
                $"cp -R {Literal(Path.Combine(filesDir, "."))} {Literal(installDir)}",
                "exec " + string.Join(" ", command.Select(Literal)),
                "");
            File.WriteAllText(scriptPath, script, new UTF8Encoding(false));
            return new ComponentUpdatePreparation("/bin/sh", scriptPath);
        }
    }

    /// <summary>
    /// Starts the staged updater on its own and ends this process with Environment.Exit:
    /// closing the main form would only hide it to the tray (ShellHostForm.OnFormClosing), and
    /// the updater can only replace the files once this process is gone.
    /// </summary>
    private void LaunchComponentUpdater(string updaterPath, string scriptPath, string releaseVersion)
    {
        int processId = Process.GetCurrentProcess().Id;
        string arguments = Path.GetExtension(scriptPath).Equals(".ps1", StringComparison.OrdinalIgnoreCase)
            ? $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\" -ProcessId {processId}"
            : $"\"{scriptPath}\" {processId}";
        try
        {
            TraceLifecycle("component_update_launch", $"release={releaseVersion} updater={updaterPath} script={scriptPath}");
            Process.Start(new ProcessStartInfo(updaterPath, arguments) { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex)
        {
            // The caller runs this in a fire-and-forget task, so a failed start is logged here and
            // the shell keeps running on the old version.
            TraceLifecycle("component_update_launch_failed", $"release={releaseVersion}", ex);
            return;
        }
        Environment.Exit(0);
    }

    /// <summary>
    /// GET reports the client part of the local OTA snapshot; POST runs the same component update
    /// as /api/ota/apply with scope client_components, under its own gate.
    /// </summary>
    private async Task ClientUpdateAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            var snapshot = BuildLocalOtaSnapshot();
            var result = new JsonObject();
            foreach (var name in new[] { "local_version", "current_version", "client_update_available", "component_available", "component_bytes", "force_update", "release_notes", "busy_job_count", "can_restart_safely" })
            {
                result[name] = snapshot[name]?.DeepClone();
            }
            await JsonOkAsync(context.Response, result);
            return;
        }
        RequireMethod(context, "POST");
        // As in OtaApplyAsync, a wait of zero does not queue a second update behind the first.
        if (!await clientUpdateGate.WaitAsync(0))
        {
            await JsonErrorAsync(context.Response, 409, "client_update_already_running");
            return;
        }
        try
        {
            await ApplyClientComponentsUpdateAsync(context, await ReadJsonObjectAsync(context.Request));
        }
        catch (Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
        finally
        {
            clientUpdateGate.Release();
        }
    }
}
