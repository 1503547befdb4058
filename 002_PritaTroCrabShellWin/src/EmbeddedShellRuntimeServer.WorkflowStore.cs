/*
 * Serves the local HTTP endpoints for workflow control, published workflows, saved templates and a
 * single working draft, and keeps the last three as JSON files under the runtime state directory.
 * Every handler first checks the session's logged_in flag, then reads the JSON body, and turns any
 * exception into a 502 JSON error; an HttpMethodException becomes a 405 instead. Control requests
 * go to the core over the socket, and enable or disable is then copied to the cloud and followed
 * by a workflow refresh. Published workflows and templates are stored as arrays with the newest
 * record first, and a new record replaces any record with the same id. The draft is one object
 * whose version number goes up by one on each save.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Builds a runtime_control command from the request body and sends it to the core. The
    /// workflow id is required, and the action must be one of eight allowed values; for enable and
    /// disable the new status is also pushed to the cloud.
    /// </summary>
    private async Task WorkflowControlAsync(HttpListenerContext context)
    {
        // A caller who is not logged in gets the same 502 error shape as a failed call, with the
        // code session_required instead of an exception message.
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        // When the workflow feature check returns false, the handler stops here and writes nothing
        // more itself.
        if (!await RequireFeatureAsync(context, "workflow")) return;
        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            // The order of the keys decides which id wins: a body of {"wf_id":"a","id":"b"} gives
            // "a", and if all four keys are empty the id is empty and rejected below.
            var id = FirstNonEmpty(NodeString(input["workflow_id"]), NodeString(input["wf_id"]), NodeString(input["job_id"]), NodeString(input["id"]));
            // A missing action means cancel. The value is normalized before the allow-list check,
            // so only the normalized form has to match.
            var action = NormalizeRuntimeControlAction(FirstNonEmpty(NodeString(input["action"]), "cancel"));
            if (id.Length == 0) throw new InvalidOperationException("workflow_control_id_required");
            // Both throws are caught at the bottom of the method, so a missing id or an unknown
            // action reaches the client as a 502 carrying this message.
            if (action is not "cancel" and not "enable" and not "disable" and not "delete" and not "approve" and not "reject" and not "submit_input" and not "finish") throw new InvalidOperationException("unsupported_workflow_control_action:" + action);
            // The same id is sent as both workflow_id and wf_id, and it also stands in for
            // session_id and job_id when the body gives none.
            var payload = new JsonObject
            {
                ["cmd"] = "runtime_control",
                ["session_id"] = FirstNonEmpty(NodeString(input["session_id"]), id),
                ["job_id"] = FirstNonEmpty(NodeString(input["job_id"]), id),
                ["workflow_id"] = id,
                ["wf_id"] = id,
                ["runtime_type"] = "workflow",
                ["action"] = action,
                ["reason"] = FirstNonEmpty(NodeString(input["reason"]), "user_workflow_control")
            };
            // The input object is cloned because a JsonNode can belong to only one parent, so it
            // cannot be attached to the payload while it still belongs to the request body.
            if (input["input"] is JsonObject inputData) payload["input_data"] = inputData.DeepClone();
            // The core call must return before the cloud is touched. If it throws, no cloud status
            // change or refresh is attempted.
            var result = await SendSocketJsonAsync(LegacyResponsePacketType, payload, TimeSpan.FromSeconds(10));
            JsonObject? cloudStatus = null;
            JsonObject? refreshResult = null;
            // Only enable and disable are mirrored to the cloud, as "active" and "disabled". If
            // that cloud call throws, the core has already taken the action, yet the client still
            // gets a 502.
            if (action is "disable" or "enable")
            {
                cloudStatus = await SetWorkflowStatusInCrabCloudAsync(id, action == "disable" ? "disabled" : "active");
                refreshResult = await SocketRefreshWorkflowsAsync();
            }
            // For actions other than enable and disable, cloud_status and refresh_result are
            // written as JSON null.
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.workflow_control_result.v1",
                ["operation"] = "workflow_control",
                ["action"] = action,
                ["workflow_id"] = id,
                ["core_result"] = result.DeepClone(),
                ["cloud_status"] = cloudStatus?.DeepClone(),
                ["refresh_result"] = refreshResult?.DeepClone()
            });
        }
        catch (Exception ex) { await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)); }
    }

    /// <summary>
    /// Returns the stored published list exactly as it is read from the file on each request.
    /// Unlike workflow control, this handler does no feature check.
    /// </summary>
    private async Task PublishedWorkflowsAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try { await JsonOkAsync(context.Response, new JsonObject { ["items"] = LoadPublishedWorkflows().DeepClone() }); }
        catch (Exception ex) { await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)); }
    }

    /// <summary>
    /// Deletes a published workflow in three steps: first in the cloud, then in the local file,
    /// then with a socket refresh. If the cloud delete throws, the local file is left as it was.
    /// </summary>
    private async Task PublishedWorkflowDeleteAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            // The key order differs from workflow control: id comes first here, and wf_id is not
            // read at all.
            var id = FirstNonEmpty(NodeString(input["id"]), NodeString(input["workflow_id"]), NodeString(input["job_id"]));
            if (id.Length == 0) throw new InvalidOperationException("published_workflow_id_required");
            var cloudDelete = await DeleteWorkflowFromCrabCloudAsync(id);
            // removed is false when no stored record matched the id, but the cloud delete and the
            // refresh have already run by then.
            var removed = RemoveWorkflowRecord(PublishedWorkflowsPath(), id, published: true);
            var refreshResult = await SocketRefreshWorkflowsAsync();
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["id"] = id,
                ["removed"] = removed,
                ["cloud_delete"] = cloudDelete.DeepClone(),
                ["refresh_result"] = refreshResult.DeepClone(),
                ["items"] = LoadPublishedWorkflows().DeepClone()
            });
        }
        catch (Exception ex) { await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)); }
    }

    /// <summary>
    /// GET returns the saved templates. POST saves one template and returns it together with the
    /// updated list, and any other method gets a 405.
    /// </summary>
    private async Task WorkflowTemplatesAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                await JsonOkAsync(context.Response, new JsonObject { ["items"] = LoadWorkflowTemplates().DeepClone() });
                return;
            }
            if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase)) throw new HttpMethodException("method_not_allowed");
            var input = await ReadJsonObjectAsync(context.Request);
            // The body may hold the workflow under "envelope" or be the workflow itself; either
            // way it is normalized to a cmd plus payload shape.
            var envelope = NormalizeWorkflowEnvelope(input["envelope"] as JsonObject ?? input);
            // An explicit "name" in the body overrides the name taken from the envelope. An empty
            // result is passed on, and SaveWorkflowTemplate then falls back further.
            var name = FirstNonEmpty(NodeString(input["name"]), WorkflowName(envelope, ""));
            var record = SaveWorkflowTemplate(name, envelope);
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.workflow_template_result.v1",
                ["saved"] = record.DeepClone(),
                ["items"] = LoadWorkflowTemplates().DeepClone()
            });
        }
        catch (HttpMethodException ex) { await JsonErrorAsync(context.Response, 405, ex.Message); }
        catch (Exception ex) { await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)); }
    }

    /// <summary>
    /// Removes a template by the first non-empty value of id, template_id, workflow_id or job_id,
    /// and then returns the remaining list.
    /// </summary>
    private async Task WorkflowTemplateDeleteAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            var id = FirstNonEmpty(NodeString(input["id"]), NodeString(input["template_id"]), NodeString(input["workflow_id"]), NodeString(input["job_id"]));
            if (id.Length == 0) throw new InvalidOperationException("workflow_template_id_required");
            // Templates are matched on template_id, then id, as WorkflowRecordID does with
            // published set to false.
            var removed = RemoveWorkflowRecord(WorkflowTemplatesPath(), id, published: false);
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["id"] = id,
                ["removed"] = removed,
                ["items"] = LoadWorkflowTemplates().DeepClone()
            });
        }
        catch (Exception ex) { await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)); }
    }

    /// <summary>
    /// Works on the single stored draft. GET reads it, DELETE removes its file, POST replaces it,
    /// and any other method gets a 405.
    /// </summary>
    private async Task WorkflowDraftAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        try
        {
            if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                var currentDraft = LoadWorkflowDraft();
                // When no draft object is read, has_draft is false and draft is an empty object
                // rather than null.
                await JsonOkAsync(context.Response, new JsonObject
                {
                    ["schema"] = "wincrabshell.workflow_draft.v1",
                    ["has_draft"] = currentDraft != null,
                    ["draft"] = currentDraft?.DeepClone() ?? new JsonObject()
                });
                return;
            }
            if (context.Request.HttpMethod.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
            {
                // removed is false when there was no draft file to delete. has_draft is reported
                // as false in both cases.
                var removed = ClearWorkflowDraft();
                await JsonOkAsync(context.Response, new JsonObject
                {
                    ["schema"] = "wincrabshell.workflow_draft.v1",
                    ["removed"] = removed,
                    ["has_draft"] = false
                });
                return;
            }
            if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase)) throw new HttpMethodException("method_not_allowed");
            var input = await ReadJsonObjectAsync(context.Request);
            var envelope = NormalizeWorkflowEnvelope(input["envelope"] as JsonObject ?? input);
            // The source text is accepted in either snake_case or camelCase and defaults to
            // whatever FirstNonEmpty returns when both are missing.
            var sourceText = FirstNonEmpty(NodeString(input["source_text"]), NodeString(input["sourceText"]));
            var savedDraft = SaveWorkflowDraft(envelope, sourceText);
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.workflow_draft.v1",
                ["has_draft"] = true,
                ["draft"] = savedDraft.DeepClone()
            });
        }
        catch (HttpMethodException ex) { await JsonErrorAsync(context.Response, 405, ex.Message); }
        catch (Exception ex) { await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex)); }
    }

    /// <summary>
    /// Turns two body shapes into {cmd, payload}. With a "payload" object, an explicit cmd is kept
    /// or else inferred from the payload. Without one, the whole body becomes the payload and cmd
    /// is always inferred, so a top-level "cmd" in that shape only ends up inside the payload.
    /// </summary>
    private JsonObject NormalizeWorkflowEnvelope(JsonObject input)
    {
        if (input["payload"] is JsonObject payload)
        {
            return new JsonObject { ["cmd"] = FirstNonEmpty(NodeString(input["cmd"]), InferWorkflowPublishCommand(payload)), ["payload"] = payload.DeepClone() };
        }
        return new JsonObject { ["cmd"] = InferWorkflowPublishCommand(input), ["payload"] = input.DeepClone() };
    }

    /// <summary>
    /// Only schedule_upsert and workflow_run can be sent on. Schedule payloads are reshaped for the
    /// core, and run payloads are cloned unchanged; any other cmd throws with its name in the
    /// message.
    /// </summary>
    private JsonObject BuildWorkflowTransportEnvelope(JsonObject envelope)
    {
        // A missing payload becomes an empty object, and that infers schedule_upsert.
        var payloadSource = envelope["payload"] as JsonObject ?? new JsonObject();
        var cmd = FirstNonEmpty(NodeString(envelope["cmd"]), InferWorkflowPublishCommand(payloadSource));
        if (cmd == "schedule_upsert")
        {
            return new JsonObject
            {
                ["cmd"] = "schedule_upsert",
                ["payload"] = NormalizeSchedulePayloadForCore(payloadSource)
            };
        }
        if (cmd == "workflow_run")
        {
            return new JsonObject
            {
                ["cmd"] = "workflow_run",
                ["payload"] = payloadSource.DeepClone()
            };
        }
        throw new InvalidOperationException("unsupported_workflow_publish_cmd:" + cmd);
    }

    /// <summary>
    /// Returns workflow_run only when trigger_type is "manual" and task_type is not
    /// "skill_pipeline", ignoring case. So manual with skill_pipeline, or a missing trigger_type,
    /// gives schedule_upsert.
    /// </summary>
    private static string InferWorkflowPublishCommand(JsonObject payload)
    {
        var triggerType = NodeString(payload["trigger_type"]);
        var taskType = NodeString(payload["task_type"]);
        if (string.Equals(triggerType, "manual", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(taskType, "skill_pipeline", StringComparison.OrdinalIgnoreCase))
        {
            return "workflow_run";
        }
        return "schedule_upsert";
    }

    /// <summary>
    /// Flattens a publish payload into the run request the socket expects. The id is taken from
    /// workflow.workflow_id, then payload workflow_id, then job_id, and the name from task_name,
    /// then workflow_name, then that id.
    /// </summary>
    private async Task<JsonObject> SocketRunWorkflowPayloadAsync(JsonObject payload)
    {
        var workflow = payload["workflow"] as JsonObject ?? new JsonObject();
        var workflowID = FirstNonEmpty(NodeString(workflow["workflow_id"]), NodeString(payload["workflow_id"]), NodeString(payload["job_id"]));
        // When the workflow has no tasks, an empty array is sent, so the run request always
        // carries a tasks field.
        var tasks = workflow["tasks"]?.DeepClone() ?? new JsonArray();
        var workflowPayload = new JsonObject
        {
            ["workflow_id"] = workflowID,
            ["job_id"] = FirstNonEmpty(NodeString(payload["job_id"]), workflowID),
            ["workflow_name"] = FirstNonEmpty(NodeString(payload["task_name"]), NodeString(payload["workflow_name"]), workflowID),
            ["tasks"] = tasks,
            ["parameters"] = payload["parameters"]?.DeepClone() ?? new JsonObject()
        };
        return await SocketRunWorkflowAsync(workflowPayload);
    }

    /// <summary>
    /// Writes a summary record of a published workflow, with the full envelope inside it, to the
    /// front of the published list, and returns the record.
    /// </summary>
    private JsonObject SavePublishedWorkflow(JsonObject envelope, JsonObject transport, JsonObject coreResult)
    {
        var publishedPayload = envelope["payload"] as JsonObject ?? new JsonObject();
        var workflow = publishedPayload["workflow"] as JsonObject ?? new JsonObject();
        var workflowID = FirstNonEmpty(NodeString(workflow["workflow_id"]), NodeString(publishedPayload["workflow_id"]), NodeString(publishedPayload["job_id"]));
        var jobID = FirstNonEmpty(NodeString(publishedPayload["job_id"]), workflowID);
        // When the payload holds neither a workflow id nor a job id, the record id becomes
        // "workflow_" followed by the current Unix time in milliseconds, so every such save adds a
        // new entry.
        var id = FirstNonEmpty(workflowID, jobID, "workflow_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var record = new JsonObject
        {
            ["id"] = id,
            ["workflow_id"] = workflowID,
            ["job_id"] = jobID,
            ["name"] = FirstNonEmpty(NodeString(publishedPayload["task_name"]), NodeString(publishedPayload["workflow_name"]), id),
            ["trigger_type"] = FirstNonEmpty(NodeString(publishedPayload["trigger_type"]), NodeString(publishedPayload["task_type"]), "manual"),
            ["step_count"] = (workflow["tasks"] as JsonArray)?.Count ?? 0,
            ["cmd"] = NodeString(envelope["cmd"]),
            ["transport_cmd"] = NodeString(transport["cmd"]),
            ["published_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["core_status"] = FirstNonEmpty(NodeString(coreResult["status"]), "accepted"),
            ["envelope"] = envelope.DeepClone()
        };
        var items = LoadPublishedWorkflows();
        var next = new JsonArray { record.DeepClone() };
        foreach (var item in items)
        {
            if (item is not JsonObject itemObject) continue;
            // A duplicate is found only by the stored "id" field, compared without regard to case.
            // Entries that are not objects are dropped from the rewritten file.
            if (string.Equals(NodeString(itemObject["id"]), id, StringComparison.OrdinalIgnoreCase)) continue;
            next.Add(itemObject.DeepClone());
        }
        WriteJsonArrayFile(PublishedWorkflowsPath(), next);
        return record;
    }

    /// <summary>
    /// Registers the workflow in the cloud under the session's user. Both the user id and the
    /// workflow id must be present, and the operation string is sent as workflow_model.
    /// </summary>
    private async Task<JsonObject> PublishWorkflowToCrabCloudAsync(JsonObject envelope, string operation)
    {
        var userID = SessionString("user_id");
        if (string.IsNullOrWhiteSpace(userID)) throw new InvalidOperationException("workflow_publish_user_required");
        var payload = envelope["payload"] as JsonObject ?? new JsonObject();
        var workflow = payload["workflow"] as JsonObject ?? new JsonObject();
        var workflowID = FirstNonEmpty(NodeString(workflow["workflow_id"]), NodeString(payload["workflow_id"]), NodeString(payload["job_id"]));
        if (string.IsNullOrWhiteSpace(workflowID)) throw new InvalidOperationException("workflow_publish_id_required");
        var jobID = FirstNonEmpty(NodeString(payload["job_id"]), workflowID);
        var workflowName = FirstNonEmpty(NodeString(payload["task_name"]), NodeString(payload["workflow_name"]), workflowID);
        var request = new JsonObject
        {
            ["user_id"] = userID,
            ["home_id"] = "",
            ["ref_key"] = workflowID,
            ["workflow_id"] = workflowID,
            ["job_id"] = jobID,
            ["workflow_name"] = workflowName,
            ["task_type"] = FirstNonEmpty(NodeString(payload["task_type"]), "desktop.workflow"),
            ["workflow_model"] = operation,
            ["control_action"] = "run",
            ["cron"] = NodeString(payload["cron"]),
            ["status"] = "active",
            ["definition"] = envelope.DeepClone()
        };
        // A null reply from the cloud helper is treated as a failure and throws, so callers always
        // get an object.
        return await CloudPostFlexibleEnvelopeAsync("/api/v1/admin/workflows", SessionString("session_token"), request) ?? throw new InvalidOperationException("workflow_cloud_publish_empty_response");
    }

    /// <summary>
    /// Trims the id, rejects an empty one, and escapes it for use as a query string value before
    /// sending the cloud delete.
    /// </summary>
    private async Task<JsonObject> DeleteWorkflowFromCrabCloudAsync(string workflowID)
    {
        workflowID = workflowID.Trim();
        if (workflowID.Length == 0) throw new InvalidOperationException("workflow_delete_id_required");
        var path = "/api/v1/admin/workflows?workflow_id=" + Uri.EscapeDataString(workflowID);
        return await CloudDeleteFlexibleEnvelopeAsync(path, SessionString("session_token")) ?? throw new InvalidOperationException("workflow_cloud_delete_empty_response");
    }

    /// <summary>
    /// Both the id and the status are trimmed and must be non-empty. The user id goes in the
    /// request without being checked first.
    /// </summary>
    private async Task<JsonObject> SetWorkflowStatusInCrabCloudAsync(string workflowID, string status)
    {
        workflowID = workflowID.Trim();
        status = status.Trim();
        if (workflowID.Length == 0) throw new InvalidOperationException("workflow_status_id_required");
        if (status.Length == 0) throw new InvalidOperationException("workflow_status_required");
        var request = new JsonObject
        {
            ["user_id"] = SessionString("user_id"),
            ["workflow_id"] = workflowID,
            ["status"] = status
        };
        return await CloudPostFlexibleEnvelopeAsync("/api/v1/admin/workflows/status", SessionString("session_token"), request) ?? throw new InvalidOperationException("workflow_cloud_status_empty_response");
    }

    /// <summary>
    /// Adds a template to the front of the list and drops any older template with the same id,
    /// compared without regard to case. Without an id in the envelope, the id becomes "template_"
    /// followed by the current Unix time in milliseconds.
    /// </summary>
    private JsonObject SaveWorkflowTemplate(string name, JsonObject envelope)
    {
        var id = WorkflowIdentity(envelope, "template_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var record = new JsonObject
        {
            ["template_id"] = id,
            ["id"] = id,
            ["name"] = FirstNonEmpty(name, WorkflowName(envelope, id)),
            ["saved_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["envelope"] = envelope.DeepClone()
        };
        var items = LoadWorkflowTemplates();
        var next = new JsonArray { record.DeepClone() };
        foreach (var item in items)
        {
            if (item is not JsonObject itemObject) continue;
            if (string.Equals(WorkflowRecordID(itemObject, published: false), id, StringComparison.OrdinalIgnoreCase)) continue;
            next.Add(itemObject.DeepClone());
        }
        WriteJsonArrayFile(WorkflowTemplatesPath(), next);
        return record;
    }

    /// <summary>
    /// Rewrites the file without every object that matches the id, duplicates included, and without
    /// any entry that is not an object. The file is rewritten even when nothing matched.
    /// </summary>
    private bool RemoveWorkflowRecord(string path, string id, bool published)
    {
        var items = LoadJsonArrayFile(path);
        var next = new JsonArray();
        var removed = false;
        foreach (var item in items)
        {
            if (item is not JsonObject itemObject) continue;
            if (string.Equals(WorkflowRecordID(itemObject, published), id, StringComparison.OrdinalIgnoreCase))
            {
                removed = true;
                continue;
            }
            next.Add(itemObject.DeepClone());
        }
        WriteJsonArrayFile(path, next);
        return removed;
    }

    private JsonArray LoadPublishedWorkflows() => LoadJsonArrayFile(PublishedWorkflowsPath());
    private JsonArray LoadWorkflowTemplates() => LoadJsonArrayFile(WorkflowTemplatesPath());
    private JsonObject? LoadWorkflowDraft() => ReadJsonObjectFile(WorkflowDraftPath());

    /// <summary>
    /// Replaces the draft file with a new record. The version is the previous version plus one,
    /// starting at 1 when no draft exists, so a stored version 3 becomes 4.
    /// </summary>
    private JsonObject SaveWorkflowDraft(JsonObject envelope, string sourceText)
    {
        var current = LoadWorkflowDraft();
        var nextRecord = new JsonObject
        {
            ["schema"] = "wincrabshell.workflow_draft.v1",
            ["version"] = (current?["version"]?.GetValue<int>() ?? 0) + 1,
            ["workflow_id"] = WorkflowIdentity(envelope, "draft_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            ["workflow_name"] = WorkflowName(envelope, ""),
            ["source_text"] = sourceText,
            ["updated_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["envelope"] = envelope.DeepClone()
        };
        WriteJsonObjectFile(WorkflowDraftPath(), nextRecord);
        return nextRecord;
    }

    /// <summary>
    /// Returns false when the draft file does not exist, and true after deleting it.
    /// </summary>
    private bool ClearWorkflowDraft()
    {
        var path = WorkflowDraftPath();
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>
    /// All three stores sit in options.RuntimeStateDir under fixed file names, and each path is
    /// built again on every call.
    /// </summary>
    private string PublishedWorkflowsPath() => Path.Combine(options.RuntimeStateDir, "published_workflows.json");
    private string WorkflowTemplatesPath() => Path.Combine(options.RuntimeStateDir, "workflow_templates.json");
    private string WorkflowDraftPath() => Path.Combine(options.RuntimeStateDir, "workflow_draft.json");

    /// <summary>
    /// Gives the key used to match a record. Published records use id, then workflow_id, then
    /// job_id; templates use template_id, then id.
    /// </summary>
    private static string WorkflowRecordID(JsonObject record, bool published)
    {
        return published
            ? FirstNonEmpty(NodeString(record["id"]), NodeString(record["workflow_id"]), NodeString(record["job_id"]))
            : FirstNonEmpty(NodeString(record["template_id"]), NodeString(record["id"]));
    }
}
