/*
 * Runs the account session routes end to end against a host with its cloud and core. Each test
 * checks the shell's answers, the core's health identity and files in the runtime state folder.
 * Restart tests sign in, copy the session file's bytes and dispose that host. They then write the
 * bytes back before a new host starts on the same root, reproducing the file an unclean end would
 * leave. Concurrency tests block a cloud call inside the CloudAnswer hook so a second request
 * overlaps the first.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin.Tests;

/// <summary>
/// The account session through the started server: sign-in, renewal, rebind, bootstrap, restore
/// after an unclean end, sign-out, the cloud-stored work-context routes and the licence refusal.
/// </summary>
public class SessionTests
{
    /// <summary>
    /// Missing or null nodes read as an empty string, so comparisons on absent fields do not throw;
    /// GetValue still throws if the node is not a string.
    /// </summary>
    private static string Text(JsonNode? node) => node?.GetValue<string>() ?? "";

    private static async Task<JsonObject> CoreHealthAsync(ShellHost host)
    {
        // TrimEnd avoids a doubled slash when the configured core URL ends with one.
        var (_, body) = await host.SendAsync(new HttpRequestMessage(HttpMethod.Get, host.Options.CrabCoreUrl.TrimEnd('/') + "/pritatro/v1/health"));
        return body["data"]!.AsObject();
    }

    [Fact]
    public async Task LoginReachesReadyAndRefusesBadCredentials()
    {
        using var host = await ShellHost.StartAsync();
        // An empty password must give 400 credentials_required, while the wrong password below is
        // only required to be non-200 with invalid_credentials.
        var (emptyStatus, empty) = await host.PostAsync("/api/login", new JsonObject { ["enterprise_code"] = "demo", ["username"] = "alice", ["password"] = "" });
        Assert.Equal(400, emptyStatus);
        Assert.Equal("credentials_required", Text(empty["msg"]));
        var (wrongStatus, wrong) = await host.PostAsync("/api/login", new JsonObject { ["enterprise_code"] = "demo", ["username"] = "alice", ["password"] = "nope" });
        Assert.NotEqual(200, wrongStatus);
        Assert.Equal("invalid_credentials", Text(wrong["msg"]));
        // While signed out, logged_in is absent from the session data rather than false.
        Assert.Null((await host.GetAsync("/api/session")).Body["data"]!["logged_in"]);

        var session = await host.LoginAsync();
        Assert.True(session["logged_in"]!.GetValue<bool>());
        Assert.Equal("ready", Text(session["restore_status"]));
        Assert.Equal("wincrabshell.bootstrap.v1", Text(session["bootstrap"]!["schema"]));
        Assert.Equal(host.Options.DeviceIdentity.InstanceCode, Text(session["binding"]!["instance"]!["instance_code"]));
        // The core credential is held but never shown to the UI.
        Assert.Null(session["binding"]!["core_credential"]!["token"]);
        var identity = (await CoreHealthAsync(host))["identity"]!;
        Assert.Equal("u-alice", Text(identity["user_id"]));
        Assert.True(identity["configured"]!.GetValue<bool>());
        // Sign-in also leaves a bootstrap.json in the core's data folder under the runtime state
        // folder.
        Assert.True(File.Exists(Path.Combine(host.Options.RuntimeStateDir, "core", "data", "bootstrap.json")));
    }

    [Fact]
    public async Task RenewExtendsExpiryAndRebindHandsCoreTheIdentity()
    {
        using var host = await ShellHost.StartAsync();
        var before = await host.LoginAsync();
        var (renewStatus, renewed) = await host.PostAsync("/api/session/renew");
        Assert.Equal(200, renewStatus);
        Assert.Equal("renewed", Text(renewed["data"]!["session_renewal"]!["status"]));
        // Uses >= so an unchanged expiry still passes; only a shortened expiry fails.
        Assert.True(DateTimeOffset.Parse(Text(renewed["data"]!["expires_at"])) >= DateTimeOffset.Parse(Text(before["expires_at"])));

        // Take the core's identity away, then rebind: the shell must hand it over again.
        using (var clear = new HttpRequestMessage(HttpMethod.Post, host.Options.CrabCoreUrl.TrimEnd('/') + "/pritatro/v1/runtime/identity") { Content = new StringContent("{}", Encoding.UTF8, "application/json") })
        {
            // The X-Crab-Token header is added only when the variable holds a non-empty value.
            if (Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN") is { Length: > 0 } token) clear.Headers.Add("X-Crab-Token", token);
            await host.SendAsync(clear);
        }
        // Confirms the clear took hold, so the identity seen after the rebind can only come from
        // the rebind.
        Assert.False((await CoreHealthAsync(host))["identity"]!["configured"]!.GetValue<bool>());
        var (rebindStatus, rebound) = await host.PostAsync("/api/session/rebind-device");
        Assert.Equal(200, rebindStatus);
        // Both generations are parsed as integers, so the rebind must raise the value, not just
        // change it.
        Assert.True(int.Parse(Text(rebound["data"]!["binding"]!["core_credential"]!["session_generation"]))
            > int.Parse(Text(before["binding"]!["core_credential"]!["session_generation"])));
        var core = await CoreHealthAsync(host);
        Assert.Equal("u-alice", Text(core["identity"]!["user_id"]));
        Assert.True(core["core_token_held"]!.GetValue<bool>());
    }

    [Fact]
    public async Task BootstrapNeedsSessionAndRefreshAsksTheCloud()
    {
        using var host = await ShellHost.StartAsync();
        var (signedOut, refused) = await host.GetAsync("/api/bootstrap");
        Assert.Equal(401, signedOut);
        Assert.Equal("session_required", Text(refused["msg"]));
        await host.LoginAsync();
        var asked = 0;
        // The count is raised with Interlocked since the hook may run on a thread other than the
        // test's.
        host.CloudAnswer = (path, _) => { if (path == "/api/v1/shell/bootstrap") Interlocked.Increment(ref asked); };
        var (status, bootstrap) = await host.GetAsync("/api/bootstrap");
        Assert.Equal(200, status);
        Assert.Equal("inactive", Text(bootstrap["data"]!["license"]!["status"]));
        // A plain read is served from the stored bootstrap with no cloud call, while refresh=true
        // makes exactly one.
        Assert.Equal(0, asked);
        var (refreshStatus, refreshed) = await host.GetAsync("/api/bootstrap?refresh=true");
        Assert.Equal(200, refreshStatus);
        Assert.Equal(1, asked);
        Assert.Equal("alice", Text(refreshed["data"]!["session"]!["username"]));
    }

    /// <summary>Signs in, keeps the session file as an unclean end would leave it, and disposes.</summary>
    private static async Task<(string Root, JsonObject Session, string File, byte[] Saved)> SignInAndCrashAsync()
    {
        // The using disposes the first host on return, after the bytes are read, so disposal may
        // change the file; callers write the saved bytes back.
        using var first = await ShellHost.StartAsync();
        var session = await first.LoginAsync();
        var file = Path.Combine(first.Options.RuntimeStateDir, "account_session.json");
        var saved = File.ReadAllBytes(file);
        return (first.Root, session, file, saved);
    }

    [Fact]
    public async Task RestartRestoresTheSession()
    {
        var (root, before, file, saved) = await SignInAndCrashAsync();
        // Writing the saved bytes back undoes whatever disposal did to the session file.
        File.WriteAllBytes(file, saved);
        // Taken before the start, so the restore's refresh time must be at or after it.
        var restartedAt = DateTimeOffset.UtcNow;
        using var host = await ShellHost.StartAsync(root: root);
        // The restore runs in the background from "refreshing" (set before the listener starts).
        var session = await host.WaitSessionAsync(s => Text(s["restore_status"]) != "refreshing");
        Assert.Equal("ready", Text(session["restore_status"]));
        // The same session token shows the session was restored from the file, not created by a
        // new sign-in.
        Assert.Equal(Text(before["session_token"]), Text(session["session_token"]));
        Assert.True(DateTimeOffset.Parse(Text(session["restore_refreshed_at"])) >= restartedAt);
        // A restore re-binds: a new core credential generation, handed over to the core.
        Assert.NotEqual(Text(before["binding"]!["core_credential"]!["session_generation"]), Text(session["binding"]!["core_credential"]!["session_generation"]));
        Assert.Equal("u-alice", Text((await CoreHealthAsync(host))["identity"]!["user_id"]));
    }

    [Fact]
    public async Task RestoreFailureIsReported()
    {
        var (root, _, file, saved) = await SignInAndCrashAsync();
        File.WriteAllBytes(file, saved);
        // The cloud no longer knows the session, so the restore's re-bind is refused.
        File.Delete(Path.Combine(root, "cloud", "state.json"));
        using var host = await ShellHost.StartAsync(root: root);
        var session = await host.WaitSessionAsync(s => Text(s["restore_status"]) != "refreshing");
        Assert.Equal("failed", Text(session["restore_status"]));
        Assert.Contains("session_invalid", Text(session["restore_error"]));
        // A failed restore still leaves the session marked signed in, with the error recorded
        // alongside.
        Assert.True(session["logged_in"]!.GetValue<bool>());
    }

    [Fact]
    public async Task LogoutClearsSessionCoreAndCloud()
    {
        using var host = await ShellHost.StartAsync();
        var session = await host.LoginAsync();
        var token = Text(session["session_token"]);
        var (status, body) = await host.PostAsync("/api/logout");
        Assert.Equal(200, status);
        Assert.True(body["data"]!["logged_out"]!.GetValue<bool>());
        Assert.Null((await host.GetAsync("/api/session")).Body["data"]!["logged_in"]);
        var file = Path.Combine(host.Options.RuntimeStateDir, "account_session.json");
        // Either outcome counts as cleared: the file may be deleted or left empty.
        Assert.True(!File.Exists(file) || new FileInfo(file).Length == 0);
        var core = await CoreHealthAsync(host);
        Assert.False(core["identity"]!["configured"]!.GetValue<bool>());
        Assert.False(core["core_token_held"]!.GetValue<bool>());
        // The cloud ended the session too.
        using var request = new HttpRequestMessage(HttpMethod.Get, host.Cloud.BaseUrl + "/api/v1/shell/bootstrap");
        request.Headers.Add("Authorization", "Bearer " + token);
        // The old token is sent straight to the cloud rather than through the shell.
        Assert.Equal(401, (await host.SendAsync(request)).Status);
        // Nothing is renewed once signed out.
        Assert.Equal(401, (await host.PostAsync("/api/session/renew")).Status);
    }

    [Fact]
    public async Task WorkContextAndInitializationRoutesReadBackWhatWasStored()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        foreach (var route in new[] { "work-context", "personal-initialization", "enterprise-initialization", "enterprise-roles", "enterprise-users", "enterprise-user-roles" })
        {
            // Each route gets its own name, so the list check below can only match the item
            // created here.
            var (status, created) = await host.PostAsync("/api/" + route, new JsonObject { ["name"] = "n-" + route });
            Assert.True(status == 200, route + ": " + created.ToJsonString());
            var (listStatus, list) = await host.GetAsync("/api/" + route);
            Assert.Equal(200, listStatus);
            var items = list["data"]!["items"]!.AsArray();
            // The listed item must carry the id the create call returned, not just the name.
            Assert.Contains(items, item => Text(item!["name"]) == "n-" + route && Text(item["id"]) == Text(created["data"]!["id"]));
        }
    }

    [Fact]
    public async Task LaunchIsRefusedWithoutLicence()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        var (status, body) = await host.PostAsync("/api/applications/launch", new JsonObject { ["application_id"] = "demo_studio" });
        Assert.Equal(403, status);
        Assert.Equal("license_inactive", Text(body["msg"]));
    }

    [Fact]
    public async Task LoginWithoutTokenInTheAnswerKeepsNoSession()
    {
        using var host = await ShellHost.StartAsync();
        // Removes session_token from the login answer before the shell reads it.
        host.CloudAnswer = (path, envelope) => { if (path == "/api/v1/shell/login") envelope["data"]!.AsObject().Remove("session_token"); };
        var (status, body) = await host.PostAsync("/api/login", new JsonObject { ["enterprise_code"] = "demo", ["username"] = "alice", ["password"] = "alice-pass" });
        Assert.Equal(502, status);
        Assert.Equal("session_token_missing", Text(body["msg"]));
        Assert.Null((await host.GetAsync("/api/session")).Body["data"]!["logged_in"]);
    }

    [Fact]
    public async Task RenewalOverlappingLogoutIsNotCompleted()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // Hold the sign-out inside its cloud call, with the session still signed in, while a
        // renewal is asked for; the renewal then finds no session once the sign-out is through.
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        host.CloudAnswer = (path, _) => { if (path == "/api/v1/shell/logout") { entered.Set(); release.Wait(TimeSpan.FromSeconds(10)); } };
        var logout = host.PostAsync("/api/logout");
        Assert.True(entered.Wait(TimeSpan.FromSeconds(10)));
        var renew = host.PostAsync("/api/session/renew");
        // The pause gives the renewal time to reach the server while sign-out is still held, so
        // the two overlap.
        await Task.Delay(300);
        release.Set();
        Assert.Equal(200, (await logout).Status);
        var (status, body) = await renew;
        // The renewal started while signed in but must not complete once sign-out has gone
        // through.
        Assert.Equal(409, status);
        Assert.Equal("session_renewal_not_completed", Text(body["msg"]));
    }
}
