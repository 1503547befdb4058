/*
 * Keeps this desktop registered as a Core worker and runs single tools through Core.
 * CorePostWithDeadlineAsync is the one HTTP path used by worker connect and runtime sync, and it
 * turns every failure into a {status:"failed"} object instead of throwing.
 * WorkerCapabilitiesFromSkills and InspectSharedComputeResourcesAsync build what a connect
 * advertises. A background loop polls every 30 seconds; when Core reports the worker offline, it
 * reapplies the stored shared-compute policy and writes presence and recovery status into the
 * session under sessionLock, while workerRecoveryGate allows only one pass at a time. The HTTP
 * handlers report Core health and invoke one tool, listing it in session["jobs"] while the call is
 * open.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer
{
    /// <summary>
    /// The delay runs before each check, so the first recovery pass happens a full interval after
    /// the loop starts.
    /// </summary>
    private static readonly TimeSpan WorkerRecoveryPollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The downlink is what the last worker connect returned; the status is asked live because Core
    /// may have dropped the worker since. Never throws: an unreachable Core reads as "offline".
    /// </summary>
    private async Task<JsonObject> ProjectCoreWorkerPresenceAsync(JsonObject sync)
    {
        // The status is compared case-insensitively, so "Online" also sets online to true.
        var status = await AdapterWorkerStatusAsync().ConfigureAwait(false);
        // cloud_downlink falls back to an empty object when CloneNode yields null, for example
        // when sync has no adapter entry.
        return new JsonObject
        {
            ["schema"] = "crabcore.worker_presence.v1",
            ["status"] = status,
            ["online"] = string.Equals(status, "online", StringComparison.OrdinalIgnoreCase),
            ["enterprise_code"] = SessionString("enterprise_code"),
            ["user_id"] = SessionString("user_id"),
            ["instance_code"] = NodeString(SessionObject("binding")?["instance"]?["instance_code"]),
            ["session_generation"] = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]),
            ["cloud_downlink"] = CloneNode(sync["adapter"]?["cloud_downlink"]) ?? new JsonObject(),
            ["core_sync_status"] = CoreSyncStatus(sync),
            ["checked_at"] = DateTimeOffset.UtcNow.ToString("O"),
        };
    }

    /// <summary>
    /// The built-in desktop tools, every installed and execute-enabled skill that runs locally, and
    /// the software-robot capabilities the configured external tools allow. Missing installed and
    /// execute_enabled flags count as true, as for managed local services.
    /// </summary>
    private JsonArray WorkerCapabilitiesFromSkills(JsonArray skills)
    {
        // The list keeps insertion order. Add trims each code, ignores blanks, and drops
        // case-insensitive duplicates, so "Desktop.Echo" after "desktop.echo" is not added again.
        var capabilities = new List<string>();
        void Add(string code)
        {
            code = code.Trim();
            if (code.Length > 0 && !capabilities.Contains(code, StringComparer.OrdinalIgnoreCase)) capabilities.Add(code);
        }
        // These two built-in codes always come first, whatever the skills list holds.
        Add("desktop.echo");
        Add("desktop.system.health");
        foreach (var skill in skills.OfType<JsonObject>())
        {
            // The first non-empty of the four fields is the code. A skill with none of them is
            // skipped.
            var code = FirstNonEmpty(NodeString(skill["skill_code"]), NodeString(skill["tool_name"]), NodeString(skill["skill_name"]), NodeString(skill["code"]));
            if (code.Length == 0 || !JsonBool(skill["installed"], true) || !JsonBool(skill["execute_enabled"], true)) continue;
            // Cloud skills run in CrabCloud, so this worker must not offer them.
            if (TryResolveSkillCloudScope(new JsonArray { skill.DeepClone() }, code, out var cloud) && !cloud) Add(code);
        }
        // The shell library receives the same Add delegate, so its codes are also trimmed and
        // de-duplicated. It also receives a path resolver rooted at RuntimeStateDir and
        // File.Exists as the existence check.
        PritaTro.BlueCrab.Shell.ApplicationCapabilities.AddCapabilities(
            Add,
            code => ExternalToolConfiguration.ConfiguredPath(options.RuntimeStateDir, code),
            File.Exists);
        // Each string is cast to JsonNode? so the array stores JSON string values.
        return new JsonArray(capabilities.Select(code => (JsonNode?)code).ToArray());
    }

    /// <summary>
    /// Only NVIDIA GPUs are inspected (through nvidia-smi, first GPU); without one the GPU values
    /// stay empty, which fails any bundle that names a vendor or a minimum memory.
    /// </summary>
    private async Task<JsonObject> InspectSharedComputeResourcesAsync()
    {
        // Every early return and failure path hands back these defaults: empty vendor and name and
        // zero memory. The CPU core count is always filled.
        var resources = new JsonObject
        {
            ["gpu_vendor"] = "",
            ["gpu_name"] = "",
            ["gpu_memory_total_bytes"] = 0L,
            ["cpu_logical_cores"] = Environment.ProcessorCount,
            ["inspected_at"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        try
        {
            // The query asks for name and total memory as CSV with no header and no units, so the
            // second field is a bare MiB number.
            using var process = Process.Start(new ProcessStartInfo("nvidia-smi", "--query-gpu=name,memory.total --format=csv,noheader,nounits")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            });
            // Process.Start can return null when no process was started; the defaults are kept.
            if (process is null) return resources;
            var output = process.StandardOutput.ReadToEndAsync();
            // Only the read of standard output is raced against a 10-second delay. On timeout the
            // process is killed, and any error from Kill is ignored.
            if (await Task.WhenAny(output, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != output)
            {
                try { process.Kill(); } catch {}
                return resources;
            }
            // One "name, MiB" line per GPU.
            var fields = (await output.ConfigureAwait(false)).Split('\n').FirstOrDefault()?.Split(',') ?? [];
            // Only the first line is parsed, split on commas. The memory field is trimmed and must
            // parse as an invariant-culture integer; otherwise the defaults stay.
            if (fields.Length >= 2 && long.TryParse(fields[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var mebibytes))
            {
                resources["gpu_vendor"] = "nvidia";
                resources["gpu_name"] = fields[0].Trim();
                // For example, 24576 MiB becomes 24576 × 1048576 = 25,769,803,776 bytes.
                resources["gpu_memory_total_bytes"] = mebibytes * 1024 * 1024;
            }
        }
        catch
        {
            // No nvidia-smi: no inspectable GPU.
        }
        return resources;
    }

    /// <summary>
    /// The caller's nodes are deep-cloned, because a JsonNode that already has a parent cannot be
    /// added to another object. The connect call has a 15-second deadline.
    /// </summary>
    private Task<JsonObject> AdapterWorkerConnectAsync(
        string enterpriseCode,
        string instanceCode,
        JsonArray capabilities,
        bool sharedComputeEnabled,
        JsonObject sharedComputeResources,
        JsonArray sharedComputeCapabilities,
        JsonObject providerPolicy)
    {
        return CorePostWithDeadlineAsync("/pritatro/v1/worker/connect", new JsonObject
        {
            ["enterprise_code"] = enterpriseCode,
            ["instance_code"] = instanceCode,
            ["user_id"] = SessionString("user_id"),
            ["session_generation"] = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]),
            ["capabilities"] = capabilities.DeepClone(),
            ["shared_compute"] = new JsonObject
            {
                ["enabled"] = sharedComputeEnabled,
                ["resources"] = sharedComputeResources.DeepClone(),
                ["capabilities"] = sharedComputeCapabilities.DeepClone(),
                ["policy"] = providerPolicy.DeepClone(),
            },
        }, TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// The reply becomes core_sync.adapter: status "ready", applications, skills.authorization_epoch
    /// and sync_error. A failed call still returns an object, so the projection records the error.
    /// </summary>
    private async Task<JsonObject> AdapterRuntimeSyncAsync(string enterpriseCode, string instanceCode, string userID, bool includeFiles)
    {
        // Sync gets a two-minute deadline, against 15 seconds for worker connect.
        var result = await CorePostWithDeadlineAsync("/pritatro/v1/runtime/sync", new JsonObject
        {
            ["enterprise_code"] = enterpriseCode,
            ["instance_code"] = instanceCode,
            ["user_id"] = userID,
            ["session_generation"] = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]),
            ["include_files"] = includeFiles,
        }, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        // A failure from CorePostWithDeadlineAsync carries "error" but no "sync_error". This
        // copies the error over, falling back to a fixed code when it is empty. The match on
        // "failed" is exact.
        if (string.Equals(NodeString(result["status"]), "failed", StringComparison.Ordinal) && NodeString(result["sync_error"]).Length == 0)
        {
            result["sync_error"] = FirstNonEmpty(NodeString(result["error"]), "adapter_runtime_sync_failed");
        }
        return result;
    }

    /// <summary>
    /// Like AdapterRunDispatchAsync, but any failure, including an unreachable Core or the deadline,
    /// comes back as {status:"failed", error[, http_status]} instead of an exception, because login
    /// and restore must finish while Core is down.
    /// </summary>
    private async Task<JsonObject> CorePostWithDeadlineAsync(string path, JsonObject payload, TimeSpan deadline)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(options.CrabCoreUrl.TrimEnd('/') + path));
            // Sets Connection: close, so this request's connection is not kept open for the next
            // call.
            request.Headers.ConnectionClose = true;
            // The token is read from the environment on each call, so a changed value takes effect
            // on the next request. A blank value sends no header.
            var desktopToken = Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
            if (!string.IsNullOrWhiteSpace(desktopToken))
            {
                request.Headers.TryAddWithoutValidation("X-Crab-Token", desktopToken.Trim());
            }
            request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            // Cancellation from this token surfaces as OperationCanceledException, which the catch
            // below reports as crabcore_request_timeout.
            using var timeout = new CancellationTokenSource(deadline);
            using var response = await adapterHttp.SendAsync(request, timeout.Token).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A body that is not JSON makes Parse throw, and the catch reports the exception
            // message. Valid JSON that is not an object gives a null envelope.
            var envelope = JsonNode.Parse(raw) as JsonObject;
            // Success needs a 2xx status, an object envelope and a code of exactly "0". For
            // example, HTTP 500 with {"code":"1","msg":"busy"} yields error "busy" and http_status
            // 500. The error text prefers msg, then the raw body, then a fixed code.
            if (!response.IsSuccessStatusCode || envelope is null || NodeString(envelope["code"]) != "0")
            {
                return new JsonObject
                {
                    ["status"] = "failed",
                    ["error"] = FirstNonEmpty(NodeString(envelope?["msg"]), raw, "crabcore_bad_status"),
                    ["http_status"] = (int)response.StatusCode,
                };
            }
            // A success envelope whose data is missing or not an object is still reported as
            // failed.
            return envelope["data"] as JsonObject ?? new JsonObject
            {
                ["status"] = "failed",
                ["error"] = "crabcore_response_data_missing",
            };
        }
        catch (Exception ex)
        {
            return new JsonObject
            {
                ["status"] = "failed",
                ["error"] = ex is OperationCanceledException ? "crabcore_request_timeout" : ExceptionMessage(ex),
            };
        }
    }

    /// <summary>
    /// Reconnects the worker when Core reports it offline (Core restarted or dropped it). A pass is
    /// skipped while signed out, while a restore is refreshing or failed, and while another pass
    /// runs.
    /// </summary>
    private async Task WorkerRecoveryLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(WorkerRecoveryPollInterval, cancellationToken).ConfigureAwait(false);
                // A skipped pass waits a full interval again before the next check.
                if (!SessionBool("logged_in") || StringEqualsAny(SessionString("restore_status"), "refreshing", "failed")) continue;
                // A zero timeout makes WaitAsync return false at once when another pass holds the
                // gate, so overlapping passes are skipped, not queued.
                if (!await workerRecoveryGate.WaitAsync(0, cancellationToken).ConfigureAwait(false)) continue;
                try
                {
                    await RecoverWorkerOnceAsync(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Releasing in finally keeps a thrown pass from holding the gate forever,
                    // which would block every later pass.
                    workerRecoveryGate.Release();
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this loop's token ends the loop. Any other
                // OperationCanceledException falls through to the general handler and the loop
                // continues.
                return;
            }
            catch (Exception ex)
            {
                // Login is rechecked under the lock, so a failure that arrives after logout does
                // not write recovery state into a signed-out session.
                lock (sessionLock)
                {
                    if (session["logged_in"]?.GetValue<bool>() == true)
                    {
                        session["worker_recovery"] = new JsonObject
                        {
                            ["status"] = "failed",
                            ["checked_at"] = DateTimeOffset.UtcNow.ToString("O"),
                            ["error"] = ExceptionMessage(ex),
                        };
                        SaveSessionUnsafe();
                    }
                }
            }
        }
    }

    private async Task RecoverWorkerOnceAsync(CancellationToken cancellationToken)
    {
        // Only the exact status "offline" triggers a reconnect. Any other value, online or not,
        // ends the pass.
        if (await AdapterWorkerStatusAsync().ConfigureAwait(false) != "offline") return;
        // The token is captured before any await; the final check compares against it.
        var sessionToken = SessionString("session_token");
        // Core is ensured before the policy is reapplied, using the loop's token so a shutdown can
        // cancel it.
        if (ensureCoreAsync is not null) await ensureCoreAsync(cancellationToken).ConfigureAwait(false);
        // With no stored provider policy, an empty object is applied.
        var policy = SessionObject("shared_compute_provider")?["policy"] as JsonObject ?? new JsonObject();
        var downlink = await ApplySharedComputePolicyAsync(policy).ConfigureAwait(false);
        var sync = SessionObject("core_sync") ?? new JsonObject();
        // An adapter entry that is missing or not an object is replaced with a new object before
        // the downlink is stored.
        if (sync["adapter"] is not JsonObject adapter) sync["adapter"] = adapter = new JsonObject();
        adapter["cloud_downlink"] = downlink.DeepClone();
        var presence = await ProjectCoreWorkerPresenceAsync(sync).ConfigureAwait(false);
        lock (sessionLock)
        {
            // A logout or account switch during the reconnect makes this result stale.
            if (!string.Equals(SessionStringUnsafe("session_token"), sessionToken, StringComparison.Ordinal)) return;
            // The recovery status is "recovered" only when the fresh presence reads online. The
            // error comes from the downlink, so it is empty when the downlink has no error.
            StoreCoreSyncSuccessUnsafe(sync);
            session["worker_presence"] = presence.DeepClone();
            session["worker_recovery"] = new JsonObject
            {
                ["status"] = JsonBool(presence["online"]) ? "recovered" : "offline",
                ["checked_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["error"] = NodeString(downlink["error"]),
            };
            SaveSessionUnsafe();
        }
    }

    private async Task CoreHealthAsync(HttpListenerContext context)
    {
        var health = await SocketHealthAsync().ConfigureAwait(false);
        // A null socket health result means Core is unreachable and is answered with 502.
        // Otherwise the live worker status is added to the health object.
        if (health is null)
        {
            await JsonErrorAsync(context.Response, 502, "crabcore_unavailable").ConfigureAwait(false);
            return;
        }
        health["worker_status"] = await AdapterWorkerStatusAsync().ConfigureAwait(false);
        await JsonOkAsync(context.Response, health).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one tool through Core's socket, as a rerun does. Local runs must pass the readiness
    /// check first (after one try at installing bundled dependencies). While the call is open the
    /// job is listed in session["jobs"], which OTA reads to count busy local jobs.
    /// </summary>
    private async Task CoreInvokeAsync(HttpListenerContext context)
    {
        // The session check comes before the body is read, so signed-out calls never parse input.
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required").ConfigureAwait(false);
            return;
        }
        try
        {
            var input = await ReadJsonObjectAsync(context.Request).ConfigureAwait(false);
            // tool_name takes precedence over skill_code. The task code defaults to the tool name.
            var toolName = FirstNonEmpty(NodeString(input["tool_name"]), NodeString(input["skill_code"]));
            if (toolName.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "tool_name_required").ConfigureAwait(false);
                return;
            }
            // Without explicit values, the call is treated as a local skill in desktop.local.
            var executorType = FirstNonEmpty(NodeString(input["executor_type"]), "local_skill");
            var domainCode = FirstNonEmpty(NodeString(input["domain_code"]), "desktop.local");
            var dispatch = BuildDispatch(
                toolName,
                executorType,
                domainCode,
                FirstNonEmpty(NodeString(input["task_code"]), toolName),
                JsonObjectField(input["arguments"]) ?? new JsonObject());
            // An explicit background flag wins. Only when it is absent does the tool's
            // persistent-background setting decide.
            var background = input["background"] is null ? IsPersistentBackgroundSkill(toolName) : JsonBool(input["background"]);
            dispatch["background"] = background;
            // The handler stops here when the feature check fails.
            if (!await RequireFeatureAsync(context, FeatureForInvoke(executorType, toolName, domainCode)).ConfigureAwait(false)) return;
            // Cloud executions skip the local readiness check entirely.
            if (!IsCloudSkillExecution(executorType, domainCode))
            {
                var readiness = await InspectSkillRuntimeReadinessAsync(toolName, "local").ConfigureAwait(false);
                if (!JsonBool(readiness["ready"]))
                {
                    // Exactly one attempt is made to install bundled dependencies. If readiness
                    // still fails, the reply is 409 carrying the readiness object.
                    await PrepareBundledRuntimeDependenciesAsync(toolName).ConfigureAwait(false);
                    readiness = await InspectSkillRuntimeReadinessAsync(toolName, "local").ConfigureAwait(false);
                }
                if (!JsonBool(readiness["ready"]))
                {
                    await JsonErrorAsync(context.Response, 409, FirstNonEmpty(NodeString(readiness["error_code"]), "skill_runtime_not_ready"), readiness).ConfigureAwait(false);
                    return;
                }
            }
            // For the proxy manager, the proxy action runs locally before the dispatch is sent, in
            // addition to it.
            if (string.Equals(toolName, "local_proxy_manager", StringComparison.OrdinalIgnoreCase) && dispatch["arguments"] is JsonObject proxyArguments)
            {
                await PerformLocalProxyActionAsync(proxyArguments).ConfigureAwait(false);
            }
            // CancellationToken.None means a dropped client request does not cancel ensuring Core.
            if (ensureCoreAsync is not null) await ensureCoreAsync(CancellationToken.None).ConfigureAwait(false);
            // The job is keyed by the dispatch's task_id.
            var jobID = NodeString(dispatch["task_id"]);
            lock (sessionLock)
            {
                // The jobs array is created when missing or not an array.
                if (session["jobs"] is not JsonArray jobs) session["jobs"] = jobs = new JsonArray();
                jobs.Add(new JsonObject
                {
                    ["id"] = jobID,
                    ["tool_name"] = toolName,
                    ["background"] = background,
                    ["status"] = "running",
                    ["started_at"] = DateTimeOffset.UtcNow.ToString("O"),
                });
                SaveSessionUnsafe();
            }
            JsonObject result;
            try
            {
                result = await SocketRunDispatchAsync(dispatch).ConfigureAwait(false);
            }
            finally
            {
                // Only open calls are listed; a background job belongs to Core once it is accepted.
                lock (sessionLock)
                {
                    if (session["jobs"] is JsonArray jobs)
                    {
                        // Every entry with this id is removed, and removal runs even when the
                        // dispatch throws, so no stale running job stays listed.
                        foreach (var job in jobs.OfType<JsonObject>().Where(job => NodeString(job["id"]) == jobID).ToArray()) jobs.Remove(job);
                        SaveSessionUnsafe();
                    }
                }
            }
            // The audit is fire-and-forget and runs only for foreground runs, so it never delays
            // the reply.
            if (!background) _ = RecordRuntimeAuditAsync(dispatch, result);
            await JsonOkAsync(context.Response, result).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, including a malformed body, is answered with 502 and the exception
            // message.
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ends a multi-frame exchange on an outcome frame (the ones ToolResultFromFrames decides on) or
    /// on a plain reply: a *_resp/*_ack command, or a frame with a settled status whose command is
    /// not one of the run streams. Progress frames carry a stream command or an active status.
    /// </summary>
    private static bool IsTerminalSocketFrame(JsonObject frame)
    {
        var cmd = NodeString(frame["cmd"]);
        var status = NodeString(frame["status"]);
        // The checks run in order and the first match decides.
        if (IsDaemonStartedFrame(frame) || IsTerminalRuntimeUpdateFrame(frame)) return true;
        if (NodeString(frame["behavior"]) == "assistant_task_result") return true;
        // An error command or a failed/error status is always terminal, even on a stream command.
        if (cmd == "error" || status == "failed" || status == "error") return true;
        // Workflow events end the exchange only on workflow_finished; every other event keeps it
        // open, whatever its status.
        if (cmd == "workflow_event") return NodeString(frame["event"]) == "workflow_finished";
        if (cmd.EndsWith("_resp", StringComparison.Ordinal) || cmd.EndsWith("_ack", StringComparison.Ordinal)) return true;
        // For example, {cmd:"foo", status:"succeeded"} is terminal when "succeeded" is not an
        // active status, while the same status on run_skill_result is not terminal at this point.
        // An empty status is never terminal here.
        return status.Length > 0 && !IsActiveRuntimeStatus(status) &&
            !StringEqualsAny(cmd, "runtime_update", "skill_runtime_event", "run_skill_result");
    }
}
