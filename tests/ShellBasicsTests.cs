/*
 * Covers parts that work without signing in: the runtime's health, session, web page and error
 * answers, device identity creation and reuse, and the lifecycle log's line format and rotation.
 * Option parsing from switches, environment variables and defaults is covered as well. The options
 * test changes process-wide environment variables, so it sits in a collection that runs alone,
 * saves every variable first and restores them all in finally. Each file-based test uses a fresh
 * folder under the temp path named by a new GUID.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin.Tests;

/// <summary>Tests that set process environment variables run alone, after every parallel test.</summary>
[CollectionDefinition(nameof(ShellBasicsEnvironment), DisableParallelization = true)]
public sealed class ShellBasicsEnvironment;

public class ShellBasicsTests
{
    /// <summary>
    /// Each call gives a new GUID in N form, so no two tests share a folder; the folder itself is
    /// not created here.
    /// </summary>
    private static string NewDir() => Path.Combine(Path.GetTempPath(), "crabshell-tests", Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task HealthSessionWebPageRedirectsAndErrorsAreAnswered()
    {
        using var host = await ShellHost.StartAsync(withCore: false);
        var (status, health) = await host.GetAsync("/api/health");
        Assert.Equal(200, status);
        Assert.Equal("wincrabshell-ui-runtime", health["data"]!["service"]!.GetValue<string>());
        Assert.Equal(host.Options.DeviceIdentity.InstanceCode, health["data"]!["device_identity"]!["instance_code"]!.GetValue<string>());
        var (sessionStatus, session) = await host.GetAsync("/api/session");
        Assert.Equal(200, sessionStatus);
        // Before sign-in, logged_in is absent rather than false.
        Assert.Null(session["data"]!["logged_in"]);

        // Redirects are turned off so the 302 and its Location are seen instead of followed, and
        // no proxy is used for the loopback address.
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });
        using (var page = await http.GetAsync(host.Url + "/web/"))
        {
            Assert.Equal(200, (int)page.StatusCode);
            Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
            Assert.Contains("<title>小蟹AI</title>", await page.Content.ReadAsStringAsync());
        }
        foreach (var path in new[] { "/", "/web" })
        {
            using var redirect = await http.GetAsync(host.Url + path);
            Assert.Equal(302, (int)redirect.StatusCode);
            // OriginalString gives the Location exactly as sent, a relative path here.
            Assert.Equal("/web/", redirect.Headers.Location!.OriginalString);
        }

        var (missingAsset, missingAssetBody) = await host.GetAsync("/web/missing.js");
        Assert.Equal((404, "web_asset_not_found"), (missingAsset, missingAssetBody["msg"]!.GetValue<string>()));
        var (unknown, unknownBody) = await host.GetAsync("/api/no-such-route");
        Assert.Equal((404, "not_found"), (unknown, unknownBody["msg"]!.GetValue<string>()));
        var (wrongMethod, wrongMethodBody) = await host.PostAsync("/api/health");
        Assert.Equal((405, "method_not_allowed"), (wrongMethod, wrongMethodBody["msg"]!.GetValue<string>()));

        // Started again after it was disposed, the runtime reports its closed listener instead of
        // returning as if it served.
        var disposed = new EmbeddedShellRuntimeServer(ShellHostOptions.Parse(["--url", "http://127.0.0.1:" + ShellHost.FreePort() + "/web/", "--runtime-state-dir", NewDir(), "--no-managed-core"]));
        await disposed.StartAsync(CancellationToken.None);
        disposed.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => disposed.StartAsync(CancellationToken.None));
    }

    [Fact]
    public void DeviceIdentityIsCreatedOnceAndThenOnlyLoaded()
    {
        // Configured values are trimmed, blanks are filled in, and the file wins on later starts.
        var dir = NewDir();
        // Padded, null and blank inputs: "  inst-1 " becomes inst-1, the null machine id becomes
        // machine- plus 48 hex digits, and the blank host name becomes the machine name.
        var created = DesktopDeviceIdentity.LoadOrCreate(dir, "  inst-1 ", null!, " ");
        Assert.Equal("inst-1", created.InstanceCode);
        Assert.Matches("^machine-[0-9a-f]{48}$", created.MachineID);
        Assert.Equal(Environment.MachineName, created.HostName);
        // The second call's different arguments are ignored once the file exists; the result
        // equals the first and only one file is in the folder.
        Assert.Equal(created, DesktopDeviceIdentity.LoadOrCreate(dir, "inst-2", "machine-2", "host-2"));
        Assert.Single(Directory.GetFiles(dir));

        // Without a configured instance code, a legacy session with both codes is taken over.
        dir = NewDir();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "account_session.json"),
            """{"binding":{"instance":{"instance_code":"legacy-inst","machine_id":"legacy-machine","host_name":"legacy-host"}}}""");
        // The machine id given here does not override the one in the legacy session.
        var legacy = DesktopDeviceIdentity.LoadOrCreate(dir, null!, "ignored-machine", null!);
        Assert.Equal(("legacy-inst", "legacy-machine", "legacy-host"), (legacy.InstanceCode, legacy.MachineID, legacy.HostName));
        // ...but a configured instance code comes before it.
        File.Delete(Path.Combine(dir, "device_identity.json"));
        var configured = DesktopDeviceIdentity.LoadOrCreate(dir, "inst-3", null!, null!);
        Assert.Equal("inst-3", configured.InstanceCode);
        // The configured code wins, and the machine id is generated afresh rather than taken from
        // the legacy session, whose id lacks the machine- prefix.
        Assert.StartsWith("machine-", configured.MachineID);

        // A legacy session with only one of the codes counts as absent: a fresh identity is made.
        dir = NewDir();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "account_session.json"), """{"binding":{"instance":{"instance_code":"legacy-inst"}}}""");
        // A generated instance code is desktop- followed by 24 hex digits.
        Assert.Matches("^desktop-[0-9a-f]{24}$", DesktopDeviceIdentity.LoadOrCreate(dir, null!, null!, null!).InstanceCode);

        // An invalid configured code is refused and nothing is stored.
        dir = NewDir();
        Assert.Throws<InvalidDataException>(() => DesktopDeviceIdentity.LoadOrCreate(dir, "bad code!", null!, null!));
        Assert.False(File.Exists(Path.Combine(dir, "device_identity.json")));

        // A corrupt or mistyped stored file fails the load and is not replaced.
        dir = NewDir();
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "device_identity.json");
        // Two bad files: a JSON array where an object is expected, and a stored instance_code that
        // is a number.
        foreach (var stored in new[] { "[]", """{"schema":"wincrabshell.desktop_device_identity.v1","instance_code":7,"machine_id":"m","host_name":"h","created_at":"2024-01-01T00:00:00Z"}""" })
        {
            File.WriteAllText(path, stored);
            Assert.ThrowsAny<Exception>(() => DesktopDeviceIdentity.LoadOrCreate(dir, "inst-4", null!, null!));
            // The file text is unchanged after each failed load.
            Assert.Equal(stored, File.ReadAllText(path));
        }
    }

    [Fact]
    public void LifecycleLogAppendsLinesAndRotatesPastFiveMiB()
    {
        var dir = NewDir();
        var path = Path.Combine(dir, "shell_lifecycle.log");
        // The first write also creates the folder, which NewDir does not.
        ShellLifecycleLog.Write(dir, "step_one", "detail=1");
        ShellLifecycleLog.Write(dir, "step_two", error: new InvalidOperationException("boom"));
        // Each line is one JSON object, with the event under ev, details under details and the
        // exception under error.
        var lines = File.ReadAllLines(path).Select(line => JsonNode.Parse(line)!).ToArray();
        Assert.Equal(["step_one", "step_two"], lines.Select(line => line["ev"]!.GetValue<string>()));
        Assert.Equal("detail=1", lines[0]["details"]!.GetValue<string>());
        Assert.Equal(typeof(InvalidOperationException).FullName, lines[1]["error"]!["type"]!.GetValue<string>());

        // Exactly 5 MiB does not rotate; past it, the live file and .1/.2 shift up and .3 is overwritten.
        File.WriteAllText(path, new string('x', 5 * 1024 * 1024 - Environment.NewLine.Length) + Environment.NewLine);
        // This write takes the file past 5 MiB yet no .1 appears, so rotation depends on the size
        // before the write.
        ShellLifecycleLog.Write(dir, "at_limit");
        Assert.False(File.Exists(path + ".1"));
        // The live file is now over 5 MiB, so the next write rotates it.
        File.WriteAllText(path + ".1", "one");
        File.WriteAllText(path + ".2", "two");
        File.WriteAllText(path + ".3", "three");
        // Captured before the write, because after rotation .1 must hold exactly this text.
        var full = File.ReadAllText(path);
        ShellLifecycleLog.Write(dir, "after_rotation");
        Assert.Equal(full, File.ReadAllText(path + ".1"));
        Assert.Equal("one", File.ReadAllText(path + ".2"));
        Assert.Equal("two", File.ReadAllText(path + ".3"));
        // After rotation the live file holds only the one new line.
        Assert.Equal("after_rotation", JsonNode.Parse(File.ReadAllLines(path).Single())!["ev"]!.GetValue<string>());

        // A folder that cannot be made (a file is in the way) is swallowed, never thrown.
        ShellLifecycleLog.Write(Path.Combine(path + ".3", "sub"), "unwritable");
    }
}

[Collection(nameof(ShellBasicsEnvironment))]
public class ShellOptionsEnvironmentTests
{
    [Fact]
    public void OptionsTakeSwitchThenVariableThenDefault()
    {
        // Every variable the parser may read is saved and then cleared, so values from the machine
        // running the tests cannot reach the parser.
        var names = new[] { "WINCRAB_SHELL_CRABCLOUD_URL", "WINCRAB_SHELL_MANAGED_CORE", "WINCRAB_SHELL_MANAGED_RUNTIME", "WINCRAB_SHELL_EXTERNAL_RUNTIME", "WINCRAB_SHELL_RUNTIME_STATE_DIR", "WINCRAB_SHELL_RUNTIME_URL", "WINCRAB_SHELL_RUNTIME_ADDR", "WINCRAB_SHELL_CRABCORE_URL", "WINCRAB_SHELL_CRABCORE_ADDR", "WINCRAB_SHELL_TITLE" };
        var saved = names.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        var state = Path.Combine(Path.GetTempPath(), "crabshell-tests", Guid.NewGuid().ToString("N"));
        // The helper always puts the state folder first, so every parse resolves into this test's
        // own folder.
        ShellHostOptions Parse(params string[] args) => ShellHostOptions.Parse(["--runtime-state-dir", state, .. args]);
        try
        {
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);

            // Defaults; the runtime address follows the URL's port, a default port falls back.
            var defaults = Parse();
            Assert.Equal("https://shell-cloud.example/wincrabshell/cloud", defaults.CrabCloudUrl);
            Assert.True(defaults.ManagedCore && defaults.ManagedRuntime && !defaults.ExternalRuntime);
            Assert.Equal(("127.0.0.1:19390", "127.0.0.1:19190"), (defaults.RuntimeAddr, defaults.CoreAddr));
            Assert.Equal((Path.Combine(state, "core"), Path.Combine(state, "ai")), (defaults.CoreRuntimeDir, defaults.AIRuntimeDir));
            Assert.Equal((1280, 820), (defaults.Width, defaults.Height));
            Assert.Equal(("127.0.0.1:4455", "127.0.0.1:19390", "10.0.0.2:7000"),
                (Parse("--url", "http://127.0.0.1:4455/web/").RuntimeAddr, Parse("--url", "http://127.0.0.1/web/").RuntimeAddr, Parse("--core-url", "http://10.0.0.2:7000").CoreAddr));
            // An explicit --runtime-addr wins over the port taken from --url.
            Assert.Equal("127.0.0.1:1", Parse("--url", "http://127.0.0.1:4455/web/", "--runtime-addr", "127.0.0.1:1").RuntimeAddr);

            // The variable beats the default, the switch beats the variable, in both switch forms.
            Environment.SetEnvironmentVariable("WINCRAB_SHELL_CRABCLOUD_URL", "http://from-variable");
            Assert.Equal("http://from-variable", Parse().CrabCloudUrl);
            Assert.Equal("http://from-switch", Parse("--cloud-url", "http://from-switch").CrabCloudUrl);
            Assert.Equal("http://from-switch", Parse("--CLOUD-URL=http://from-switch").CrabCloudUrl);
            // The spaced form compares the name exactly, and a trailing name without a value is skipped.
            Assert.Equal("http://from-variable", Parse("--CLOUD-URL", "http://from-switch").CrabCloudUrl);
            Assert.Equal("http://from-variable", Parse("--cloud-url").CrabCloudUrl);
            Environment.SetEnvironmentVariable("WINCRAB_SHELL_RUNTIME_STATE_DIR", Path.Combine(state, "from-variable"));
            // ResolveRuntimeStateDir with no arguments takes the variable, while Parse still uses
            // the --runtime-state-dir the helper adds.
            Assert.Equal(Path.Combine(state, "from-variable"), ShellHostOptions.ResolveRuntimeStateDir([]));
            Assert.Equal(state, Parse().RuntimeStateDir);

            // Managed modes stay on unless the switch or a falsey variable (0/false/no/off) turns them off.
            foreach (var (value, on) in new[] { ("OFF", false), ("0", false), ("No", false), ("false", false), ("2", true), ("", true), ("disabled", true) })
            {
                Environment.SetEnvironmentVariable("WINCRAB_SHELL_MANAGED_CORE", value);
                Environment.SetEnvironmentVariable("WINCRAB_SHELL_MANAGED_RUNTIME", value);
                var parsed = Parse();
                Assert.True((on, on) == (parsed.ManagedCore, parsed.ManagedRuntime), "managed variable " + value);
            }
            Environment.SetEnvironmentVariable("WINCRAB_SHELL_MANAGED_CORE", "yes");
            Assert.False(Parse("--NO-MANAGED-CORE").ManagedCore);
            // The = form with a value of 1 leaves ManagedCore on here, with the variable set to
            // yes.
            Assert.True(Parse("--no-managed-core=1").ManagedCore);
            Assert.False(Parse("--no-managed-runtime").ManagedRuntime);

            // The external runtime stays off unless the switch or a truthy variable (1/true/yes/on) turns it on.
            foreach (var (value, on) in new[] { ("ON", true), ("1", true), ("Yes", true), ("true", true), ("2", false), ("0", false), ("enabled", false) })
            {
                Environment.SetEnvironmentVariable("WINCRAB_SHELL_EXTERNAL_RUNTIME", value);
                Assert.True(on == Parse().ExternalRuntime, "external variable " + value);
            }
            // Cleared so the switch below is the only thing that can turn the external runtime on.
            Environment.SetEnvironmentVariable("WINCRAB_SHELL_EXTERNAL_RUNTIME", null);
            Assert.True(Parse("--external-runtime").ExternalRuntime);

            // Width and height come only from switches; zero, negative or non-numeric fall back.
            var sized = Parse("--width", "1600", "--height=900");
            Assert.Equal((1600, 900), (sized.Width, sized.Height));
            sized = Parse("--width", "0", "--height", "-5");
            // Zero and -5 each fall back on their own, to 1280 and 820.
            Assert.Equal((1280, 820), (sized.Width, sized.Height));
            Assert.Equal(1280, Parse("--width", "wide").Width);
        }
        finally
        {
            // Restores each saved value, including null for variables that were unset before the
            // test.
            foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        }
    }
}
