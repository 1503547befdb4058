/*
 * Keeps a signed-in desktop session working in the background. A renewal loop extends the session
 * through a cloud endpoint and sometimes refreshes the core sync projection. A recovery loop
 * rebuilds that projection until it reports ready. A managed-service loop health-checks daemon
 * skills through the local core's skill invoke endpoint and restarts unhealthy ones. Every loop
 * reads and writes the shared session object, changes it only under sessionLock, and saves it with
 * SaveSessionUnsafe. Renewal and logout both hold accountSessionTransitionGate, so they cannot
 * interleave. The projection and managed-service gates are tried with a zero timeout, so a run
 * that overlaps another one is skipped rather than queued.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Returns false when no one is signed in and true when the session is still fresh or has just
    /// been renewed. It throws when the stored expiry cannot be parsed, the binding is incomplete
    /// or the renewal response is rejected. With a renewal margin of 10 minutes, an expiry 30
    /// minutes away returns true without any network call, while an expiry 5 minutes away goes on
    /// to renew.
    /// </summary>
    private async Task<bool> RenewSessionIfNeededAsync(
        bool force,
        CancellationToken cancellationToken)
    {
        // This first check runs without the gates so that the common case, where no renewal is
        // due, never waits behind a sign-in or a logout.
        if (!SessionBool("logged_in")) {
            return false;
        }
        var current = CloneSession();
        var expiresAtText = NodeString(current["expires_at"]);
        if (!DateTimeOffset.TryParse(
                expiresAtText,
                out var expiresAt)) {
            throw new InvalidOperationException("session_expiry_missing");
        }
        if (!force && expiresAt >
            DateTimeOffset.UtcNow.Add(SessionRenewalMargin)) {
            return true;
        }

        // Wait for the gates outside sessionLock. A waiter re-reads the
        // current session after acquiring them, so a just-completed full
        // sign-in cannot be raced by an older expiry.
        await accountSessionTransitionGate.WaitAsync(cancellationToken);
        // If waiting for the renewal gate is cancelled, the finally block below has not been
        // entered yet, so the transition gate taken just above has to be released here.
        try {
            await sessionRenewalGate.WaitAsync(cancellationToken);
        } catch {
            accountSessionTransitionGate.Release();
            throw;
        }
        try {
            // The session is read again after both gates are held, because a sign-in, logout or
            // other renewal may have replaced it while this call was waiting.
            current = CloneSession();
            if (current["logged_in"]?.GetValue<bool>() != true) {
                return false;
            }
            expiresAtText = NodeString(current["expires_at"]);
            if (!DateTimeOffset.TryParse(
                    expiresAtText,
                    out expiresAt)) {
                throw new InvalidOperationException(
                    "session_expiry_missing");
            }
            if (!force && expiresAt >
                DateTimeOffset.UtcNow.Add(SessionRenewalMargin)) {
                return true;
            }

            // All three values must be present. The core credential token is not sent, but a
            // binding without one counts as incomplete.
            var token = NodeString(current["session_token"]);
            var instanceCode = NodeString(
                current["binding"]?["instance"]?["instance_code"]);
            var existingCoreToken = NodeString(
                current["binding"]?["core_credential"]?["token"]);
            if (token.Length == 0 ||
                instanceCode.Length == 0 ||
                existingCoreToken.Length == 0) {
                throw new InvalidOperationException(
                    "session_renewal_binding_incomplete");
            }
            var renewed = await CloudPostEnvelopeAsync(
                "/api/v1/shell/session/renew",
                token,
                new JsonObject {
                    ["instance_code"] = instanceCode
                });
            var renewedSession = renewed?["session"] as JsonObject;
            var renewedCredential =
                renewed?["core_credential"] as JsonObject;
            var renewedToken = NodeString(renewedSession?["session_token"]);
            var renewedSessionExpiry = NodeString(
                renewedSession?["expires_at"]);
            var renewedCoreExpiry = NodeString(
                renewedCredential?["expires_at"]);
            // The response is accepted only when the session token is unchanged, both expiries
            // parse, the two expiries are equal, and the new expiry lies in the future. Expiries
            // one second apart are rejected, and so is a valid expiry that has already passed.
            if (!string.Equals(
                    renewedToken,
                    token,
                    StringComparison.Ordinal) ||
                !DateTimeOffset.TryParse(
                    renewedSessionExpiry,
                    out var parsedSessionExpiry) ||
                !DateTimeOffset.TryParse(
                    renewedCoreExpiry,
                    out var parsedCoreExpiry) ||
                parsedSessionExpiry != parsedCoreExpiry ||
                parsedSessionExpiry <= DateTimeOffset.UtcNow) {
                throw new InvalidOperationException(
                    "session_renewal_response_invalid");
            }

            // Only the expiry fields change, and they keep the server's original strings rather
            // than reformatted parsed values. The core credential expiry is written only when the
            // binding still holds a credential object.
            lock (sessionLock) {
                session["expires_at"] =
                    renewedSessionExpiry;
                if (session["binding"]?["core_credential"] is
                    JsonObject coreCredential) {
                    coreCredential["expires_at"] = renewedCoreExpiry;
                }
                session["session_renewal"] = new JsonObject {
                    ["status"] = "renewed",
                    ["renewed_at"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["expires_at"] = renewedSessionExpiry
                };
                SaveSessionUnsafe();
            }
            return true;
        } finally {
            // The gates are released in the reverse order of acquisition.
            sessionRenewalGate.Release();
            accountSessionTransitionGate.Release();
        }
    }

    /// <summary>
    /// Each pass sleeps first, so the first check happens one poll interval after start. Failures
    /// are recorded in the session as retrying and the loop keeps going. Only cancellation of this
    /// loop's own token ends it; any other cancellation is treated as an ordinary failure.
    /// </summary>
    private async Task SessionRenewalLoopAsync(
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested) {
            try {
                await Task.Delay(
                    SessionRenewalPollInterval,
                    cancellationToken);
                if (!SessionBool("logged_in")) {
                    continue;
                }
                await RenewSessionIfNeededAsync(
                    false,
                    cancellationToken);
                // A projection refresh is due when no last-attempt time is stored, when it cannot
                // be parsed, or when it is at least 6 hours old. An attempt 5 h 59 min ago is
                // skipped; one 6 h ago triggers a refresh.
                var lastSyncText = SessionString(
                    "core_sync_attempted_at");
                var needsProjectionRenewal =
                    !DateTimeOffset.TryParse(
                        lastSyncText,
                        out var lastSyncAt) ||
                    DateTimeOffset.UtcNow - lastSyncAt >=
                        TimeSpan.FromHours(6);
                // Never head-of-line block renewal checks that happen a
                // minute later. Skip if another refresh already owns the
                // non-reentrant projection gate.
                if (needsProjectionRenewal &&
                    await runtimeProjectionSyncGate.WaitAsync(
                        0,
                        cancellationToken)) {
                    try {
                        // Refresh failures are discarded here, so they never overwrite the
                        // session_renewal status with retrying.
                        await RefreshCoreSyncProjectionAsync(false);
                    } catch {
                    } finally {
                        runtimeProjectionSyncGate.Release();
                    }
                }
            } catch (OperationCanceledException) when (
                cancellationToken.IsCancellationRequested)
            {
                return;
            } catch (Exception exception) {
                // Each failure replaces the previous session_renewal record, so only the latest
                // error is kept.
                lock (sessionLock) {
                    session["session_renewal"] = new JsonObject {
                        ["status"] = "retrying",
                        ["attempted_at"] = DateTimeOffset.UtcNow.ToString("O"),
                        ["error"] = ExceptionMessage(exception)
                    };
                    SaveSessionUnsafe();
                }
            }
        }
    }

    /// <summary>
    /// Managed local services are retried on their own cadence, outside
    /// projection refresh, and sooner while the last check is retrying.
    /// </summary>
    private async Task ManagedLocalServiceLoopAsync(
        CancellationToken cancellationToken)
    {
        // Unlike the renewal loop, the first check runs immediately. Recovery is skipped while
        // restore_status is refreshing or failed. The status is read after recovery, so the result
        // just written decides the next wait: 5 seconds when it is retrying, otherwise the normal
        // poll interval.
        while (!cancellationToken.IsCancellationRequested) {
            try {
                var restoreStatus = SessionString("restore_status");
                if (SessionBool("logged_in") &&
                    !StringEqualsAny(
                        restoreStatus,
                        new[] { "refreshing", "failed" })) {
                    await RecoverManagedLocalServicesAsync(cancellationToken);
                }
                var managedStatus = NodeString(
                    SessionObject("managed_local_services")?["status"]);
                await Task.Delay(
                    string.Equals(
                        managedStatus,
                        "retrying",
                        StringComparison.OrdinalIgnoreCase)
                        ? TimeSpan.FromSeconds(5)
                        : ManagedLocalServicePollInterval,
                    cancellationToken);
            } catch (OperationCanceledException) when (
                cancellationToken.IsCancellationRequested)
            {
                return;
            } catch (Exception exception) {
                // After a failure, the status is set to retrying but the wait is the full poll
                // interval, not the 5-second retry wait. The shorter wait applies only when
                // recovery itself recorded retrying.
                lock (sessionLock) {
                    session["managed_local_services"] = new JsonObject {
                        ["status"] = "retrying",
                        ["checked_at"] = DateTimeOffset.UtcNow.ToString("O"),
                        ["error"] = ExceptionMessage(exception)
                    };
                    SaveSessionUnsafe();
                }
                try {
                    await Task.Delay(
                        ManagedLocalServicePollInterval,
                        cancellationToken);
                } catch (OperationCanceledException) when (
                    cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the core sync projection while a signed-in session is not
    /// ready, and starts managed service recovery once it becomes ready.
    /// </summary>
    private async Task RuntimeProjectionSyncRecoveryLoopAsync(
        CancellationToken cancellationToken)
    {
        // Only a signed-in session that is not refreshing and whose core sync is not ready gets
        // work. A failed restore_status is not settled, so this loop is what repairs it.
        await Task.Delay(
            RuntimeProjectionSyncRetryInterval,
            cancellationToken);
        while (!cancellationToken.IsCancellationRequested) {
            try {
                var settled =
                    !SessionBool("logged_in") ||
                    StringEqualsAny(
                        SessionString("restore_status"),
                        new[] { "refreshing" }) ||
                    string.Equals(
                        CoreSyncStatus(
                            SessionObject("core_sync") ?? new JsonObject()),
                        "ready",
                        StringComparison.OrdinalIgnoreCase);
                if (settled) {
                    await Task.Delay(
                        RuntimeProjectionSyncRetryInterval,
                        cancellationToken);
                    continue;
                }
                // With a zero timeout, a refresh that already holds the gate makes this pass wait
                // one interval instead of queueing behind it.
                if (!await runtimeProjectionSyncGate.WaitAsync(
                        0,
                        cancellationToken)) {
                    await Task.Delay(
                        RuntimeProjectionSyncRetryInterval,
                        cancellationToken);
                    continue;
                }
                try {
                    // The optional core start delegate runs before the projection is built, so the
                    // build has a core to query.
                    if (ensureCoreAsync is not null) {
                        await ensureCoreAsync(cancellationToken);
                    }
                    var sync = await BuildCoreSyncProjectionAsync(true);
                    var adapterStatus = CoreSyncStatus(sync);
                    lock (sessionLock) {
                        // DeepClone keeps the stored copy separate from the local sync node, which
                        // is read again below.
                        session["core_sync"] = sync.DeepClone();
                        session["core_sync_status"] = adapterStatus;
                        session["core_sync_attempted_at"] =
                            DateTimeOffset.UtcNow.ToString("O");
                        if (string.Equals(
                                adapterStatus,
                                "ready",
                                StringComparison.OrdinalIgnoreCase)) {
                            session.Remove("core_sync_error");
                            // Only a failed restore is promoted to ready once sync succeeds. Other
                            // restore states are left alone.
                            if (string.Equals(
                                    NodeString(session["restore_status"]),
                                    "failed",
                                    StringComparison.OrdinalIgnoreCase)) {
                                session["restore_status"] = "ready";
                                session.Remove("restore_error");
                                session["restore_refreshed_at"] =
                                    DateTimeOffset.UtcNow.ToString("O");
                            }
                        } else {
                            session["core_sync_error"] = CoreSyncError(sync);
                        }
                        SaveSessionUnsafe();
                    }
                    if (string.Equals(
                            adapterStatus,
                            "ready",
                            StringComparison.OrdinalIgnoreCase)) {
                        // Recovery is started without waiting, on the server-wide stop token
                        // rather than this loop's token. It may begin while this gate is still
                        // held, but its own zero-timeout gate makes it a no-op if the
                        // managed-service loop is already recovering.
                        _ = Task.Run(
                            () => RecoverManagedLocalServicesAsync(stop.Token),
                            CancellationToken.None);
                    }
                } finally {
                    runtimeProjectionSyncGate.Release();
                }
            } catch (OperationCanceledException) when (
                cancellationToken.IsCancellationRequested)
            {
                return;
            } catch (Exception exception) {
                // A thrown failure is recorded as failed, unlike a not-ready build result, which
                // stores the status the projection itself reports.
                lock (sessionLock) {
                    session["core_sync_status"] = "failed";
                    session["core_sync_error"] = ExceptionMessage(exception);
                    session["core_sync_attempted_at"] =
                        DateTimeOffset.UtcNow.ToString("O");
                    SaveSessionUnsafe();
                }
            }
            // Every attempt, successful or not, is followed by one retry interval before the next
            // check.
            await Task.Delay(
                RuntimeProjectionSyncRetryInterval,
                cancellationToken);
        }
    }

    /// <summary>
    /// Checks the managed local services of the current enterprise and
    /// restarts unhealthy ones; only one recovery runs at a time and the
    /// outcome is kept in the session.
    /// </summary>
    private async Task RecoverManagedLocalServicesAsync(
        CancellationToken cancellationToken)
    {
        // A concurrent call returns at once without waiting for the run in progress. An empty
        // skill list also returns without touching the session, so the earlier
        // managed_local_services record is kept.
        if (!await managedLocalServiceGate.WaitAsync(0, cancellationToken)) {
            return;
        }
        try {
            var managedSkills = ManagedLocalServiceSkills();
            if (managedSkills.Length == 0) {
                return;
            }
            if (ensureCoreAsync is not null) {
                await ensureCoreAsync(cancellationToken);
            }
            var receipts = new JsonArray();
            foreach (var skill in managedSkills) {
                cancellationToken.ThrowIfCancellationRequested();
                var skillCode = NodeString(skill["skill_code"]);
                // The lifecycle comes from the skill itself, then from ui_meta, then an empty
                // object, so missing actions fall back to the defaults check and start.
                var lifecycle = skill["lifecycle"] as JsonObject ??
                                skill["ui_meta"]?["lifecycle"] as JsonObject ??
                                new JsonObject();
                var healthAction = FirstNonEmpty(new[] {
                    NodeString(lifecycle["health_action"]),
                    "check"
                });
                var startAction = FirstNonEmpty(new[] {
                    NodeString(lifecycle["start_action"]),
                    "start"
                });
                // The health and start tasks share a prefix with a millisecond timestamp. For
                // example, skill x at 12345 ms gives managed-service-x-12345-health and
                // managed-service-x-12345-start.
                var taskPrefix = "managed-service-" + skillCode + "-" +
                                 DateTimeOffset.UtcNow
                                     .ToUnixTimeMilliseconds();
                var health = await AdapterRunDispatchAsync(
                    await PrepareManagedLocalServiceDispatchAsync(
                        skillCode,
                        taskPrefix + "-health",
                        healthAction),
                    cancellationToken);
                var healthStatus = NodeString(health["status"]);
                var receipt = new JsonObject {
                    ["skill_code"] = skillCode,
                    ["health_status"] = healthStatus
                };
                // A restart runs when health is neither success nor succeeded and
                // restart_on_unhealthy is not explicitly false. A missing flag means restart.
                if (!StringEqualsAny(
                        healthStatus,
                        new[] { "success", "succeeded" }) &&
                    (lifecycle["restart_on_unhealthy"]?.GetValue<bool>() ??
                     true)) {
                    var started = await AdapterRunDispatchAsync(
                        await PrepareManagedLocalServiceDispatchAsync(
                            skillCode,
                            taskPrefix + "-start",
                            startAction),
                        cancellationToken);
                    receipt["recovery_status"] = NodeString(started["status"]);
                }
                receipts.Add(receipt);
            }
            lock (sessionLock) {
                // The result is ready only if every receipt is healthy or its restart succeeded.
                // An unhealthy skill with restarts disabled therefore keeps the status at
                // retrying, which shortens the managed loop's wait to 5 seconds. With no receipts,
                // All is true.
                var ready = receipts
                    .OfType<JsonObject>()
                    .All(receipt => StringEqualsAny(
                        NodeString(receipt["health_status"]),
                        new[] { "success", "succeeded" }) ||
                        StringEqualsAny(
                            NodeString(receipt["recovery_status"]),
                            new[] { "success", "succeeded" }));
                session["managed_local_services"] = new JsonObject {
                    ["status"] = ready ? "checked" : "retrying",
                    ["checked_at"] =
                        DateTimeOffset.UtcNow.ToString("O"),
                    ["receipts"] = receipts
                };
                SaveSessionUnsafe();
            }
        } finally {
            managedLocalServiceGate.Release();
        }
    }

    /// <summary>
    /// The daemon skills of the session's enterprise that run as managed local services.
    /// </summary>
    private JsonObject[] ManagedLocalServiceSkills()
    {
        // The exec workspace file is preferred, and the plain workspace file is read only when the
        // first is unavailable.
        var workspace =
            ReadCoreRuntimeJsonObject(
                new[] { "data", "skill_workspace_exec.json" }) ??
            ReadCoreRuntimeJsonObject(
                new[] { "data", "skill_workspace.json" });
        // The enterprise is taken from the first non-empty of three fields. If it differs from the
        // session's enterprise, or no workspace exists, no skills are returned, so services from
        // another enterprise are never started.
        var workspaceEnterprise = FirstNonEmpty(new[] {
            NodeString(workspace?["enterprise"]),
            NodeString(workspace?["enterprise_code"]),
            NodeString(workspace?["identity"]?["enterprise_code"])
        });
        if (workspace is null ||
            !string.Equals(
                workspaceEnterprise,
                SessionString("enterprise_code"),
                StringComparison.OrdinalIgnoreCase)) {
            return [];
        }
        // Skills come from the workspace's own list or from its raw section, defaulting to none.
        var skills = workspace["skills"] as JsonArray ??
                     workspace["raw"]?["skills"] as JsonArray ??
                     [];
        // A skill qualifies only with an exact schema match, auto_start_with_core set explicitly
        // to true, daemon execution, and a scope that is neither cloud value. Absent installed or
        // execute_enabled flags count as true.
        return skills
            .OfType<JsonObject>()
            .Where(skill =>
                ((skill["lifecycle"] as JsonObject ??
                  skill["ui_meta"]?["lifecycle"] as JsonObject) is
                    { } lifecycle) &&
                string.Equals(
                    NodeString(lifecycle["schema"]),
                    "wincrabshell.managed_local_service.v1",
                    StringComparison.Ordinal) &&
                (lifecycle["auto_start_with_core"]?.GetValue<bool>() ??
                 false) &&
                string.Equals(
                    NodeString(skill["execution_type"]),
                    "daemon",
                    StringComparison.OrdinalIgnoreCase) &&
                !StringEqualsAny(
                    NodeString(skill["execution_scope"]),
                    new[] { "cloud", "crab_cloud" }) &&
                (skill["installed"]?.GetValue<bool>() ?? true) &&
                (skill["execute_enabled"]?.GetValue<bool>() ?? true))
            .ToArray();
    }

    /// <summary>
    /// Adds dependency readiness to every dispatch. The local proxy manager
    /// is authorized for side effects only for actions other than check and
    /// stop; the GPU queue manager also receives the session identity.
    /// </summary>
    private async Task<JsonObject> PrepareManagedLocalServiceDispatchAsync(
        string skillCode,
        string taskID,
        string action)
    {
        // Bundled dependencies are prepared before the evidence is gathered, so the readiness map
        // reflects the state after preparation.
        var dispatch = ManagedLocalServiceDispatch(skillCode, taskID, action);
        if (dispatch["arguments"] is JsonObject managedArguments) {
            await PrepareBundledRuntimeDependenciesAsync(
                skillCode,
                null);
            managedArguments["dependency_readiness"] =
                await ManagedLocalServiceDependencyEvidenceAsync(skillCode);
        }
        // The local proxy action is performed here during preparation, before the dispatch is
        // sent. For check and stop it runs without the side-effect flag.
        if (string.Equals(
                skillCode,
                "local_proxy_manager",
                StringComparison.OrdinalIgnoreCase) &&
            dispatch["arguments"] is JsonObject arguments) {
            if (!StringEqualsAny(action, new[] { "check", "stop" })) {
                arguments["side_effect_authorized"] = true;
            }
            await PerformLocalProxyActionAsync(arguments);
        }
        if (string.Equals(
                skillCode,
                "spatial_gpu_queue_manager",
                StringComparison.OrdinalIgnoreCase) &&
            dispatch["arguments"] is JsonObject gpuArguments) {
            // The GPU queue manager is always authorized and receives the identity, instance,
            // command topic and cloud base URL taken from the session and options.
            gpuArguments["side_effect_authorized"] = true;
            gpuArguments["enterprise_code"] =
                SessionString("enterprise_code");
            gpuArguments["instance_code"] = CurrentInstanceCode();
            gpuArguments["user_id"] = SessionString("user_id");
            gpuArguments["mqtt_command_topic"] =
                NodeString(SessionObject("binding")?["mqtt"]?["command_topic"]);
            gpuArguments["cloud_base_url"] = options.CrabCloudUrl;
        }
        return dispatch;

    }

    /// <summary>
    /// Reports the readiness of each required local dependency declared in
    /// the skill's runtime requirements.
    /// </summary>
    private async Task<JsonObject>
        ManagedLocalServiceDependencyEvidenceAsync(string skillCode)
    {
        var evidence = new JsonObject();
        // Dependencies default to required, and those without a code are skipped. When two
        // dependencies share a code, the later one's readiness replaces the earlier one.
        var skill = await FindWorkspaceSkillAsync(skillCode, true);
        var requirements = NormalizeObjectNode(skill?["runtime_requirements"]);
        var local = (requirements?["adapters"] as JsonObject)?["local"] as JsonObject;
        var dependencies = local?["dependencies"] as JsonArray ?? [];
        foreach (var dependency in dependencies.OfType<JsonObject>()) {
            if (!(dependency["required"]?.GetValue<bool>() ?? true)) {
                continue;
            }
            var code = NodeString(dependency["code"]);
            if (code.Length > 0) {
                evidence[code] = IsLocalDependencyReady(dependency);
            }
        }
        return evidence;
    }

    private JsonObject ManagedLocalServiceDispatch(
        string skillCode,
        string taskID,
        string action)
    {
        // The dispatch identity and session generation come from the current session. The
        // authorization epoch comes from the stored core sync projection, so a missing projection
        // leaves it to whatever NodeString returns for null.
        return new JsonObject {
            ["protocol_version"] = "pritatro.ai_task_tool_dispatch.v1",
            ["enterprise_code"] = SessionString("enterprise_code"),
            ["user_id"] = SessionString("user_id"),
            ["instance_code"] = CurrentInstanceCode(),
            ["session_generation"] = NodeString(
                SessionObject("binding")?["core_credential"]?[
                    "session_generation"]),
            ["authorization_epoch"] = NodeString(
                SessionObject("core_sync")?[
                    "adapter"]?["skills"]?["authorization_epoch"]),
            ["domain_code"] = "desktop.local",
            ["task_id"] = taskID,
            ["task_code"] = skillCode,
            ["tool_name"] = skillCode,
            ["executor_type"] = "local_skill",
            ["background"] = false,
            ["arguments"] = new JsonObject {
                ["action"] = action,
                ["apartment_home"] =
                    Path.GetFullPath(options.CoreRuntimeDir)
            }
        };
    }

    private async Task<JsonObject> AdapterRunDispatchAsync(
        JsonObject dispatch,
        CancellationToken cancellationToken)
    {
        // Each request closes its connection afterwards, and the token header is sent only when
        // the environment variable holds non-whitespace text, trimmed.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(options.CrabCoreUrl.TrimEnd('/') +
                    "/pritatro/v1/skills/invoke"));
        request.Headers.ConnectionClose = true;
        var desktopToken =
            Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
        if (!string.IsNullOrWhiteSpace(desktopToken)) {
            request.Headers.TryAddWithoutValidation(
                "X-Crab-Token",
                desktopToken.Trim());
        }
        request.Content = new StringContent(
            dispatch.ToJsonString(),
            Encoding.UTF8,
            "application/json");
        // The 2-minute limit is linked to the caller's token. When it fires, the
        // OperationCanceledException does not match the loops' own-token filters, so it is
        // recorded as a retrying failure.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        using var response = await adapterHttp.SendAsync(request, timeout.Token);
        var raw = await response.Content.ReadAsStringAsync(timeout.Token);
        JsonObject? envelope;
        // A body that is not a JSON object counts as a failure, and the raw text becomes the
        // error. Success needs a 2xx status, an object envelope, and a code of exactly "0".
        // Transport exceptions propagate rather than being turned into a failed result.
        try { envelope = JsonNode.Parse(raw) as JsonObject; }
        catch (System.Text.Json.JsonException) { envelope = null; }
        if (!response.IsSuccessStatusCode || envelope is null ||
            NodeString(envelope["code"]) != "0") {
            return new JsonObject {
                ["status"] = "failed",
                ["error"] = envelope?["msg"]?.DeepClone() ?? raw,
                ["http_status"] = (int)response.StatusCode
            };
        }
        // A successful envelope without a data object is also reported as failed, so callers can
        // always read status from the result.
        return envelope["data"] as JsonObject ?? new JsonObject {
            ["status"] = "failed",
            ["error"] = "core_skill_result_missing"
        };
    }
    private async Task LogoutAsync(HttpListenerContext context)
    {
        // No expected token is passed, so this logs out whatever session is current and waits
        // without a time limit for the transition gate. The reply is logged_out true unless an
        // exception propagates.
        await LogoutCurrentSessionAsync(CancellationToken.None);
        await JsonOkAsync(context.Response, new JsonObject {
            ["logged_out"] = true
        });
    }

    /// <summary>
    /// Logs out only if the current session is still the one observed by the
    /// caller. The token-checked variant is for a closing window or exit
    /// prompt that may race a legitimate account switch; it must not sign
    /// out the newly selected account.
    /// </summary>
    internal async Task<bool> LogoutCurrentSessionAsync(
        CancellationToken cancellationToken,
        string? expectedSessionToken = null,
        bool preserveIndependentServices = false,
        bool remote = true)
    {
        // The trace records how long the gate wait took, including when the wait fails.
        TraceLifecycle("logout_gate_wait");
        var waitClock = Stopwatch.StartNew();
        try {
            await accountSessionTransitionGate.WaitAsync(cancellationToken);
        } catch (Exception exception) {
            TraceLifecycle(
                "logout_gate_wait_failed",
                "duration_ms=" + waitClock.ElapsedMilliseconds,
                exception);
            throw;
        }
        TraceLifecycle(
            "logout_gate_acquired",
            "duration_ms=" + waitClock.ElapsedMilliseconds);
        try {
            // The token is compared only after the gate is held, so an account switch already in
            // progress finishes first. A null expected token skips the check and always logs out.
            if (expectedSessionToken is not null &&
                !string.Equals(
                    SessionString("session_token"),
                    expectedSessionToken,
                    StringComparison.Ordinal)) {
                return false;
            }
            await LogoutCurrentSessionUnderTransitionAsync(
                cancellationToken,
                preserveIndependentServices,
                remote);
            TraceLifecycle("logout_complete");
            return true;
        } finally {
            accountSessionTransitionGate.Release();
        }
    }
}
