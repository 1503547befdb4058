using System.Net;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer
{
    /// <summary>
    /// Runs after sign-in replied: login holds the transition gate until then, so this waits for
    /// it, and stops when the session was signed out or replaced in between.
    /// </summary>
    private async Task InitializeLoginRuntimeAsync(string sessionToken, CancellationToken cancellationToken)
    {
        await accountSessionTransitionGate.WaitAsync(cancellationToken);
        try
        {
            if (!SessionBool("logged_in") || !string.Equals(SessionString("session_token"), sessionToken, StringComparison.Ordinal))
            {
                return;
            }
            await RefreshSessionRuntimeAsync(false, cancellationToken);
        }
        finally
        {
            accountSessionTransitionGate.Release();
        }
    }

    /// <summary>
    /// Callers hold accountSessionTransitionGate. Independent services keep running when the
    /// program exits with preserveIndependentServices; a local-only sign-out (remote false) skips
    /// the cloud call because the cloud already ended the session.
    /// </summary>
    private async Task LogoutCurrentSessionUnderTransitionAsync(CancellationToken cancellationToken, bool preserveIndependentServices, bool remote = true)
    {
        var token = SessionString("session_token");
        if (!preserveIndependentServices)
        {
            foreach (var skill in ManagedLocalServiceSkills())
            {
                var skillCode = NodeString(skill["skill_code"]);
                try
                {
                    await AdapterRunDispatchAsync(
                        await PrepareManagedLocalServiceDispatchAsync(skillCode, "managed-service-" + skillCode + "-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-stop", "stop"),
                        cancellationToken);
                }
                catch (Exception exception) { TraceLifecycle("logout_service_stop_failed", "skill=" + skillCode, exception); }
            }
        }
        if (remote && token.Length > 0)
        {
            try { await CloudPostEnvelopeAsync("/api/v1/shell/logout", token, new JsonObject { ["instance_code"] = CurrentInstanceCode() }); }
            catch (Exception exception) { TraceLifecycle("logout_remote_failed", null, exception); }
        }
        // Core is taken offline best-effort: a stopped core must not keep the sign-out from
        // completing locally.
        try { await CorePostEnvelopeAsync("/pritatro/v1/runtime/session/invalidate", new JsonObject()); }
        catch (Exception exception) { TraceLifecycle("logout_core_invalidate_failed", null, exception); }
        if (configureCoreIdentityAsync is not null)
        {
            try { await configureCoreIdentityAsync("", "", "", "", cancellationToken); }
            catch (Exception exception) { TraceLifecycle("logout_core_identity_failed", null, exception); }
        }
        lock (sessionLock)
        {
            ResetStartupSession();
        }
        TraceLifecycle("logout_session_cleared", "remote=" + remote);
        await PublishShellEventAsync(new JsonObject
        {
            ["type"] = "account_session_logged_out",
            ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
        });
    }

    private async Task<JsonObject> RefreshBootstrapProjectionAsync(string? channel = null)
    {
        var identity = ApplicationUIIdentity();
        var path = "/api/v1/shell/bootstrap?instance_code=" + Uri.EscapeDataString(CurrentInstanceCode());
        if (!string.IsNullOrWhiteSpace(channel)) path += "&channel=" + Uri.EscapeDataString(channel);
        var bootstrap = await CloudGetEnvelopeAsync(path, SessionString("session_token")) ?? throw new InvalidOperationException("bootstrap_unavailable");
        // A sign-out or account switch during the request means the bootstrap belongs to another
        // identity and must not be stored.
        if (!SessionBool("logged_in") || identity != ApplicationUIIdentity()) throw new InvalidOperationException("bootstrap_session_changed");
        lock (sessionLock)
        {
            session["bootstrap"] = bootstrap.DeepClone();
            SaveSessionUnsafe();
        }
        SaveBootstrapForCore(bootstrap);
        return bootstrap;
    }

    /// <summary>
    /// Core reads the bootstrap from its data folder when it (re)starts.
    /// </summary>
    private void SaveBootstrapForCore(JsonObject? bootstrap)
    {
        if (bootstrap is null) return;
        WriteJsonObjectFile(Path.Combine(options.CoreRuntimeDir, "data", "bootstrap.json"), bootstrap);
    }

    private async Task BootstrapAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        try
        {
            var bootstrap = string.Equals(context.Request.QueryString["refresh"], "true", StringComparison.OrdinalIgnoreCase)
                ? await RefreshBootstrapProjectionAsync(context.Request.QueryString["channel"])
                : SessionObject("bootstrap") ?? await RefreshBootstrapProjectionAsync(context.Request.QueryString["channel"]);
            await JsonOkAsync(context.Response, bootstrap);
        }
        catch (Exception exception) { await JsonErrorAsync(context.Response, 502, ExceptionMessage(exception)); }
    }
}
