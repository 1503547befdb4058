/*
 * Exercises the shell's update routes against a second cloud server that serves artifacts over
 * https. That server's bootstrap version block is spliced into every bootstrap answer the shell's
 * usual cloud gives. OtaHost owns both servers: StartAsync signs in to the https server once to
 * fetch its version block, then wraps the host's CloudAnswer hook so each bootstrap answer gets a
 * fresh copy of that block passed through Edit. Tests swap Edit between calls and run the check
 * route, which refreshes the session bootstrap that status and apply read. Each new hook calls the
 * earlier CloudAnswer first, so hooks chain rather than replace each other.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using CrabCloud;

namespace PritaTro.CrabShellWin.Tests;

/// <summary>
/// The OTA jobs: /api/ota/status, /api/ota/check, /api/ota/apply and /api/client-update. The
/// artifacts come from a second cloud stand-in serving them over https (the certificate of
/// stubs/CrabCloud/make-cert.sh in ~/.config/crabcloud, which .ci/run makes and Mono trusts);
/// its bootstrap `version` is put into the answers the shell gets from ShellHost's cloud.
/// A client_components update that reaches the launch ends the process, so no test lets one
/// pass the hash check.
/// </summary>
public class OtaTests
{
    /// <summary>
    /// With HOME unset the base is empty, and Path.Combine then yields a path relative to the
    /// working directory.
    /// </summary>
    private static readonly string CertDir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".config", "crabcloud");

    [Fact]
    public async Task StatusReportsInstalledVersionsAndWhatIsPending()
    {
        using var ota = await OtaHost.StartAsync(login: false);
        // Before sign-in the status route answers 401, which is why this test starts with login:
        // false.
        Assert.Equal(401, (await ota.Host.GetAsync("/api/ota/status")).Status);
        await ota.Host.LoginAsync();
        var (status, body) = await ota.Host.GetAsync("/api/ota/status");
        Assert.Equal(200, status);
        var data = body["data"]!;
        Assert.False(string.IsNullOrEmpty(data["local_version"]!.GetValue<string>()));
        Assert.Equal("builtin", data["web_bundle_version"]!.GetValue<string>());
        // The target version must equal the web_shell artifact's bundle_version in the https
        // server's block, while the installed bundle still reports builtin.
        Assert.Equal(WebShell(ota.Version)["bundle_version"]!.GetValue<string>(), data["target_web_bundle_version"]!.GetValue<string>());
        Assert.True(data["web_shell_update_available"]!.GetValue<bool>());
        Assert.True(data["component_available"]!.GetValue<bool>());
    }

    [Fact]
    public async Task CheckFindsANewerWebShellAndClientInTheBootstrap()
    {
        using var ota = await OtaHost.StartAsync();
        // A current_version far above any local version makes the client update available; with
        // the web shell also pending, the total is at least two.
        ota.Edit = version => version["current_version"] = "999.0.0";
        var data = await ota.CheckAsync();
        Assert.Equal("999.0.0", data["current_version"]!.GetValue<string>());
        Assert.True(data["client_update_available"]!.GetValue<bool>());
        Assert.True(data["web_shell_update_available"]!.GetValue<bool>());
        Assert.True(data["total_update_count"]!.GetValue<int>() >= 2);
    }

    [Fact]
    public async Task WebShellApplyInstallsTheBundleOnlyWhenItsSha256Matches()
    {
        // The edit rewrites the web_shell sha256 in every bootstrap answer until Edit is cleared,
        // and the first apply is expected to stop on the mismatch.
        using var ota = await OtaHost.StartAsync(edit: version => WebShell(version)["sha256"] = new string('0', 64));
        var builtin = await ota.Host.Http.GetStringAsync(ota.Host.Url + "/web/");
        var (status, body) = await ota.Host.PostAsync("/api/ota/apply", new JsonObject { ["scope"] = "web_shell" });
        Assert.Equal(502, status);
        Assert.Equal("web_shell_update_sha256_mismatch", body["msg"]!.GetValue<string>());
        // The page served at /web/ must match the one read before the refused apply, showing the
        // builtin bundle is still served.
        Assert.Equal(builtin, await ota.Host.Http.GetStringAsync(ota.Host.Url + "/web/"));
        // No bundle, no current.json and no staging folder are left.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(ota.Host.Options.RuntimeStateDir, "ota", "web-shell")));

        // The check refreshes the session's bootstrap, which apply reuses.
        ota.Edit = null;
        await ota.CheckAsync();
        (status, body) = await ota.Host.PostAsync("/api/ota/apply", new JsonObject { ["scope"] = "web_shell" });
        Assert.Equal(200, status);
        Assert.True(body["data"]!["web_shell_updated"]!.GetValue<bool>());
        Assert.Equal("1.0.1", body["data"]!["ota"]!["web_bundle_version"]!.GetValue<string>());
        Assert.Contains("stand-in bundle", await ota.Host.Http.GetStringAsync(ota.Host.Url + "/web/"));
    }

    [Fact]
    public async Task ClientComponentsUpdateWaitsForRunningJobsUnlessForced()
    {
        // Every desktop_components answer carries a wrong sha256, so no update gets to the launch.
        using var ota = await OtaHost.StartAsync(licensed: true, edit: version => Component(version)["sha256"] = new string('0', 64));
        // A Core socket that accepts the run and never answers keeps one local job running.
        ota.Host.Core!.Dispose();
        var silentCore = new TcpListener(ota.Host.Options.SocketAddr);
        silentCore.Start();
        // The accept is started before the invoke, so the invoke's connection is taken and then
        // held open with no reply.
        var accepted = silentCore.AcceptTcpClientAsync();
        var invoke = ota.Host.PostAsync("/api/core/invoke", new JsonObject { ["tool_name"] = "cloud_echo", ["executor_type"] = "cloud_skill" });
        try
        {
            // Polls until the client-update route counts exactly one busy job, so the apply below
            // meets the held invoke.
            await WaitAsync(async () => (await ota.Host.GetAsync("/api/client-update")).Body["data"]?["busy_job_count"]?.GetValue<int>() == 1);
            var (status, body) = await ota.Host.PostAsync("/api/ota/apply", new JsonObject { ["scope"] = "client_components" });
            Assert.Equal(409, status);
            // The refusal message is only required to contain the busy count of 1.
            Assert.Contains("1", body["msg"]!.GetValue<string>());
            (status, body) = await ota.Host.PostAsync("/api/client-update", new JsonObject { ["force"] = true });
            Assert.Equal(502, status);
            Assert.Equal("desktop_component_update_sha256_mismatch", body["msg"]!.GetValue<string>());
            // No components folder may remain after the failed digest check.
            Assert.False(Directory.Exists(Path.Combine(ota.Host.Options.RuntimeStateDir, "ota", "components")));
        }
        finally
        {
            // Stopping the listener and closing the accepted connection lets the held invoke
            // return, so awaiting it here cannot hang before the host is disposed.
            silentCore.Stop();
            (await accepted).Close();
            await invoke;
        }
    }

    [Fact]
    public async Task ClientUpdateGetAnswersTheClientFieldsOfTheSnapshot()
    {
        using var ota = await OtaHost.StartAsync();
        var snapshot = (await ota.Host.GetAsync("/api/ota/status")).Body["data"]!.AsObject();
        var (status, body) = await ota.Host.GetAsync("/api/client-update");
        Assert.Equal(200, status);
        var data = body["data"]!.AsObject();
        // The expected names are listed in ordinal order to match the sort applied to the answer's
        // keys, so any extra or missing field fails the comparison.
        Assert.Equal(["busy_job_count", "can_restart_safely", "client_update_available", "component_available", "component_bytes", "current_version", "force_update", "local_version", "release_notes"], data.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal));
        // Each client field must serialise exactly as the same field in the status snapshot taken
        // just before.
        foreach (var field in data) Assert.Equal(snapshot[field.Key]!.ToJsonString(), field.Value!.ToJsonString());
        Assert.Equal(Component(ota.Version)["bytes"]!.GetValue<long>(), data["component_bytes"]!.GetValue<long>());
    }

    [Fact]
    public async Task ReleaseVersionsCompareByNumericSegments()
    {
        using var ota = await OtaHost.StartAsync();
        var local = (await ota.Host.GetAsync("/api/ota/status")).Body["data"]!["local_version"]!.GetValue<string>();
        // Strips a leading v or V and everything from the first - or +, leaving the dotted numeric
        // core; long.Parse throws if any segment is not a number.
        var core = local.TrimStart('v', 'V').Split('-', '+')[0];
        var segments = core.Split('.').Select(long.Parse).ToArray();
        var cases = new Dictionary<string, bool>
        {
            ["v" + core + "-rc.1+build.7"] = false,
            [core + ".0.0"] = false,
            [segments[0].ToString()] = false,
            [string.Join(".", segments.Select(s => "00" + s))] = false,
            [core + ".1"] = true,
            [(segments[0] + 1) + ".0"] = true,
            [string.Join(".", segments.Take(segments.Length - 1).Append(segments[^1] + 10))] = true,
        };
        // Added only when the major is above zero; for 1.4.2 it adds 0.999.999 as not newer.
        if (segments[0] > 0) cases[(segments[0] - 1) + ".999.999"] = false;
        foreach (var pair in cases)
        {
            // Each iteration replaces Edit before its check, so only the current case reaches the
            // bootstrap; the foreach variable is captured fresh for each iteration.
            ota.Edit = version => version["current_version"] = pair.Key;
            Assert.True(pair.Value == (await ota.CheckAsync())["client_update_available"]!.GetValue<bool>(), $"{pair.Key} newer than {local}: {pair.Value}");
        }
    }

    [Fact]
    public async Task ASecondApplyWhileOneRunsIsRefused()
    {
        using var ota = await OtaHost.StartAsync();
        // held signals that the first apply reached the catalog call, and release lets it go on;
        // the 20 second cap keeps a failed test from blocking the hook forever.
        using var held = new SemaphoreSlim(0);
        using var release = new ManualResetEventSlim();
        var answer = ota.Host.CloudAnswer;
        ota.Host.CloudAnswer = (path, envelope) =>
        {
            answer?.Invoke(path, envelope);
            // Blocking inside the hook holds the first apply partway through its run while the
            // second request is sent.
            if (path == "/api/v1/applications/catalog") { held.Release(); release.Wait(TimeSpan.FromSeconds(20)); }
        };
        var first = ota.Host.PostAsync("/api/ota/apply", new JsonObject { ["scope"] = "web_shell" });
        Assert.True(await held.WaitAsync(TimeSpan.FromSeconds(10)));
        // A client_components apply is refused while a web_shell apply runs, so the running guard
        // covers both scopes.
        var (status, body) = await ota.Host.PostAsync("/api/ota/apply", new JsonObject { ["scope"] = "client_components" });
        // Released before the assertions, so a failing assertion still lets the first apply
        // finish.
        release.Set();
        Assert.Equal(409, status);
        Assert.Equal("ota_update_already_running", body["msg"]!.GetValue<string>());
        Assert.Equal(200, (await first).Status);
    }

    private static JsonObject WebShell(JsonNode version) => Artifact(version, "web_shell");
    private static JsonObject Component(JsonNode version) => Artifact(version, "desktop_components");
    /// <summary>
    /// Single throws when the code is absent from the artifacts list or appears more than once.
    /// </summary>
    private static JsonObject Artifact(JsonNode version, string code) => version["artifacts"]!.AsArray().OfType<JsonObject>().Single(a => a["code"]!.GetValue<string>() == code);

    private static async Task WaitAsync(Func<Task<bool>> done, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The deadline is checked only after a failed poll, so one slow poll can run past the
        // limit before the timeout is reported.
        while (!await done()) { Assert.True(DateTime.UtcNow < deadline, "timed out"); await Task.Delay(100); }
    }

    /// <summary>
    /// A ShellHost whose bootstrap answers carry the `version` of a cloud stand-in started with
    /// --https-addr and the make-cert.sh certificate; Edit changes a copy of it per answer.
    /// </summary>
    private sealed class OtaHost : IDisposable
    {
        public ShellHost Host = null!;
        /// <summary>
        /// Holds the https server's unedited block; each bootstrap answer gets a deep copy, so Edit
        /// never changes this one.
        /// </summary>
        public JsonObject Version = null!;
        public Action<JsonObject>? Edit;
        private CloudServer https = null!;

        public static async Task<OtaHost> StartAsync(bool login = true, bool licensed = false, Action<JsonObject>? edit = null)
        {
            var pfx = Path.Combine(CertDir, "crabcloud.pfx");
            Assert.True(File.Exists(pfx), "run stubs/CrabCloud/make-cert.sh " + CertDir + " first");
            var ota = new OtaHost { Edit = edit };
            ota.Host = await ShellHost.StartAsync(licensed: licensed);
            ota.https = new CloudServer("127.0.0.1:" + ShellHost.FreePort(), Path.Combine(ota.Host.Root, "https-cloud"), "127.0.0.1:" + ShellHost.FreePort(), pfx, "crabcloud");
            ota.https.Start();
            // Fetched before the hook is installed and before sign-in, so the first bootstrap the
            // shell asks for already carries it.
            ota.Version = await ota.HttpsBootstrapVersionAsync();
            var answer = ota.Host.CloudAnswer;
            ota.Host.CloudAnswer = (path, envelope) =>
            {
                answer?.Invoke(path, envelope);
                // Other paths, and answers without a data object, pass through with only the
                // earlier hook applied.
                if (path != "/api/v1/shell/bootstrap" || envelope["data"] is not JsonObject data) return;
                var version = ota.Version.DeepClone().AsObject();
                // Edit is read when each answer is built, so a test can swap it between calls.
                ota.Edit?.Invoke(version);
                data["version"] = version;
            };
            if (login) await ota.Host.LoginAsync();
            return ota;
        }

        public async Task<JsonObject> CheckAsync()
        {
            var (status, body) = await Host.PostAsync("/api/ota/check");
            Assert.True(status == 200, body.ToJsonString());
            return body["data"]!.AsObject();
        }

        private async Task<JsonObject> HttpsBootstrapVersionAsync()
        {
            async Task<JsonNode> Call(HttpMethod method, string path, string token, JsonObject? body = null)
            {
                using var request = new HttpRequestMessage(method, https.BaseUrl + path);
                if (body != null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                // An empty token, as the login call passes, sends no Authorization header.
                if (token.Length > 0) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var response = await Host.Http.SendAsync(request);
                return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["data"]!;
            }
            // Sign-in, bind and bootstrap run in this order because bind and bootstrap need the
            // token the first call returns.
            var token = (await Call(HttpMethod.Post, "/api/v1/shell/login", "", new JsonObject { ["enterprise_code"] = "demo", ["username"] = "alice", ["password"] = "alice-pass" }))["session_token"]!.GetValue<string>();
            await Call(HttpMethod.Post, "/api/v1/shell/instances/bind", token, new JsonObject { ["instance_code"] = "ota-tests" });
            return (await Call(HttpMethod.Get, "/api/v1/shell/bootstrap", token))["version"]!.AsObject();
        }

        public void Dispose()
        {
            Host.Dispose();
            https.Dispose();
        }
    }
}
