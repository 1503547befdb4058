/*
 * Serves the runtime's sync, event-intake, event-stream and worker-presence endpoints over
 * HttpListener. A sync rebuilds a projection from workspace skills, shared-compute policy, the
 * adapter worker connection, socket health, adapter runtime sync and the workflow catalog, then
 * stores it in the session under sessionLock. runtimeProjectionSyncGate serializes rebuilds,
 * whether requested directly or started in the background by an event. Incoming events are
 * broadcast to every server-sent-events client held in eventClients. A few event types also
 * trigger a logout, a background projection refresh or a background GPU dispatch.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer
{
    /// <summary>
    /// Returns 502 without a logged-in session and 400 for a bad body. Otherwise it rebuilds the
    /// projection under the sync gate, and any refresh failure becomes a 502 carrying the exception
    /// message.
    /// </summary>
    private async Task CoreSyncAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required").ConfigureAwait(false);
            return;
        }
        // An empty or missing body leaves this at true, so a bare POST syncs files.
        var includeFiles = true;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
            // Malformed JSON surfaces as JsonException. A wrong shape surfaces as
            // ArgumentException whose message is the reason code returned in the 400.
            includeFiles = ParseRuntimeSyncIncludeFiles(await reader.ReadToEndAsync().ConfigureAwait(false));
        }
        catch (JsonException) { await JsonErrorAsync(context.Response, 400, "runtime_sync_request_invalid").ConfigureAwait(false); return; }
        catch (ArgumentException ex) { await JsonErrorAsync(context.Response, 400, ex.Message).ConfigureAwait(false); return; }
        // The background refresh in CoreEventsAsync takes the same gate, so manual and
        // event-triggered rebuilds never overlap; the finally releases it even when the rebuild
        // throws.
        await runtimeProjectionSyncGate.WaitAsync().ConfigureAwait(false);
        try
        {
            try
            {
                var sync = await RefreshCoreSyncProjectionAsync(includeFiles).ConfigureAwait(false);
                await JsonOkAsync(context.Response, sync).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)).ConfigureAwait(false);
            }
        }
        finally
        {
            runtimeProjectionSyncGate.Release();
        }
    }

    /// <summary>
    /// The root must be a JSON object, and properties other than include_files are ignored.
    /// include_files must be a JSON boolean and may appear at most once. Examples:
    /// {"include_files":false,"x":1} gives false; {"include_files":"no"} throws; a second
    /// include_files throws even when both values agree.
    /// </summary>
    private static bool ParseRuntimeSyncIncludeFiles(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        using var document = JsonDocument.Parse(text);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("runtime_sync_request_invalid");
        var includeFiles = true;
        var seen = false;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Name != "include_files") continue;
            if (seen || property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new ArgumentException("runtime_sync_include_files_invalid");
            seen = true;
            includeFiles = property.Value.GetBoolean();
        }
        return includeFiles;
    }

    /// <summary>
    /// Presence, the two fixed "skipped" markers and the stored session copies are added after the
    /// build. force reaches the build as requiresFreshLiveSnapshot, which drops the cached
    /// shared-compute policy before asking again.
    /// </summary>
    private async Task<JsonObject> RefreshCoreSyncProjectionAsync(bool includeFiles = true, bool force = false)
    {
        var skillRefresh = new JsonObject
        {
            ["status"] = "skipped",
            ["reason_code"] = "managed_adapter_owns_skill_projection",
        };
        var workflowRefresh = new JsonObject
        {
            ["status"] = "skipped",
            ["reason_code"] = "managed_adapter_owns_workflow_projection",
        };
        var sync = await BuildCoreSyncProjectionAsync(includeFiles, requiresFreshLiveSnapshot: force).ConfigureAwait(false);
        var presence = await ProjectCoreWorkerPresenceAsync(sync).ConfigureAwait(false);
        // Cloning is required because a JsonNode can have only one parent; the same node could not
        // sit in both sync and session.
        sync["worker_presence"] = presence.DeepClone();
        sync["legacy_skill_refresh"] = skillRefresh.DeepClone();
        sync["legacy_workflow_refresh"] = workflowRefresh.DeepClone();
        lock (sessionLock)
        {
            // All four updates and the save run in one lock, so other session readers never see
            // the new sync next to stale presence.
            StoreCoreSyncSuccessUnsafe(sync);
            session["worker_presence"] = presence.DeepClone();
            RestoreApplicationCatalogProjectionFromSnapshotUnsafe();
            SaveSessionUnsafe();
        }
        return sync;
    }

    /// <summary>
    /// Reads type (default shell_event), skill_code and payload, where a missing or non-object
    /// payload becomes an empty object. Three types get extra handling; all but the authorization
    /// refresh end in the generic publish below.
    /// </summary>
    private async Task CoreEventsAsync(HttpListenerContext context)
    {
        var input = await ReadJsonObjectAsync(context.Request).ConfigureAwait(false);
        var eventType = TrimOrDefault(input["type"], "shell_event");
        var skillCode = TrimOrDefault(input["skill_code"], "");
        var payload = input["payload"]?.DeepClone() as JsonObject ?? new JsonObject();
        // Logs out only when all of these hold: someone is logged in; the payload's user_id is
        // non-empty and equals the session user; the replacement generation is non-empty and
        // differs from the stored credential generation. Example: same user, stored "a" and
        // payload "b" triggers a logout; same generation does nothing. The event is published
        // either way.
        if (string.Equals(eventType, "account_session_replaced", StringComparison.Ordinal))
        {
            await accountSessionTransitionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var replacementUserID = NodeString(payload["user_id"]);
                var currentUserID = SessionString("user_id");
                var replacementGeneration = NodeString(payload["replacement_session_generation"]);
                var currentGeneration = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]);
                if (SessionBool("logged_in") &&
                    replacementUserID.Length > 0 &&
                    string.Equals(currentUserID, replacementUserID, StringComparison.Ordinal) &&
                    replacementGeneration.Length > 0 &&
                    !string.Equals(currentGeneration, replacementGeneration, StringComparison.Ordinal))
                {
                    // The payload gains logged_out=true only on this path, so subscribers can tell
                    // whether the replacement ended this session.
                    await LogoutCurrentSessionUnderTransitionAsync(CancellationToken.None, false).ConfigureAwait(false);
                    payload["logged_out"] = true;
                }
            }
            finally
            {
                accountSessionTransitionGate.Release();
            }
        }
        // Answers "accepted" at once and returns early. The real outcome arrives later on the
        // event stream as authorization_projection_refreshed or
        // authorization_projection_refresh_failed.
        if (string.Equals(eventType, "authorization_projection_refresh_required", StringComparison.Ordinal))
        {
            if (!SessionBool("logged_in"))
            {
                await JsonErrorAsync(context.Response, 502, "session_required").ConfigureAwait(false);
                return;
            }
            // The background task gets its own copy, because it adds fields after this request has
            // completed.
            var refreshPayload = payload.DeepClone() as JsonObject ?? new JsonObject();
            _ = Task.Run(async () =>
            {
                await runtimeProjectionSyncGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    var sync = await RefreshCoreSyncProjectionAsync().ConfigureAwait(false);
                    refreshPayload["core_sync_status"] = CoreSyncStatus(sync);
                    refreshPayload["applications"] = sync["applications"]?["applications"]?.DeepClone() ?? new JsonArray();
                    refreshPayload["refreshed_at"] = DateTimeOffset.UtcNow.ToString("O");
                    await PublishShellEventAsync(new JsonObject
                    {
                        ["type"] = "authorization_projection_refreshed",
                        ["skill_code"] = skillCode,
                        ["payload"] = refreshPayload,
                        ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                    }).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    refreshPayload["error"] = ExceptionMessage(ex);
                    // On failure the core is asked to invalidate the runtime session. Errors from
                    // that call are swallowed so the failure event is still published.
                    try { await CorePostEnvelopeAsync("/pritatro/v1/runtime/session/invalidate", new JsonObject()).ConfigureAwait(false); }
                    catch {}
                    await PublishShellEventAsync(new JsonObject
                    {
                        ["type"] = "authorization_projection_refresh_failed",
                        ["skill_code"] = skillCode,
                        ["payload"] = refreshPayload,
                        ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                    }).ConfigureAwait(false);
                }
                finally
                {
                    runtimeProjectionSyncGate.Release();
                }
            });
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["published"] = true,
                ["type"] = "authorization_projection_refresh_accepted",
                ["skill_code"] = skillCode,
                ["subscribers"] = eventClients.Count,
            }).ConfigureAwait(false);
            return;
        }
        // Unlike the other types this match ignores case. It starts a background consume dispatch
        // and then falls through, so the event is also published.
        if (string.Equals(eventType, "spatial_gpu_job_dispatch", StringComparison.OrdinalIgnoreCase))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // The task id comes from the millisecond clock, so two dispatches in the same
                    // millisecond share an id.
                    var taskId = "mqtt-gpu-consume-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                    var dispatch = await PrepareManagedLocalServiceDispatchAsync("spatial_gpu_queue_manager", taskId, "consume").ConfigureAwait(false);
                    if (dispatch["arguments"] is JsonObject gpuArgs)
                    {
                        var modelId = NodeString(payload["model_id"]);
                        // model_id is forwarded only when it is non-empty and the prepared
                        // dispatch has an arguments object.
                        if (modelId.Length > 0) gpuArgs["model_id"] = modelId;
                    }
                    await AdapterRunDispatchAsync(dispatch, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Failures are only traced, because the HTTP caller has already been answered.
                    TraceLifecycle("spatial_gpu_dispatch_failed", null, exception);
                }
            });
        }
        var evt = new JsonObject
        {
            ["type"] = eventType,
            ["skill_code"] = skillCode,
            ["payload"] = payload,
            ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        await PublishShellEventAsync(evt).ConfigureAwait(false);
        // subscribers is read after publishing, so clients dropped by a failed write are no longer
        // counted.
        await JsonOkAsync(context.Response, new JsonObject
        {
            ["published"] = true,
            ["type"] = eventType,
            ["skill_code"] = skillCode,
            ["subscribers"] = eventClients.Count,
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the response open as an event stream. It registers the client, sends a connected
    /// event, then writes a keepalive comment every 25 seconds until stop is cancelled or the
    /// listener stops. A cancelled delay or a failed write ends the loop, and finally unregisters
    /// and closes the response.
    /// </summary>
    private async Task EventsAsync(HttpListenerContext context)
    {
        var clientID = Guid.NewGuid();
        var response = context.Response;
        response.StatusCode = 200;
        response.ContentType = "text/event-stream; charset=utf-8";
        response.Headers["Cache-Control"] = "no-cache";
        response.Headers["Connection"] = "keep-alive";
        eventClients[clientID] = response;
        try
        {
            await WriteSseAsync(response, new JsonObject
            {
                ["type"] = "connected",
                ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
            }).ConfigureAwait(false);
            while (!stop.IsCancellationRequested && listener.IsListening)
            {
                await Task.Delay(TimeSpan.FromSeconds(25), stop.Token).ConfigureAwait(false);
                await WriteSseCommentAsync(response, "keepalive").ConfigureAwait(false);
            }
        }
        catch
        {
            // Client closed.
        }
        finally
        {
            eventClients.TryRemove(clientID, out _);
            try { response.Close(); } catch {}
        }
    }

    private async Task PublishShellEventAsync(JsonObject evt)
    {
        // ToArray takes a snapshot, so removing clients inside the loop is allowed. Clients are
        // written one after another, and a client whose write throws is removed and closed, so
        // later publishes skip it.
        foreach (var client in eventClients.ToArray())
        {
            try
            {
                await WriteSseAsync(client.Value, evt).ConfigureAwait(false);
            }
            catch
            {
                eventClients.TryRemove(client.Key, out _);
                try { client.Value.Close(); } catch {}
            }
        }
    }

    private static async Task WriteSseAsync(HttpListenerResponse response, JsonObject evt)
    {
        // Each frame is an event line, one data line of compact JSON and a blank line that ends
        // the event. Flushing pushes it to the client immediately instead of leaving it buffered.
        var bytes = Encoding.UTF8.GetBytes("event: message\ndata: " + evt.ToJsonString() + "\n\n");
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        await response.OutputStream.FlushAsync().ConfigureAwait(false);
    }

    private static async Task WriteSseCommentAsync(HttpListenerResponse response, string text)
    {
        // Lines starting with a colon are comments that event-stream clients ignore, so this keeps
        // an idle connection alive without delivering an event.
        var bytes = Encoding.UTF8.GetBytes(": " + text + "\n\n");
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        await response.OutputStream.FlushAsync().ConfigureAwait(false);
    }

    private async Task CorePresenceProjectionAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required").ConfigureAwait(false);
            return;
        }
        try
        {
            // Uses the stored core_sync when present and otherwise builds a fresh projection. That
            // fresh projection is not saved; only the derived presence is stored.
            var sync = SessionObject("core_sync") ?? await BuildCoreSyncProjectionAsync().ConfigureAwait(false);
            var presence = await ProjectCoreWorkerPresenceAsync(sync).ConfigureAwait(false);
            lock (sessionLock)
            {
                session["worker_presence"] = presence.DeepClone();
                SaveSessionUnsafe();
            }
            await JsonOkAsync(context.Response, presence).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Steps run in order: workspace skills, worker capabilities, shared-compute policy, then
    /// resources and runtime bundle only when enabled. After those come adapter worker connect,
    /// socket health, adapter runtime sync and the first "50" workflows. forceProbe or
    /// requiresFreshLiveSnapshot bypass the cached policy.
    /// </summary>
    private async Task<JsonObject> BuildCoreSyncProjectionAsync(bool includeFiles = true, bool forceProbe = false, bool requiresFreshLiveSnapshot = false)
    {
        var enterprise = SessionString("enterprise_code");
        var userID = SessionString("user_id");
        var instanceCode = SessionObject("binding")?["instance"]?["instance_code"]?.GetValue<string>() ?? "";
        var workspace = await SkillWorkspaceEnvelopeAsync(enterprise).ConfigureAwait(false);
        var skills = workspace?["skills"] as JsonArray ?? new JsonArray();
        var workerCapabilities = WorkerCapabilitiesFromSkills(skills);
        // A restore or rebind drops the policy cached for an earlier run or account and asks again.
        var providerPolicy = await ResolveSharedComputePolicyAsync(instanceCode, forceProbe || requiresFreshLiveSnapshot).ConfigureAwait(false);
        // Counts as enabled only when the policy holds enabled=true; the empty object returned on
        // errors or no match reads as disabled.
        var sharedComputeEnabled = providerPolicy?["enabled"]?.GetValue<bool>() == true;
        var sharedComputeResources = sharedComputeEnabled ? await InspectSharedComputeResourcesAsync().ConfigureAwait(false) : new JsonObject();
        var sharedComputeCapabilities = sharedComputeEnabled ? InspectSharedComputeRuntimeBundle(sharedComputeResources, providerPolicy ?? new JsonObject()) : new JsonArray();
        var adapterWorker = await AdapterWorkerConnectAsync(enterprise, instanceCode, workerCapabilities, sharedComputeEnabled, sharedComputeResources, sharedComputeCapabilities, providerPolicy ?? new JsonObject()).ConfigureAwait(false);
        // The fallback has no runtime, service or supported_tools, so those come out null and the
        // tool count 0.
        var health = await SocketHealthAsync().ConfigureAwait(false) ?? new JsonObject
        {
            ["status"] = "degraded",
            ["reason_code"] = "legacy_core_health_unavailable",
        };
        var adapterSync = await AdapterRuntimeSyncAsync(enterprise, instanceCode, userID, includeFiles).ConfigureAwait(false);
        // The worker connection result is attached before adapterSync is cloned into the result,
        // so both "adapter" and "applications" come from this augmented copy.
        adapterSync["cloud_downlink"] = adapterWorker.DeepClone();
        var workflows = await WorkflowCatalogEnvelopeAsync(userID, "50").ConfigureAwait(false);
        var workflowItems = workflows?["items"] as JsonArray ?? new JsonArray();
        return new JsonObject
        {
            ["schema"] = "crabcore.runtime_sync.v1",
            ["completed_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["skills"] = new JsonObject
            {
                ["sync_source"] = workspace?["_sync_source"]?.DeepClone() ?? "unknown",
                ["core_runtime"] = CloneNode(health["runtime"]),
                ["core_service"] = CloneNode(health["service"]),
                ["core_status"] = CloneNode(health["status"]),
                ["workspace_count"] = skills.Count,
                ["supported_tool_count"] = (health["supported_tools"] as JsonArray)?.Count ?? 0,
                ["instance_code"] = instanceCode,
                ["skills"] = skills.DeepClone(),
            },
            ["workflows"] = new JsonObject
            {
                ["sync_source"] = workflows?["_sync_source"]?.DeepClone() ?? "unknown",
                ["catalog_count"] = workflowItems.Count,
                ["instance_code"] = instanceCode,
                ["items"] = workflowItems.DeepClone(),
            },
            ["adapter"] = adapterSync.DeepClone(),
            ["applications"] = adapterSync["applications"]?.DeepClone(),
        };
    }

    /// <summary>
    /// Without refresh, a cached policy is returned as a clone. With refresh, the cache is removed
    /// first, even if instanceCode is empty. Otherwise it fetches the provider dashboard and takes
    /// the first node whose advertised instance_code matches, ignoring case. No match or any
    /// exception returns an empty object and caches nothing, so the next call asks again.
    /// </summary>
    private async Task<JsonObject?> ResolveSharedComputePolicyAsync(string instanceCode, bool refresh = false)
    {
        if (refresh) { lock (sessionLock) { session.Remove("shared_compute_provider"); SaveSessionUnsafe(); } }
        else if (SessionObject("shared_compute_provider")?["policy"] is JsonObject cached) return cached.DeepClone() as JsonObject;
        if (string.IsNullOrWhiteSpace(instanceCode)) return new JsonObject();
        try
        {
            var dashboard = await CloudGetEnvelopeAsync("/api/v1/shared-compute/provider", SessionString("session_token")).ConfigureAwait(false);
            var node = (dashboard?["nodes"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(item => string.Equals(NodeString(item["advertisement"]?["instance_code"]), instanceCode, StringComparison.OrdinalIgnoreCase));
            if (node?["advertisement"]?["policy"] is not JsonObject policy) return new JsonObject();
            var provider = new JsonObject
            {
                ["instance_code"] = instanceCode,
                ["policy"] = policy.DeepClone(),
                ["updated_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["source"] = "crabcloud_provider_projection",
            };
            lock (sessionLock) { session["shared_compute_provider"] = provider; SaveSessionUnsafe(); }
            return policy.DeepClone() as JsonObject;
        }
        catch { return new JsonObject(); }
    }
}
