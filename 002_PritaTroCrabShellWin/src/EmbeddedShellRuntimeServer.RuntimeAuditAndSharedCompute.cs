/*
 * Turns stored audit records into normalized runtime job objects with a short chat-style
 * transcript, and groups such jobs into a snapshot with counts and filtered lists. It also relays
 * POSTs to the cloud for a logged-in session and handles shared-compute provider enrollment.
 * Enrollment posts the policy to the cloud, records the result in the session under sessionLock,
 * and then applies the policy locally. Applying the policy gathers cached worker skills and, when
 * enabled, inspects local resources. It also checks a bundled capability catalog against hardware,
 * policy flags, files on disk and dependencies before connecting the worker.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Each job is deep-cloned into every list it belongs to, because a System.Text.Json node can
    /// only have one parent. Nodes that aren't objects are skipped, but "total" still counts them,
    /// since it uses jobs.Count.
    /// </summary>
    private static JsonObject BuildRuntimeSnapshot(JsonArray jobs)
    {
        var allJobs = new JsonArray();
        var active = new JsonArray();
        var waiting = new JsonArray();
        var recent = new JsonArray();
        var skills = new JsonArray();
        var workflows = new JsonArray();
        // Case-insensitive keys, so statuses such as "Success" and "success" add to one count.
        var statusCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var typeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var transcriptCount = 0;
        // A missing status counts as "unknown" and a missing type as "runtime". "recent" receives
        // every object job in input order, so it is not filtered.
        foreach (var node in jobs)
        {
            if (node is not JsonObject job) continue;
            var status = FirstNonEmpty(NodeString(job["status"]), "unknown");
            var type = FirstNonEmpty(NodeString(job["type"]), "runtime");
            IncrementCount(statusCounts, status);
            IncrementCount(typeCounts, type);
            if (job["transcript"] is JsonArray entries) transcriptCount += entries.Count;
            allJobs.Add(job.DeepClone());
            if (IsActiveRuntimeStatus(status)) active.Add(job.DeepClone());
            // A job counts as waiting if its waiting_input flag is true or its status counts as a
            // waiting status, so either signal alone is enough.
            if (job["waiting_input"]?.GetValue<bool>() == true || IsWaitingRuntimeStatus(status)) waiting.Add(job.DeepClone());
            if (StringEqualsAny(type, "skill", "cloud_skill", "local_skill")) skills.Add(job.DeepClone());
            // This comparison is ordinal and case-sensitive, unlike the count dictionaries above.
            if (type == "workflow") workflows.Add(job.DeepClone());
            recent.Add(job.DeepClone());
        }

        return new JsonObject
        {
            ["schema"] = "wincrabshell.runtime_snapshot.v1",
            ["cmd"] = "active_jobs_snapshot",
            ["generated_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["total"] = jobs.Count,
            ["active_count"] = active.Count,
            ["waiting_count"] = waiting.Count,
            ["skill_count"] = skills.Count,
            ["workflow_count"] = workflows.Count,
            ["transcript_count"] = transcriptCount,
            ["status_counts"] = CountMapToJson(statusCounts),
            ["type_counts"] = CountMapToJson(typeCounts),
            ["jobs"] = allJobs,
            ["active"] = active,
            ["waiting"] = waiting,
            ["recent"] = recent,
            ["skill_results"] = skills,
            ["workflow_records"] = workflows
        };
    }

    /// <summary>
    /// Each field is looked up across the audit item, its "request" object and its "result" object,
    /// in the priority order of the arguments. A missing request or result becomes an empty object,
    /// so later lookups yield empty strings rather than null errors.
    /// </summary>
    private JsonObject RuntimeJobFromAudit(JsonObject item)
    {
        var request = JsonObjectField(item["request"]) ?? new JsonObject();
        var result = JsonObjectField(item["result"]) ?? new JsonObject();
        var taskId = FirstNonEmpty(NodeString(item["task_id"]), NodeString(request["task_id"]), NodeString(result["task_id"]));
        var skillCode = FirstNonEmpty(NodeString(item["standard_tool_code"]), NodeString(request["tool_name"]), NodeString(result["tool_name"]), NodeString(request["skill_code"]), NodeString(result["skill_code"]));
        var workflowId = FirstNonEmpty(NodeString(request["workflow_id"]), NodeString(result["workflow_id"]), NestedString(request, "arguments", "workflow_id"), NestedString(result, "result", "workflow_id"));
        var jobId = FirstNonEmpty(NodeString(request["job_id"]), NodeString(result["job_id"]), NestedString(request, "arguments", "job_id"), NestedString(result, "result", "job_id"));
        // The session id falls back to the task id. If the request has no session_id and task_id
        // is "t1", session_id becomes "t1", and so does "id" below.
        var sessionId = FirstNonEmpty(NodeString(request["session_id"]), NodeString(result["session_id"]), taskId);
        var domain = FirstNonEmpty(NodeString(request["domain_code"]), NodeString(result["domain_code"]));
        var executorType = FirstNonEmpty(NodeString(request["executor_type"]), NodeString(result["executor_type"]));
        // The status always ends up non-empty, because "unknown" is the last fallback. Later code
        // relies on this.
        var status = FirstNonEmpty(NodeString(item["status"]), NodeString(result["status"]), NodeString(request["status"]), "unknown");
        var waitingInput = IsWaitingRuntimeStatus(status);
        var runtimeType = ResolveRuntimeJobType(executorType, domain, skillCode, workflowId);
        var startedAt = FirstNonEmpty(NodeString(item["created_at"]), NodeString(item["started_at"]), NodeString(request["start_time"]));
        var finishedAt = FirstNonEmpty(NodeString(item["completed_at"]), NodeString(item["finished_at"]), NodeString(result["completed_at"]), NodeString(result["end_time"]));
        var message = FirstNonEmpty(NodeString(result["error_message"]), NestedString(result, "result", "message"), NestedString(result, "result", "summary"), NestedString(result, "result", "text"), NodeString(request["message"]));
        var transcript = RuntimeTranscriptFromAudit(item, request, result, status, message);
        var resultObject = JsonObjectField(result["result"]) ?? new JsonObject();
        // "output" is result.result.data when that is an object, otherwise the whole result.result
        // object.
        var output = JsonObjectField(resultObject["data"]) ?? resultObject;
        var job = new JsonObject
        {
            ["id"] = FirstNonEmpty(sessionId, jobId, workflowId, taskId, NodeString(item["dispatch_id"]), NodeString(item["invocation_id"])),
            ["type"] = runtimeType,
            ["runtime_type"] = runtimeType,
            ["kind"] = runtimeType == "workflow" ? "workflow_run" : runtimeType == "skill" ? "skill_run" : "runtime",
            ["status"] = status,
            ["title"] = FirstNonEmpty(workflowId, skillCode, taskId, "runtime task"),
            ["protocol_version"] = FirstNonEmpty(NodeString(request["protocol_version"]), NodeString(result["protocol_version"])),
            ["domain"] = domain,
            ["session_id"] = sessionId,
            ["job_id"] = FirstNonEmpty(jobId, taskId),
            ["workflow_id"] = workflowId,
            ["wf_id"] = workflowId,
            ["invocation_id"] = FirstNonEmpty(NodeString(item["invocation_id"]), NodeString(request["invocation_id"]), NodeString(result["invocation_id"])),
            ["skill_code"] = skillCode,
            ["execution_type"] = executorType,
            ["message"] = message,
            ["progress_msg"] = message,
            ["start_time"] = startedAt,
            ["end_time"] = finishedAt,
            ["waiting_input"] = waitingInput,
            ["transcript"] = transcript.DeepClone(),
            ["result"] = resultObject.DeepClone(),
            ["output"] = output.DeepClone(),
            ["raw"] = new JsonObject
            {
                ["audit"] = item.DeepClone(),
                ["request"] = request.DeepClone(),
                ["result"] = result.DeepClone(),
                ["transcript"] = transcript.DeepClone()
            }
        };
        // Control actions are offered only for jobs whose status counts as waiting.
        if (waitingInput) job["control_actions"] = new JsonArray("continue", "done", "cancel");
        // start_time and end_time are always present, possibly as empty strings. started_at and
        // finished_at are added only when there is a value.
        if (startedAt.Length > 0) job["started_at"] = startedAt;
        if (finishedAt.Length > 0) job["finished_at"] = finishedAt;
        return job;
    }

    /// <summary>
    /// Builds at most three entries in order: the user request, the result, and a status line.
    /// AddRuntimeTranscript drops any entry that is blank or repeats the one before it.
    /// </summary>
    private static JsonArray RuntimeTranscriptFromAudit(JsonObject item, JsonObject request, JsonObject result, string status, string message)
    {
        var entries = new JsonArray();
        var startedAt = FirstNonEmpty(NodeString(item["created_at"]), NodeString(item["started_at"]));
        // The finish time falls back to the start time, so result and status entries get a
        // timestamp when the audit has no completion time.
        var finishedAt = FirstNonEmpty(NodeString(item["completed_at"]), NodeString(item["finished_at"]), startedAt);
        var requestArguments = JsonObjectField(request["arguments"]) ?? new JsonObject();
        var resultObject = JsonObjectField(result["result"]) ?? new JsonObject();
        var summary = JsonObjectField(resultObject["summary"]) ?? new JsonObject();
        var skillCode = FirstNonEmpty(
            NodeString(request["tool_name"]),
            NodeString(request["skill_code"]),
            NodeString(result["tool_name"]),
            NodeString(result["skill_code"]),
            NodeString(item["standard_tool_code"]));
        // If no request text is found, a fixed message is used, and it names the skill code when
        // one is known.
        var requestText = FirstNonEmpty(
            NodeString(request["message"]),
            NodeString(request["text"]),
            NodeString(requestArguments["text"]),
            NodeString(requestArguments["query"]),
            NodeString(requestArguments["location"]),
            skillCode.Length > 0 ? "提交执行: " + skillCode : "提交运行任务");
        AddRuntimeTranscript(entries, startedAt, "user", "request", requestText);
        var resultText = FirstNonEmpty(
            NodeString(result["error_message"]),
            NodeString(resultObject["summary_text"]),
            NodeString(summary["summary_text"]),
            NodeString(resultObject["message"]),
            NodeString(resultObject["summary"]),
            NodeString(resultObject["text"]),
            message);
        // The result entry is attributed to "assistant" only when status is exactly "success"
        // (case-sensitive). Any other status attributes it to "system".
        AddRuntimeTranscript(entries, finishedAt, status == "success" ? "assistant" : "system", "result", resultText);
        // RuntimeJobFromAudit never passes an empty status, so from that caller the prefixed
        // status text is always the one chosen.
        var statusText = FirstNonEmpty(status.Length > 0 ? "执行状态: " + status : "", NodeString(result["status"]), NodeString(item["status"]));
        AddRuntimeTranscript(entries, finishedAt, "system", "status", statusText);
        return entries;
    }

    /// <summary>
    /// Text is trimmed first. Blank text is skipped, and so is text identical (ordinal) to the
    /// previous entry's text, so a result that repeats the request adds nothing. An empty time
    /// falls back to the current UTC time in round-trip format.
    /// </summary>
    private static void AddRuntimeTranscript(JsonArray entries, string time, string role, string kind, string text)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        if (entries.Count > 0 && entries[entries.Count - 1] is JsonObject previous && string.Equals(NodeString(previous["text"]), text, StringComparison.Ordinal)) return;
        entries.Add(new JsonObject
        {
            ["time"] = FirstNonEmpty(time, DateTimeOffset.UtcNow.ToString("O")),
            ["role"] = role,
            ["kind"] = kind,
            ["text"] = text
        });
    }

    /// <summary>
    /// Without a logged-in session this replies 502 "session_required", not 401 as enrollment does.
    /// A null cloud result is sent as an empty object, and any exception becomes a 502 carrying the
    /// exception message.
    /// </summary>
    private async Task CloudPostPassThroughAsync(HttpListenerContext context, string path, JsonObject payload)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var data = await CloudPostFlexibleEnvelopeAsync(path, SessionString("session_token"), payload);
            await JsonOkAsync(context.Response, data ?? new JsonObject());
        }
        catch (Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ex.Message);
        }
    }

    /// <summary>
    /// The checks run in order: login (401), then a bound desktop instance (409), then a policy
    /// object in the body (400). Only after all three pass is the cloud called.
    /// </summary>
    private async Task SharedComputeProviderEnrollAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        var input = await ReadJsonObjectAsync(context.Request);
        var instanceCode = SessionObject("binding")?["instance"]?["instance_code"]?.GetValue<string>() ?? "";
        if (instanceCode.Length == 0)
        {
            await JsonErrorAsync(context.Response, 409, "desktop_instance_not_bound");
            return;
        }
        // Any instance_code sent by the client is overwritten with the one bound in the session.
        input["instance_code"] = instanceCode;
        if (input["policy"] is not JsonObject policy)
        {
            await JsonErrorAsync(context.Response, 400, "shared_compute_policy_required");
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, CloudUri("/api/v1/shared-compute/provider/enroll"));
            request.Headers.ConnectionClose = true;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionString("session_token"));
            request.Content = new StringContent(input.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await SendCloudAsync(request, false);
            var raw = await response.Content.ReadAsStringAsync();
            // A failed cloud response is passed through unchanged, with the cloud's status code
            // and raw body, and the session is not touched.
            if (!response.IsSuccessStatusCode)
            {
                var failure = Encoding.UTF8.GetBytes(raw);
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = failure.Length;
                await context.Response.OutputStream.WriteAsync(failure);
                context.Response.Close();
                return;
            }
            // SaveSessionUnsafe is called only while sessionLock is held. The provider record is
            // saved before local policy application starts.
            lock (sessionLock)
            {
                session["shared_compute_provider"] = new JsonObject { ["instance_code"] = instanceCode, ["policy"] = policy.DeepClone(), ["updated_at"] = DateTimeOffset.UtcNow.ToString("O") };
                SaveSessionUnsafe();
            }
            // If the cloud body is not valid JSON, Parse throws and the outer catch answers 502,
            // but the provider record saved above stays in the session.
            var envelope = JsonNode.Parse(raw) as JsonObject ?? new JsonObject();
            JsonObject workerSync;
            // A failure to apply the policy locally does not fail enrollment. It is recorded as a
            // "pending" sync status instead.
            try
            {
                workerSync = await ApplySharedComputePolicyAsync(policy);
            }
            catch
            {
                workerSync = new JsonObject { ["status"] = "pending", ["reason_code"] = "shared_compute_local_sync_pending" };
            }
            lock (sessionLock)
            {
                session["shared_compute_worker_sync"] = workerSync.DeepClone();
                SaveSessionUnsafe();
            }
            // The local sync outcome is attached as core_sync only when the cloud envelope has a
            // "data" object. The reply keeps the cloud's success status code.
            if (envelope["data"] is JsonObject data) data["core_sync"] = workerSync.DeepClone();
            var output = Encoding.UTF8.GetBytes(envelope.ToJsonString());
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = output.Length;
            await context.Response.OutputStream.WriteAsync(output);
            context.Response.Close();
        }
        catch (Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// A policy without "enabled" counts as disabled. Then resource inspection and bundle checks
    /// are skipped, and empty objects are passed along, but the worker connect call still runs with
    /// the skill-derived capabilities.
    /// </summary>
    private async Task<JsonObject> ApplySharedComputePolicyAsync(JsonObject policy)
    {
        var enterprise = SessionString("enterprise_code");
        var instanceCode = SessionObject("binding")?["instance"]?["instance_code"]?.GetValue<string>() ?? "";
        var skills = CachedWorkerSkills();
        var enabled = policy["enabled"]?.GetValue<bool>() ?? false;
        var resources = enabled ? await InspectSharedComputeResourcesAsync() : new JsonObject();
        var bundleCapabilities = enabled ? InspectSharedComputeRuntimeBundle(resources, policy) : new JsonArray();
        return await AdapterWorkerConnectAsync(enterprise, instanceCode, WorkerCapabilitiesFromSkills(skills), enabled, resources, bundleCapabilities, policy);
    }

    /// <summary>
    /// The skills cached in the session under core_sync.skills.skills come first and are cloned
    /// while the lock is held. Otherwise skill_workspace.json is read, first its "skills" and then
    /// "raw.skills", with an empty array as the last fallback.
    /// </summary>
    private JsonArray CachedWorkerSkills()
    {
        lock (sessionLock)
        {
            if (session["core_sync"]?["skills"]?["skills"] is JsonArray skills) return skills.DeepClone() as JsonArray ?? new JsonArray();
        }
        var storage = ReadCoreRuntimeJsonObject("data", "skill_workspace.json");
        return (storage?["skills"] as JsonArray ?? storage?["raw"]?["skills"] as JsonArray)?.DeepClone() as JsonArray ?? new JsonArray();
    }

    /// <summary>
    /// Returns an empty list when the catalog is missing or its schema string does not match
    /// exactly. Otherwise each catalog capability is filtered, and the survivors are reported as
    /// fully ready.
    /// </summary>
    private JsonArray InspectSharedComputeRuntimeBundle(JsonObject resources, JsonObject policy)
    {
        var capabilities = new JsonArray();
        var catalog = LoadSharedComputeRuntimeBundle();
        if (catalog == null || !string.Equals(NodeString(catalog["schema"]), "wincrabshell.shared_compute_runtime_bundle.v1", StringComparison.Ordinal)) return capabilities;
        var hardware = catalog["hardware"] as JsonObject;
        var requiredVendor = NodeString(hardware?["gpu_vendor"]);
        var actualVendor = NodeString(resources["gpu_vendor"]);
        // The vendor check applies only when the catalog names a vendor, and it ignores case.
        if (requiredVendor.Length > 0 && !string.Equals(requiredVendor, actualVendor, StringComparison.OrdinalIgnoreCase)) return capabilities;
        // A value that fails to parse leaves 0. So a missing minimum disables the memory check,
        // while a missing actual memory fails any positive minimum. For example, minimum
        // "8000000000" against actual "6000000000" yields no capabilities.
        long.TryParse(NodeString(hardware?["minimum_gpu_memory_bytes"]), out var minimumMemory);
        long.TryParse(NodeString(resources["gpu_memory_total_bytes"]), out var actualMemory);
        if (minimumMemory > 0 && actualMemory < minimumMemory) return capabilities;
        // An empty accepted set means every task type is allowed.
        var acceptedTypes = (policy["accept_task_types"] as JsonArray ?? new JsonArray()).Select(NodeString).Where(value => value.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var acceptFace = JsonBool(policy["accept_face"]);
        var acceptVoice = JsonBool(policy["accept_voiceprint"]);
        var acceptHuman = JsonBool(policy["accept_digital_human"]);
        var root = Path.GetFullPath(AppContext.BaseDirectory);
        foreach (var skill in (catalog["capabilities"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var taskTypes = (skill["task_types"] as JsonArray ?? new JsonArray()).Select(NodeString).Where(value => value.Length > 0).ToArray();
            // A skill is skipped only when both lists are non-empty and share no type. For
            // example, accepted {"asr"} and skill types ["tts"] skip the skill, while a skill with
            // no task types always passes.
            if (acceptedTypes.Count > 0 && taskTypes.Length > 0 && !taskTypes.Any(acceptedTypes.Contains)) continue;
            // Each requires_* flag blocks the skill only when the matching accept_* policy flag is
            // false.
            if ((JsonBool(skill["requires_face"]) && !acceptFace) || (JsonBool(skill["requires_voiceprint"]) && !acceptVoice) || (JsonBool(skill["requires_digital_human"]) && !acceptHuman)) continue;
            var relativePath = NodeString(skill["skill_path"]).Replace('/', Path.DirectorySeparatorChar);
            string skillPath;
            // A path that GetFullPath rejects skips this capability instead of aborting the loop.
            try { skillPath = Path.GetFullPath(Path.Combine(root, relativePath)); }
            catch { continue; }
            // The resolved skill file must lie under the application base directory and exist. A
            // path using ".." to leave that directory is skipped.
            if (!skillPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(skillPath)) continue;
            // Every listed dependency must be ready. A capability with no dependencies passes,
            // since All on an empty sequence is true.
            if (!((skill["dependencies"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().All(IsLocalDependencyReady))) continue;
            // model_ref is the catalog's bundle_id, shared by every capability that passes the
            // filters.
            capabilities.Add(new JsonObject
            {
                ["capability_code"] = NodeString(skill["capability_code"]),
                ["adapter_ref"] = NodeString(skill["adapter_ref"]),
                ["skill_code"] = NodeString(skill["skill_code"]),
                ["skill_version"] = NodeString(skill["skill_version"]),
                ["model_ref"] = NodeString(catalog["bundle_id"]),
                ["runtime_ready"] = true,
                ["model_ready"] = true,
                ["dependencies_ready"] = true,
                ["last_checked_at"] = DateTime.UtcNow.ToString("O")
            });
        }
        return capabilities;
    }
}
