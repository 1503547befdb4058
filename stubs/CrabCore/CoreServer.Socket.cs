// Stand-in for WinCrabCore.exe: its framed socket (HOSTS.md §4). Frame: AA 1B 1B 1B, big-endian
// uint32 L = 1 + JSON length, packet type byte, UTF-8 JSON. One request per connection; type 95
// is answered on the same connection, types 84 and 128 are one-way and only recorded.
// Every reply ends with a frame the shell treats as final: cmd "<cmd>_resp"/"_ack" with a status,
// run_skill_result with a final status, or workflow_event workflow_finished.
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace CrabCore;

public sealed partial class CoreServer
{
    const int MaxFrameBody = 32 * 1024 * 1024;
    // Guarded by gate, like the state in CoreServer.cs.
    readonly List<JsonObject> received = [];
    readonly List<JsonObject> jobs = [];
    readonly Dictionary<string, JsonObject> schedules = new(StringComparer.Ordinal);
    readonly Dictionary<string, JsonObject> avatars = new(StringComparer.Ordinal);
    readonly Dictionary<string, JsonObject> installedSkills = new(StringComparer.OrdinalIgnoreCase);

    async Task SocketLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await socket.AcceptTcpClientAsync(); }
            catch { if (stop.IsCancellationRequested) return; continue; }
            _ = Task.Run(() => HandleSocketAsync(client));
        }
    }

    async Task HandleSocketAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                var header = await ReadExactlyAsync(stream, 8);
                if (header[0] != 0xAA || header[1] != 0x1B || header[2] != 0x1B || header[3] != 0x1B) return;
                var length = (uint)(header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7]);
                if (length == 0 || length > MaxFrameBody) return;
                var body = await ReadExactlyAsync(stream, (int)length);
                var type = body[0];
                var node = length == 1 ? null : JsonNode.Parse(Encoding.UTF8.GetString(body, 1, body.Length - 1));
                var request = node as JsonObject ?? (node is null ? new JsonObject() : null);
                List<JsonObject> replies;
                if (request is null)
                {
                    replies = [new JsonObject { ["cmd"] = "error", ["status"] = "error", ["error_message"] = "json_object_required" }];
                }
                else if (type is 84 or 128)
                {
                    lock (gate) received.Add(new JsonObject { ["packet_type"] = type, ["received_at"] = Now(), ["frame"] = request });
                    return;
                }
                else
                {
                    lock (gate) replies = Command(request);
                }
                foreach (var reply in replies) await WriteFrameAsync(stream, reply);
            }
            catch (Exception ex) when (ex is not EndOfStreamException)
            {
                try { await WriteFrameAsync(stream, new JsonObject { ["cmd"] = "error", ["status"] = "error", ["error_message"] = ex.Message }); } catch { }
            }
            catch
            {
            }
        }
    }

    static async Task<byte[]> ReadExactlyAsync(Stream stream, int length)
    {
        var buffer = new byte[length];
        for (var offset = 0; offset < length;)
        {
            var read = await stream.ReadAsync(buffer, offset, length - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return buffer;
    }

    static async Task WriteFrameAsync(Stream stream, JsonObject payload)
    {
        var json = Encoding.UTF8.GetBytes(payload.ToJsonString());
        var frame = new byte[9 + json.Length];
        frame[0] = 0xAA; frame[1] = 0x1B; frame[2] = 0x1B; frame[3] = 0x1B;
        var length = (uint)(1 + json.Length);
        frame[4] = (byte)(length >> 24); frame[5] = (byte)(length >> 16); frame[6] = (byte)(length >> 8); frame[7] = (byte)length;
        frame[8] = 95;
        json.CopyTo(frame, 9);
        await stream.WriteAsync(frame, 0, frame.Length);
        await stream.FlushAsync();
    }

    static JsonObject Reply(string cmd, string status, JsonObject? fields = null)
    {
        var reply = new JsonObject { ["cmd"] = cmd, ["status"] = status };
        foreach (var field in fields ?? new JsonObject()) reply[field.Key] = Clone(field.Value);
        return reply;
    }

    List<JsonObject> Command(JsonObject request)
    {
        var cmd = Str(request["cmd"]);
        var payload = request["payload"] as JsonObject ?? new JsonObject();
        switch (cmd)
        {
            case "health":
                return [Reply("health_resp", "success", new JsonObject { ["payload"] = HealthPayload() })];
            case "list_skills":
                return [Reply("list_skills_resp", "success", new JsonObject { ["skills"] = Skills() })];
            case "query_active_jobs":
                var active = OwnedJobs(request).Where(j => Str(j["status"]) is "pending" or "queued" or "running");
                return [Reply("query_active_jobs_resp", "success", new JsonObject { ["payload"] = new JsonObject { ["jobs"] = new JsonArray(active.Select(j => (JsonNode?)j.DeepClone()).ToArray()) } })];
            case "query_skill_job":
                return QuerySkillJob(request);
            case "run_skill":
                return RunSkill(request);
            case "workflow_run":
                return RunWorkflow(payload);
            case "schedule_upsert":
                var jobID = Str(payload["job_id"]);
                if (jobID.Length == 0 || Str(payload["task_name"]).Length == 0 || Str(payload["task_type"]).Length == 0 || Str(payload["cron"]).Length == 0)
                {
                    return [Reply("schedule_upsert_ack", "failed", new JsonObject { ["error_message"] = "job_id_task_name_task_type_cron_required" })];
                }
                var schedule = payload.DeepClone().AsObject();
                schedule["status"] = "active";
                schedule["updated_at"] = Now();
                schedules[jobID] = schedule;
                return [Reply("schedule_upsert_ack", "accepted", new JsonObject { ["job_id"] = jobID, ["payload"] = schedule })];
            case "runtime_control":
                return [RuntimeControl(request)];
            case "acquire_skill":
                var skillCode = Str(request["skill_code"]);
                if (skillCode.Length == 0) return [Reply("acquire_skill_resp", "failed", new JsonObject { ["error_message"] = "skill_code_required" })];
                if (Str(request["action"]) == "uninstall") installedSkills.Remove(skillCode);
                else installedSkills[skillCode] = new JsonObject { ["skill_code"] = skillCode, ["installed"] = true, ["execution_scope"] = "localhost", ["installed_at"] = Now() };
                epoch++;
                return [Reply("acquire_skill_resp", "success", new JsonObject { ["skill_code"] = skillCode, ["action"] = First(Str(request["action"]), "install"), ["msg_id"] = Clone(request["msg_id"]) })];
            case "refresh_skills":
                return [Reply("refresh_skills_resp", "success", new JsonObject { ["msg_id"] = Clone(request["msg_id"]), ["skill_count"] = Skills().Count })];
            case "refresh_workflows":
                return [Reply("refresh_workflows_resp", "success", new JsonObject { ["msg_id"] = Clone(request["msg_id"]), ["schedule_count"] = schedules.Count })];
            case "update_avatar":
                var avatarID = Str(payload["avatar_id"]);
                if (avatarID.Length == 0) return [Reply("update_avatar_resp", "failed", new JsonObject { ["error_message"] = "avatar_id_required" })];
                var avatar = payload.DeepClone().AsObject();
                avatar["updated_at"] = Now();
                avatars[avatarID] = avatar;
                return [AvatarReply("update_avatar_resp")];
            case "list_avatars":
                return [AvatarReply("list_avatars_resp")];
            default:
                return [Reply("error", "error", new JsonObject { ["error_message"] = "unsupported_cmd:" + cmd })];
        }
    }

    JsonObject AvatarReply(string cmd) => Reply(cmd, "success", new JsonObject
    {
        ["avatars"] = new JsonArray(avatars.Values.Select(a => (JsonNode?)a.DeepClone()).ToArray()),
        ["count"] = avatars.Count,
    });

    JsonObject HealthPayload() => new()
    {
        ["status"] = "ok",
        ["service"] = "wincrabcore",
        ["runtime"] = "crabcore_standin",
        ["identity_configured"] = Configured,
        ["supported_tools"] = new JsonArray(Skills().OfType<JsonObject>().Select(s => (JsonNode?)new JsonObject
        {
            ["skill_code"] = Str(s["skill_code"]),
            ["execution_scope"] = First(Str(s["execution_scope"]), "localhost"),
            ["runtime_type"] = Str(s["runtime_type"]),
        }).ToArray()),
    };

    /// <summary>
    /// The skills the core holds: those of its own workspace file (data/skill_workspace_exec.json or
    /// data/skill_workspace.json under the state directory, the files the shell also reads), plus
    /// those installed through acquire_skill.
    /// </summary>
    JsonArray Skills()
    {
        var skills = new JsonArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var skill in (Workspace()?["skills"] as JsonArray ?? []).OfType<JsonObject>().Concat(installedSkills.Values))
        {
            if (seen.Add(Str(skill["skill_code"]))) skills.Add(skill.DeepClone());
        }
        return skills;
    }

    JsonObject? Workspace()
    {
        foreach (var name in new[] { "skill_workspace_exec.json", "skill_workspace.json" })
        {
            var path = Path.Combine(StateDir, "data", name);
            try { if (File.Exists(path)) return JsonNode.Parse(File.ReadAllText(path)) as JsonObject; } catch { }
        }
        return null;
    }

    // The workspace file's epoch wins so that the shell's cached copy of it still matches.
    string AuthorizationEpoch() => First(Str(Workspace()?["authorization"]?["authorization_epoch"]), epoch.ToString());

    IEnumerable<JsonObject> OwnedJobs(JsonObject request)
    {
        var enterpriseCode = Str(request["enterprise_code"]);
        var userID = Str(request["user_id"]);
        return jobs.Where(j => (enterpriseCode.Length == 0 || Str(j["enterprise_code"]) == enterpriseCode) && (userID.Length == 0 || Str(j["user_id"]) == userID));
    }

    JsonObject? FindJob(IEnumerable<JsonObject> candidates, params string[] ids)
    {
        var wanted = ids.Where(id => id.Length > 0).ToArray();
        // The newest run wins when several runs share a job or workflow id.
        return candidates.LastOrDefault(j => wanted.Any(id => id == Str(j["id"]) || id == Str(j["job_id"]) || id == Str(j["session_id"]) || id == Str(j["workflow_id"])));
    }

    JsonObject NewJob(string id, string type, string skillCode, JsonObject request, JsonObject parameters)
    {
        jobs.RemoveAll(j => Str(j["id"]) == id);
        var cloud = Str(request["execution_scope"]) == "crab_cloud";
        var job = new JsonObject
        {
            ["id"] = id, ["job_id"] = id, ["session_id"] = id, ["invocation_id"] = Str(request["invocation_id"]),
            ["type"] = type, ["runtime_type"] = type, ["skill_code"] = skillCode, ["title"] = skillCode, ["status"] = "running",
            ["enterprise_code"] = Str(request["enterprise_code"]), ["user_id"] = Str(request["user_id"]),
            ["message"] = "", ["progress_percent"] = 0, ["progress_sequence"] = 0, ["progress_events"] = new JsonArray(), ["result"] = new JsonObject(),
            ["request"] = new JsonObject { ["python"] = new JsonObject { ["parameters"] = parameters.DeepClone() } },
            // What the shell's rerun reads back (RuntimeJobRerunAsync in EmbeddedShellRuntimeServer.RuntimeJobs.cs).
            ["raw"] = new JsonObject { ["request"] = new JsonObject
            {
                ["tool_name"] = skillCode, ["executor_type"] = cloud ? "cloud_skill" : "local_skill",
                ["domain_code"] = cloud ? "desktop.cloud" : "desktop.local", ["arguments"] = parameters.DeepClone(),
            } },
            ["created_at"] = Now(), ["updated_at"] = Now(),
        };
        jobs.Add(job);
        Progress(job, "running", 0);
        return job;
    }

    static void Progress(JsonObject job, string message, int percent)
    {
        var next = (job["progress_sequence"]?.GetValue<int>() ?? 0) + 1;
        job["progress_sequence"] = next;
        job["progress_percent"] = percent;
        job["message"] = message;
        job["updated_at"] = Now();
        job["progress_events"]!.AsArray().Add(new JsonObject { ["sequence"] = next, ["message"] = message, ["progress_percent"] = percent, ["created_at"] = Now() });
    }

    void Finish(JsonObject job, string status, JsonObject result)
    {
        job["status"] = status;
        job["result"] = result;
        job["finished_at"] = Now();
        job.Remove("paused");
        Progress(job, status, 100);
        var type = Str(job["type"]) == "workflow" ? "workflow_run_finished" : "skill_run_finished";
        PostEvent(type, Str(job["skill_code"]), job.DeepClone().AsObject());
    }

    List<JsonObject> RunSkill(JsonObject request)
    {
        var skillCode = Str(request["skill_code"]);
        if (skillCode.Length == 0) return [Reply("run_skill_result", "failed", new JsonObject { ["error_message"] = "skill_code_required" })];
        var parameters = request["parameters"] as JsonObject ?? new JsonObject();
        var id = First(Str(request["session_id"]), "job-" + (++sequence));
        var job = NewJob(id, "skill", skillCode, request, parameters);
        if (request["background"]?.GetValue<bool>() == true)
        {
            _ = Task.Run(() => RunBackgroundAsync(job));
            return [Reply("run_skill_ack", "accepted", new JsonObject { ["job_id"] = id, ["session_id"] = id, ["payload"] = new JsonObject { ["job_id"] = id, ["status"] = "running" } })];
        }
        var result = new JsonObject
        {
            ["skill_code"] = skillCode, ["session_id"] = id, ["invocation_id"] = Str(request["invocation_id"]),
            ["execution_scope"] = Str(request["execution_scope"]), ["parameters"] = parameters.DeepClone(),
        };
        if (skillCode == "local_proxy_manager" && Str(parameters["action"]) == "prepare_key") PrepareProxyKey(result);
        Finish(job, "success", result);
        return [Reply("run_skill_result", "success", new JsonObject { ["job_id"] = id, ["session_id"] = id, ["payload"] = result.DeepClone() })];
    }

    /// <summary>
    /// local_proxy_manager's prepare_key: a new key pair under data/local_proxy of the state
    /// directory; the result carries the public key text and the private key file as "key".
    /// </summary>
    void PrepareProxyKey(JsonObject result)
    {
        var dir = Path.Combine(StateDir, "data", "local_proxy");
        Directory.CreateDirectory(dir);
        var secret = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var privateKey = Path.Combine(dir, "id_relay_" + secret.Substring(0, 8));
        // The text only has the form of an OpenSSH ed25519 public key. A real key's base64 part
        // holds the key type and a 32-byte key, but here it wraps the UTF-8 of the secret's last
        // 32 hex characters. The private file below holds the 64-character hex secret rather than
        // an SSH private key, so SSH tools cannot load this pair.
        var publicKey = "ssh-ed25519 " + Convert.ToBase64String(Encoding.UTF8.GetBytes(secret.Substring(32))) + " crabcore-standin";
        File.WriteAllText(privateKey, secret + "\n");
        File.WriteAllText(privateKey + ".pub", publicKey + "\n");
        result["public_key"] = publicKey;
        result["key"] = privateKey;
    }

    /// <summary>
    /// A background job stays running for BackgroundJobDuration (paused time does not count), then
    /// finishes with its parameters echoed as the result, unless runtime_control ended it first.
    /// </summary>
    async Task RunBackgroundAsync(JsonObject job)
    {
        var step = TimeSpan.FromMilliseconds(100);
        var elapsed = TimeSpan.Zero;
        while (true)
        {
            await Task.Delay(step);
            lock (gate)
            {
                if (Str(job["status"]) != "running") return;
                if (job["paused"]?.GetValue<bool>() == true) continue;
                elapsed += step;
                if (elapsed < BackgroundJobDuration) continue;
                Finish(job, "success", new JsonObject
                {
                    ["skill_code"] = Str(job["skill_code"]), ["session_id"] = Str(job["id"]), ["parameters"] = Clone(job["request"]?["python"]?["parameters"]),
                });
                return;
            }
        }
    }

    List<JsonObject> QuerySkillJob(JsonObject request)
    {
        var job = FindJob(OwnedJobs(request), Str(request["job_id"]));
        if (job is null) return [Reply("query_skill_job_resp", "failed", new JsonObject { ["error_message"] = "skill_job_not_found" })];
        int.TryParse(Str(request["after_sequence"]), out var after);
        var view = job.DeepClone().AsObject();
        var events = view["progress_events"]!.AsArray().OfType<JsonObject>().Where(e => e["sequence"]!.GetValue<int>() > after).ToArray();
        view["progress_events"] = new JsonArray(events.Select(e => (JsonNode?)e.DeepClone()).ToArray());
        List<JsonObject> frames = [];
        // Progress frames only when asked; their status is never final, so the reader keeps going
        // to the terminal reply.
        if (request["include_streams"]?.GetValue<bool>() == true)
        {
            frames.AddRange(events.Select(e => Reply("skill_runtime_event", "progress", new JsonObject { ["job_id"] = Str(job["id"]), ["payload"] = e.DeepClone() })));
        }
        frames.Add(Reply("query_skill_job_resp", "success", new JsonObject { ["payload"] = new JsonObject { ["job"] = view } }));
        return frames;
    }

    List<JsonObject> RunWorkflow(JsonObject payload)
    {
        var workflow = payload["workflow"] as JsonObject ?? new JsonObject();
        var workflowID = Str(workflow["workflow_id"]);
        var runID = "wfrun-" + (++sequence);
        var jobID = First(Str(payload["job_id"]), workflowID, runID);
        var parameters = payload["parameters"] as JsonObject ?? new JsonObject();
        var job = NewJob(runID, "workflow", First(Str(payload["task_name"]), workflowID), payload, parameters);
        job["job_id"] = jobID;
        job["workflow_id"] = workflowID;
        var receipt = new JsonObject
        {
            ["run_id"] = runID, ["workflow_id"] = workflowID, ["job_id"] = jobID, ["task_name"] = Str(payload["task_name"]),
            ["trigger_type"] = Str(payload["trigger_type"]), ["task_count"] = (workflow["tasks"] as JsonArray)?.Count ?? 0, ["accepted_at"] = Now(),
        };
        var output = receipt.DeepClone().AsObject();
        output["parameters"] = parameters.DeepClone();
        Finish(job, "success", output.DeepClone().AsObject());
        JsonObject Event(string name, JsonObject eventPayload) => new()
        {
            ["cmd"] = "workflow_event", ["event"] = name, ["job_id"] = jobID, ["workflow_id"] = workflowID, ["payload"] = eventPayload,
        };
        return
        [
            Event("workflow_started", new JsonObject { ["run_id"] = runID, ["receipt"] = receipt }),
            Event("task_success", new JsonObject { ["status"] = "success", ["output"] = output }),
            Event("workflow_finished", new JsonObject { ["status"] = "success", ["run_id"] = runID, ["workflow_id"] = workflowID, ["job_id"] = jobID }),
        ];
    }

    /// <summary>
    /// pause/resume/cancel/finish act on a tracked job; enable/disable/delete act on a schedule of
    /// that id; other actions (submit_input, approve, reject) are recorded on the job.
    /// </summary>
    JsonObject RuntimeControl(JsonObject request)
    {
        var action = Str(request["action"]).ToLowerInvariant();
        var ids = new[] { Str(request["job_id"]), Str(request["session_id"]), Str(request["workflow_id"]), Str(request["wf_id"]) };
        var fields = new JsonObject { ["action"] = action, ["job_id"] = Str(request["job_id"]) };
        var job = FindJob(jobs, ids);
        if (job is not null && action is not ("enable" or "disable" or "delete"))
        {
            var running = Str(job["status"]) == "running";
            if (!running && action is "pause" or "resume" or "cancel" or "stop" or "finish")
            {
                fields["error_message"] = "runtime_job_not_active";
                fields["job"] = job.DeepClone();
                return Reply("runtime_control_resp", "failed", fields);
            }
            switch (action)
            {
                case "pause": job["paused"] = true; Progress(job, "paused", job["progress_percent"]?.GetValue<int>() ?? 0); break;
                case "resume": job.Remove("paused"); Progress(job, "resumed", job["progress_percent"]?.GetValue<int>() ?? 0); break;
                case "cancel" or "stop": Finish(job, "cancelled", new JsonObject { ["reason"] = Str(request["reason"]) }); break;
                case "finish": Finish(job, "success", new JsonObject { ["reason"] = Str(request["reason"]), ["input_data"] = Clone(request["input_data"]) }); break;
                default:
                    if (job["controls"] is not JsonArray controls) job["controls"] = controls = new JsonArray();
                    controls.Add(new JsonObject { ["action"] = action, ["input_data"] = Clone(request["input_data"]), ["received_at"] = Now() });
                    break;
            }
            fields["job"] = job.DeepClone();
            return Reply("runtime_control_resp", "success", fields);
        }
        var scheduleID = ids.FirstOrDefault(schedules.ContainsKey);
        if (scheduleID is not null && action is "enable" or "disable" or "delete" or "cancel")
        {
            if (action is "delete" or "cancel") schedules.Remove(scheduleID);
            else schedules[scheduleID]["status"] = action == "enable" ? "active" : "disabled";
            fields["schedule_id"] = scheduleID;
            fields["schedule_status"] = schedules.TryGetValue(scheduleID, out var schedule) ? Str(schedule["status"]) : "deleted";
            return Reply("runtime_control_resp", "success", fields);
        }
        fields["error_message"] = "runtime_target_not_found";
        return Reply("runtime_control_resp", "failed", fields);
    }
}
