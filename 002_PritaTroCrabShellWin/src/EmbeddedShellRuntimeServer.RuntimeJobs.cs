/*
 * Serves the local listener's routes for runtime jobs, audit history and diagnostic events, and
 * talks to a socket peer and an HTTP core endpoint for scheduling and dispatch. Each route handler
 * first checks the session's "logged_in" flag, then reads the query or JSON body, calls the cloud
 * API or the socket, and writes a JSON reply, turning any exception into a 502 error reply.
 * RuntimeJobsArrayAsync is the shared job source: it asks the socket for active jobs, keeps those
 * owned by the session's enterprise and user, removes duplicates, fills in missing id fields and
 * attaches local output. FindRuntimeJobAsync searches that list, and the rerun and control
 * handlers depend on it, so they only see jobs that passed its filters.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PritaTro.CrabShellWin;

sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Looks in payload.workflow.workflow_id, then payload.job_id, then the fallback. A missing or
    /// non-object payload or workflow is replaced by an empty object, so lookups yield nothing
    /// instead of throwing. For example, {"payload":{"job_id":"j1"}} with fallback "x" resolves to
    /// "j1".
    /// </summary>
    private static string WorkflowIdentity(JsonObject envelope, string fallback)
    {
        var payload = envelope["payload"] as JsonObject ?? new JsonObject();
        var workflow = payload["workflow"] as JsonObject ?? new JsonObject();
        return FirstNonEmpty(NodeString(workflow["workflow_id"]), NodeString(payload["job_id"]), fallback);
    }

    /// <summary>
    /// Uses payload.task_name when present; otherwise it uses the fallback.
    /// </summary>
    private static string WorkflowName(JsonObject envelope, string fallback)
    {
        var payload = envelope["payload"] as JsonObject ?? new JsonObject();
        return FirstNonEmpty(NodeString(payload["task_name"]), fallback);
    }

    /// <summary>
    /// All four fields are checked before anything is sent, so a blank cron fails locally without
    /// any socket traffic. The payload is deep-cloned because a System.Text.Json node can have only
    /// one parent; attaching the caller's object directly would throw and would also tie it to the
    /// request.
    /// </summary>
    private async Task<JsonObject> SocketScheduleUpsertAsync(JsonObject payload)
    {
        var jobID = NodeString(payload["job_id"]);
        var taskName = NodeString(payload["task_name"]);
        var taskType = NodeString(payload["task_type"]);
        var cron = NodeString(payload["cron"]);
        if (string.IsNullOrWhiteSpace(jobID) || string.IsNullOrWhiteSpace(taskName) || string.IsNullOrWhiteSpace(taskType) || string.IsNullOrWhiteSpace(cron))
        {
            throw new InvalidOperationException("job_id_task_name_task_type_cron_required");
        }
        var frame = await SendSocketJsonAsync(LegacyResponsePacketType, new JsonObject{
            ["cmd"]="schedule_upsert",
            ["payload"]=payload.DeepClone()
        }, TimeSpan.FromSeconds(30));
        // The reply counts as valid only when cmd is exactly "schedule_upsert_ack" and status is
        // "accepted" or "success". Any other reply becomes an exception.
        var cmd = frame["cmd"]?.GetValue<string>() ?? "";
        if(cmd != "schedule_upsert_ack")
        {
            throw new InvalidOperationException("unexpected_schedule_upsert_cmd:"+frame["cmd"]?.GetValue<string>());
        }
        var status = frame["status"]?.GetValue<string>() ?? "";
        if(status != "accepted" && status != "success")
        {
            // For the error text, error_message is tried first, then message, then the fixed code.
            throw new InvalidOperationException(FirstNonEmpty(NodeString(frame["error_message"]), NodeString(frame["message"]), "schedule_upsert_failed"));
        }
        return frame;
    }

    /// <summary>
    /// Passes the request through to the cloud audit list for the bound instance. The limit
    /// defaults to "12" and is escaped but not checked. When the session has no binding, an empty
    /// instance_code is still sent.
    /// </summary>
    private async Task HistoryAsync(HttpListenerContext context)
    {
        if(!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var limit = context.Request.QueryString["limit"] ?? "12";
            var instance = SessionObject("binding")?["instance"]?["instance_code"]?.GetValue<string>() ?? "";
            var data = await CloudGetEnvelopeAsync("/api/v1/desktop/runtime/audit?instance_code="+Uri.EscapeDataString(instance)+"&limit="+Uri.EscapeDataString(limit), SessionString("session_token"));
            // The items are cloned so the reply does not take nodes from the cloud envelope. A
            // missing list becomes an empty array.
            await JsonOkAsync(context.Response, new JsonObject{["items"]=data?["items"]?.DeepClone() ?? new JsonArray()});
        }
        catch(Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ex.Message);
        }
    }

    private async Task RuntimeJobsAsync(HttpListenerContext context)
    {
        if(!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            // The limit defaults to "20" when the query does not give one.
            var jobs = await RuntimeJobsArrayAsync(context.Request.QueryString["limit"] ?? "20");
            await JsonOkAsync(context.Response, new JsonObject{["items"]=jobs});
        }
        catch(Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    private async Task RuntimeSnapshotAsync(HttpListenerContext context)
    {
        if(!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var jobs = await RuntimeJobsArrayAsync(context.Request.QueryString["limit"] ?? "20");
            // Returns the same job list as RuntimeJobsAsync, shaped by BuildRuntimeSnapshot
            // instead of being wrapped in "items".
            await JsonOkAsync(context.Response, BuildRuntimeSnapshot(jobs));
        }
        catch(Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Values in the body take priority over session values for enterprise and instance. event_code
    /// is checked before instance_code, so a body missing both gets "event_code_required". The
    /// reply echoes the exact request sent to the cloud next to the stored event.
    /// </summary>
    private async Task DiagnosticEventCreateAsync(HttpListenerContext context)
    {
        if(!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            var enterpriseCode = FirstNonEmpty(TrimOrDefault(input["enterprise_code"]), SessionString("enterprise_code"));
            var instanceCode = FirstNonEmpty(TrimOrDefault(input["instance_code"]), CurrentInstanceCode());
            var eventCode = TrimOrDefault(input["event_code"]);
            if(eventCode.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "event_code_required");
                return;
            }
            if(instanceCode.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "instance_code_required");
                return;
            }
            // If the payload is an array or a plain value, the "as JsonObject" cast fails and an
            // empty object is used instead.
            var payload = input["payload"]?.DeepClone() as JsonObject ?? new JsonObject();
            // reported_by is set only when absent, so a value supplied by the caller is kept.
            if(!payload.ContainsKey("reported_by")) payload["reported_by"]="CrabShellWin.exe";
            var request = new JsonObject{
                ["enterprise_code"]=enterpriseCode,
                ["instance_code"]=instanceCode,
                ["source"]=FirstNonEmpty(TrimOrDefault(input["source"]), "crabshell"),
                ["severity"]=FirstNonEmpty(TrimOrDefault(input["severity"]), "info"),
                ["category"]=FirstNonEmpty(TrimOrDefault(input["category"]), "runtime"),
                ["event_code"]=eventCode,
                ["message"]=TrimOrDefault(input["message"]),
                ["payload"]=payload,
                ["occurred_at"]=FirstNonEmpty(TrimOrDefault(input["occurred_at"]), DateTimeOffset.UtcNow.ToString("O"))
            };
            var data = await CloudPostFlexibleEnvelopeAsync("/api/v1/desktop/diagnostics/events", SessionString("session_token"), request);
            await JsonOkAsync(context.Response, new JsonObject{
                ["schema"]="wincrabshell.diagnostic_event.v1",
                ["operation"]="diagnostic_event_report",
                ["event"]=data?.DeepClone() ?? new JsonObject(),
                ["cloud_request"]=request
            });
        }
        catch(Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Builds the admin diagnostics query from the session's enterprise, the requested or current
    /// instance and a limit that defaults to "50". Severity, category and event_code filters are
    /// added only when they are not blank, so an empty parameter does not narrow the results.
    /// </summary>
    private async Task DiagnosticEventsAsync(HttpListenerContext context)
    {
        if(!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var query = context.Request.QueryString;
            var instanceCode = FirstNonEmpty(query["instance_code"] ?? "", CurrentInstanceCode());
            if(instanceCode.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "instance_code_required");
                return;
            }
            var path = "/api/v1/admin/diagnostics/events?enterprise_code="+Uri.EscapeDataString(SessionString("enterprise_code"))
                +"&instance_code="+Uri.EscapeDataString(instanceCode)
                +"&limit="+Uri.EscapeDataString(query["limit"] ?? "50");
            if(!string.IsNullOrWhiteSpace(query["severity"])) path += "&severity="+Uri.EscapeDataString(query["severity"]);
            if(!string.IsNullOrWhiteSpace(query["category"])) path += "&category="+Uri.EscapeDataString(query["category"]);
            if(!string.IsNullOrWhiteSpace(query["event_code"])) path += "&event_code="+Uri.EscapeDataString(query["event_code"]);
            var data = await CloudGetEnvelopeAsync(path, SessionString("session_token"));
            await JsonOkAsync(context.Response, new JsonObject{
                ["schema"]="wincrabshell.diagnostic_events.v1",
                ["items"]=data?["items"]?.DeepClone() ?? new JsonArray(),
                ["total"]=data?["total"]?.DeepClone() ?? 0,
                ["summary"]=data?["summary"]?.DeepClone() ?? new JsonObject()
            });
        }
        catch(Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Replays a job's stored request as a fresh dispatch. The job has to be found through
    /// FindRuntimeJobAsync, so a job dropped by the active or ownership filters gets
    /// "runtime_job_not_found" even if it exists elsewhere.
    /// </summary>
    private async Task RuntimeJobRerunAsync(HttpListenerContext context)
    {
        if(!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            var id = TrimOrDefault(input["id"]);
            if(id.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "runtime_job_id_required");
                return;
            }
            var job = await FindRuntimeJobAsync(id);
            if(job is null)
            {
                await JsonErrorAsync(context.Response, 502, "runtime_job_not_found");
                return;
            }
            // The original request is read from the job's "raw" field, as received from the socket
            // peer. RuntimeJobsArrayAsync does not create this field.
            var request = JsonObjectField(job["raw"], "request");
            if(request is null)
            {
                await JsonErrorAsync(context.Response, 502, "runtime_job_request_missing");
                return;
            }
            // The tool is taken from tool_name, then the request's skill_code, then the job's
            // skill_code. The executor, domain and task use the defaults below when both the
            // request and the job leave them out.
            var toolName = FirstNonEmpty(NodeString(request["tool_name"]), NodeString(request["skill_code"]), NodeString(job["skill_code"]));
            if(toolName.Length == 0)
            {
                await JsonErrorAsync(context.Response, 502, "runtime_job_tool_missing");
                return;
            }
            var dispatch = BuildDispatch(
                toolName,
                FirstNonEmpty(NodeString(request["executor_type"]), NodeString(job["execution_type"]), "local_skill"),
                FirstNonEmpty(NodeString(request["domain_code"]), NodeString(job["domain"]), "desktop.local"),
                FirstNonEmpty(NodeString(request["task_code"]), toolName),
                JsonObjectField(request["arguments"]) ?? new JsonObject());
            // The feature check uses the resolved dispatch values rather than the raw input. When
            // it fails, the handler returns without writing anything more itself.
            if(!await RequireFeatureAsync(context, FeatureForInvoke(NodeString(dispatch["executor_type"]), NodeString(dispatch["tool_name"]), NodeString(dispatch["domain_code"])))) return;
            var result = await SocketRunDispatchAsync(dispatch);
            RecordRuntimeAuditAsync(dispatch, result, false);
            await JsonOkAsync(context.Response, result);
        }
        catch(Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Sends a control command for an existing job over the socket and returns the peer's reply
    /// unchanged. The action is normalized before validation, so an action value that normalizes to
    /// empty is reported as "runtime_control_action_required". The id is checked first.
    /// </summary>
    private async Task RuntimeJobControlAsync(HttpListenerContext context)
    {
        if(!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            var id = TrimOrDefault(input["id"]);
            var action = NormalizeRuntimeControlAction(TrimOrDefault(input["action"]));
            if(id.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "runtime_job_id_required");
                return;
            }
            if(action.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "runtime_control_action_required");
                return;
            }
            var job = await FindRuntimeJobAsync(id);
            if(job is null)
            {
                await JsonErrorAsync(context.Response, 502, "runtime_job_not_found");
                return;
            }
            var inputData = JsonObjectField(input["input"]) ?? new JsonObject();
            var text = TrimOrDefault(input["text"]);
            // Non-empty text overwrites any text and source keys in the supplied input object.
            if(text.Length > 0)
            {
                inputData["text"]=text;
                inputData["source"]="crabshell_runtime_jobs";
            }
            // session_id and job_id fall back to the job's id. wf_id tries workflow_id, then
            // job_id, then session_id, so it is non-empty whenever the job has any id.
            var sessionID = FirstNonEmpty(NodeString(job["session_id"]), NodeString(job["id"]));
            var jobID = FirstNonEmpty(NodeString(job["job_id"]), NodeString(job["id"]));
            var payload = new JsonObject{
                ["cmd"]="runtime_control",
                ["session_id"]=sessionID,
                ["job_id"]=jobID,
                ["workflow_id"]=NodeString(job["workflow_id"]),
                ["wf_id"]=FirstNonEmpty(NodeString(job["workflow_id"]), jobID, sessionID),
                ["skill_code"]=NodeString(job["skill_code"]),
                ["runtime_type"]=NodeString(job["type"]),
                ["action"]=action,
                ["reason"]=FirstNonEmpty(NodeString(input["reason"]), "user_runtime_job_control"),
                ["input_data"]=inputData
            };
            var result = await SendSocketJsonAsync(LegacyResponsePacketType, payload, TimeSpan.FromSeconds(10));
            await JsonOkAsync(context.Response, result);
        }
        catch(Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Asks the socket peer for active jobs with a 5-second timeout. Each entry is cloned before it
    /// is edited, so the socket snapshot is not changed.
    /// </summary>
    private async Task<JsonArray> RuntimeJobsArrayAsync(string limit)
    {
        var jobs = new JsonArray();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var snapshot = await SendSocketJsonAsync(LegacyResponsePacketType, new JsonObject{
            ["cmd"]="query_active_jobs",
            ["enterprise_code"]=SessionString("enterprise_code"),
            ["user_id"]=SessionString("user_id")
        }, TimeSpan.FromSeconds(5));
        var activeJobs = (snapshot["payload"] as JsonObject)?["jobs"] as JsonArray ?? new JsonArray();
        foreach(var node in activeJobs)
        {
            if(node is not JsonObject source) continue;
            var job = source.DeepClone() as JsonObject ?? new JsonObject();
            if(!RuntimeJobOwnedByCurrentSession(job)) continue;
            // Ownership is checked before status. Both checks must pass before an entry can take
            // an id in the dedupe set.
            if(!IsActiveRuntimeStatus(NodeString(job["status"]))) continue;
            var id = FirstNonEmpty(NodeString(job["id"]), NodeString(job["session_id"]), NodeString(job["job_id"]));
            // An entry with no id is skipped. The dedupe ignores case, so "ABC" after "abc" is
            // dropped and the first entry wins.
            if(id.Length == 0 || !seen.Add(id)) continue;
            // Normalizes the entry. For example, {"session_id":"S1"} with no other fields becomes
            // id "S1", job_id "S1", type "skill" and title "S1".
            job["id"]=id;
            job["session_id"]=FirstNonEmpty(NodeString(job["session_id"]), id);
            job["job_id"]=FirstNonEmpty(NodeString(job["job_id"]), id);
            job["type"]=FirstNonEmpty(NodeString(job["type"]), NodeString(job["runtime_type"]), "skill");
            job["title"]=FirstNonEmpty(NodeString(job["title"]), NodeString(job["skill_code"]), id);
            AttachLocalRuntimeOutput(job);
            jobs.Add(job);
        }
        return jobs;
    }

    /// <summary>
    /// Posts the dispatch as JSON to the configured core URL with any trailing slash removed. The
    /// X-Crab-Token header is added only when the environment variable is not blank. One
    /// cancellation token with the given timeout covers both the send and the body read.
    /// </summary>
    private async Task<JsonObject> AdapterRunDispatchAsync(JsonObject dispatch, TimeSpan timeout)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            new Uri(options.CrabCoreUrl.TrimEnd('/') + "/pritatro/v1/skills/invoke"));
        request.Headers.ConnectionClose=true;
        var desktopToken=Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
        if(!string.IsNullOrWhiteSpace(desktopToken))
        {
            request.Headers.TryAddWithoutValidation("X-Crab-Token", desktopToken.Trim());
        }
        request.Content=new StringContent(dispatch.ToJsonString(), Encoding.UTF8, "application/json");
        using var cancellation=new CancellationTokenSource(timeout);
        using var response=await adapterHttp.SendAsync(request, cancellation.Token);
        var raw=await response.Content.ReadAsStringAsync(cancellation.Token);
        // A body that is not JSON makes JsonNode.Parse throw a JsonException before the status
        // check, so an HTML error page surfaces as a parse error rather than
        // "crabcore_dispatch_bad_status".
        var envelope=JsonNode.Parse(raw) as JsonObject;
        if(!response.IsSuccessStatusCode || envelope is null)
        {
            var message=NodeString(envelope?["msg"]).Trim();
            throw new InvalidOperationException(
                message.Length>0 ? message : $"crabcore_dispatch_bad_status:{(int)response.StatusCode}");
        }
        // A successful HTTP reply must carry an object in "data". Its status must be success,
        // accepted, waiting or running, compared without regard to case; any other status throws,
        // with the envelope's msg taking priority in the text.
        var result=envelope["data"] as JsonObject
            ?? throw new InvalidOperationException("core_workflow_result_missing");
        if(!string.Equals(NodeString(result["status"]), "success", StringComparison.OrdinalIgnoreCase) &&
           !string.Equals(NodeString(result["status"]), "accepted", StringComparison.OrdinalIgnoreCase) &&
           !string.Equals(NodeString(result["status"]), "waiting", StringComparison.OrdinalIgnoreCase) &&
           !string.Equals(NodeString(result["status"]), "running", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(FirstNonEmpty(NodeString(envelope["msg"]), NodeString(result["message"]), "core_workflow_failed"));
        }
        return result;
    }

    /// <summary>
    /// Enterprise and user are read from the job itself first and from its request otherwise. Both
    /// must be non-empty and match the session exactly, including case, so a job without an
    /// enterprise_code is always rejected.
    /// </summary>
    private bool RuntimeJobOwnedByCurrentSession(JsonObject job)
    {
        var request = job["request"] as JsonObject;
        var enterprise = FirstNonEmpty(NodeString(job["enterprise_code"]), NodeString(request?["enterprise_code"]));
        var user = FirstNonEmpty(NodeString(job["user_id"]), NodeString(request?["user_id"]));
        return enterprise.Length>0 && user.Length>0 &&
            string.Equals(enterprise, SessionString("enterprise_code"), StringComparison.Ordinal) &&
            string.Equals(user, SessionString("user_id"), StringComparison.Ordinal);
    }

    /// <summary>
    /// Only jobs with that one skill code get output attached. The id here prefers job_id, then
    /// session_id, then id. Characters other than letters, digits, '-', '_' and '.' become '_', so
    /// "a/b:c" maps to the folder "a_b_c" and the id cannot add path separators.
    /// </summary>
    private static void AttachLocalRuntimeOutput(JsonObject job)
    {
        var skillCode = NodeString(job["skill_code"]);
        var id = FirstNonEmpty(NodeString(job["job_id"]), NodeString(job["session_id"]), NodeString(job["id"]));
        if(!StringEqualsAny(skillCode, "wechat_group_radar") || id.Length==0) return;
        var safeId=new string(id.Select(ch=>char.IsLetterOrDigit(ch) || ch=='-' || ch=='_' || ch=='.' ? ch : '_').ToArray());
        var path=Path.Combine(AppContext.BaseDirectory, "data", "skill_runtime", "outputs", "wechat_group_radar", safeId, "messages.jsonl");
        job["output_path"]=path;
        var latestRecords=new JsonArray();
        // When there is no file, output_path is still set and the job reports 0 records with an
        // empty list.
        if(!File.Exists(path))
        {
            job["record_count"]=0;
            job["latest_records"]=latestRecords;
            return;
        }
        // Errors while reading are stored in output_error instead of being thrown, so a file that
        // cannot be read does not remove the job from the list.
        try
        {
            // Sharing ReadWrite and Delete lets the process writing the file keep appending to it,
            // or remove it, while it is being read here.
            using var stream=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 256 KiB (262144 bytes) is read. For a 300 KiB file the stream starts
            // 262144 bytes before the end, and the first split line is dropped because it probably
            // begins partway through a record.
            var truncated=stream.Length>256*1024;
            if(truncated) stream.Seek(-256*1024, SeekOrigin.End);
            using var reader=new StreamReader(stream, Encoding.UTF8, true);
            var text=reader.ReadToEnd();
            var lines=text.Split(new[]{"\r\n","\n"}, StringSplitOptions.RemoveEmptyEntries);
            var start=truncated && lines.Length>0 ? 1 : 0;
            var records=new List<JsonObject>();
            for(var index=start;index<lines.Length;index++)
            {
                // Lines that do not parse, or that are not JSON objects, are skipped silently.
                // record_count therefore counts only parsed objects inside the window read, not
                // the whole file.
                try { if(JsonNode.Parse(lines[index]) is JsonObject record) records.Add(record); } catch {}
            }
            // Keeps the last 20 records. With 35 parsed records, 15 are skipped and records 16 to
            // 35 are copied.
            foreach(var record in records.Skip(Math.Max(0,records.Count-20))) latestRecords.Add(record.DeepClone());
            job["record_count"]=records.Count;
            job["latest_records"]=latestRecords;
            // The job's message becomes the newest record's content. It is left as it was if that
            // content is empty.
            if(latestRecords.Count>0 && latestRecords[latestRecords.Count-1] is JsonObject latest)
            {
                job["message"]=FirstNonEmpty(NodeString(latest["content"]), NodeString(job["message"]));
            }
        }
        catch(Exception ex) { job["output_error"]=ex.Message; }
    }

    /// <summary>
    /// Runs a fresh socket query on each call and returns the first job whose id, session_id or
    /// job_id matches. The rerun and control handlers each make one such query before acting.
    /// </summary>
    private async Task<JsonObject?> FindRuntimeJobAsync(string id)
    {
        var jobs=await RuntimeJobsArrayAsync("100");
        foreach(var item in jobs)
        {
            if(item is not JsonObject job) continue;
            if(StringEqualsAny(id,NodeString(job["id"]),NodeString(job["session_id"]),NodeString(job["job_id"]))) return job;
        }
        return null;
    }
}
