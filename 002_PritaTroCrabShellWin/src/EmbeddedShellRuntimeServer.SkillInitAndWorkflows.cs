/*
 * Serves the skill and workflow endpoints of the local HTTP listener for the signed-in shell
 * session. Every request handler first checks the session's logged_in flag and a feature gate,
 * then reads the JSON request and forwards work to the cloud, to the local core socket, or to
 * both. Failures inside each handler's try block come back as a 502 JSON error carrying the
 * exception message. Skill mutations post to the cloud first, then run socket commands chosen by
 * operation name, and finally store a fresh core-sync projection in the session under sessionLock.
 * Workflow run, schedule and publish validate or normalize their payloads before any socket
 * command is sent.
 */
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using PritaTro.QuadeLix.Shell;
using PritaTro.BlueCrab.Shell;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Builds a run_skill packet with action init and sends it to the core socket. The HTTP reply
    /// always reports status accepted and contains no core answer, so it only confirms that the
    /// packet was handed to the socket call.
    /// </summary>
    private async Task SkillInitAsync(HttpListenerContext context)
    {
        // The login gate runs before the body is read and answers with a 502 status and
        // session_required.
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        // When the feature gate fails, the handler returns without writing anything further.
        if (!await RequireFeatureAsync(context, "local_skill"))
        {
            return;
        }

        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            // Takes the first non-empty value of skill_code, skill_name and skill_id, so a body
            // that has only skill_name still resolves.
            var skillCode = FirstNonEmpty(NodeString(input["skill_code"]), NodeString(input["skill_name"]), NodeString(input["skill_id"]));
            if (skillCode.Length == 0)
            {
                throw new InvalidOperationException("skill_code_required");
            }
            // A UTC timestamp with seven fractional-second digits, so generated session ids differ
            // between calls made close together.
            var now = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss.fffffff");
            // The default session id is socket_shell_init_, then the skill code, an underscore and
            // the timestamp. The invocation id defaults to that session id plus _inv.
            var sessionId = FirstNonEmpty(NodeString(input["session_id"]), "socket_shell_init_" + skillCode + "_" + now);
            var invocationId = FirstNonEmpty(NodeString(input["invocation_id"]), sessionId + "_inv");
            // Uses parameters, else params, else an empty object. Any caller-supplied action is
            // overwritten with init so it agrees with the envelope.
            var parameters = JsonObjectField(input["parameters"]) ?? JsonObjectField(input["params"]) ?? new JsonObject();
            parameters["action"] = "init";
            // Both key spellings are sent for the skill and for the parameters. Each parameters
            // copy is a separate DeepClone because a System.Text.Json node can belong to only one
            // parent, and attaching the same node twice throws.
            var payload = new JsonObject
            {
                ["protocol_version"] = "core_shell_v1",
                ["domain"] = "runtime",
                ["cmd"] = "run_skill",
                ["action"] = "init",
                ["skill_code"] = skillCode,
                ["skill_name"] = skillCode,
                ["session_id"] = sessionId,
                ["invocation_id"] = invocationId,
                ["params"] = parameters.DeepClone(),
                ["parameters"] = parameters.DeepClone()
            };
            // The send is limited to five seconds. If it throws, the catch below reports the error
            // instead of accepted.
            await SendSocketJsonNoWaitAsync(DefaultPacketType, payload, TimeSpan.FromSeconds(5));
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.skill_init_result.v1",
                ["operation"] = "skill_init",
                ["status"] = "accepted",
                ["skill_code"] = skillCode,
                ["session_id"] = sessionId,
                ["invocation_id"] = invocationId,
                ["core_request"] = payload.DeepClone()
            });
        }
        catch (Exception error)
        {
            // A missing skill code also ends up here, as a 502 with skill_code_required.
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(error));
        }
    }

    /// <summary>
    /// Turns a skill's execute flag on or off through the shared mutation path. A missing
    /// execute_enabled counts as false. A value that is not a JSON boolean makes GetValue throw,
    /// and because the body is read before the shared try block, that exception leaves this method
    /// instead of becoming a 502 here.
    /// </summary>
    private async Task SkillExecuteEnabledAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        if (!await RequireFeatureAsync(context, "local_skill"))
        {
            return;
        }
        var input = await ReadJsonObjectAsync(context.Request);
        // The operation name skill_execute_enabled sends the shared path into its refresh_skills
        // branch.
        await SkillMutationWithCoreSyncAsync(
            context,
            "/api/v1/crab/skills/execute-enabled",
            new JsonObject
            {
                ["enterprise_code"] = SessionString("enterprise_code"),
                ["skill_code"] = TrimOrDefault(input["skill_code"], ""),
                ["execute_enabled"] = input["execute_enabled"]?.GetValue<bool>() ?? false
            },
            "skill_execute_enabled");
    }

    /// <summary>
    /// Posts the mutation to the cloud first, so if the cloud call fails, no socket command runs
    /// and the session is left unchanged. The operation name picks the extra core steps:
    /// skill_acquire installs over the socket and prepares bundled dependencies, while
    /// skill_execute_enabled and skill_uninstall refresh the skill list. After those steps every
    /// operation rebuilds the core-sync projection and checks the skill's runtime readiness.
    /// </summary>
    private async Task SkillMutationWithCoreSyncAsync(HttpListenerContext context, string path, JsonObject payload, string operation)
    {
        try
        {
            var data = await CloudPostFlexibleEnvelopeAsync(path, SessionString("session_token"), payload);
            JsonObject? coreAcquire = null;
            JsonObject? dependencyPrepare = null;
            // The comparison is ordinal, so operation names must match exactly, including case.
            if (string.Equals(operation, "skill_acquire", StringComparison.Ordinal))
            {
                coreAcquire = await SocketAcquireSkillAsync(NodeString(payload["skill_code"]));
                // Dependency preparation runs only after a successful acquire, because
                // SocketAcquireSkillAsync throws on any non-success reply.
                dependencyPrepare = await PrepareBundledRuntimeDependenciesAsync(NodeString(payload["skill_code"]));
            }
            JsonObject? coreRefresh = null;
            if (string.Equals(operation, "skill_execute_enabled", StringComparison.Ordinal) || string.Equals(operation, "skill_uninstall", StringComparison.Ordinal))
            {
                coreRefresh = await SocketRefreshSkillsAsync();
            }
            var sync = await BuildCoreSyncProjectionAsync(true);
            var skillCode = NodeString(payload["skill_code"]);
            // The readiness check runs in cloud mode when the skill resolves to cloud ingress, and
            // in local mode otherwise.
            var dependencyReadiness = await InspectSkillRuntimeReadinessAsync(
                skillCode,
                await ResolveStandaloneSkillCloudIngressAsync(skillCode) ? "cloud" : "local");
            // Storing the sync and saving the session happen together under sessionLock so other
            // readers never see one without the other. The awaits are all finished before this
            // point because C# forbids await inside a lock block.
            lock (sessionLock)
            {
                StoreCoreSyncSuccessUnsafe(sync);
                SaveSessionUnsafe();
            }
            // Steps skipped for this operation show up as JSON null in core_acquire,
            // dependency_prepare and core_refresh.
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.skill_mutation_result.v1",
                ["operation"] = operation,
                ["result"] = data?.DeepClone() ?? new JsonObject(),
                ["core_acquire"] = coreAcquire?.DeepClone(),
                ["dependency_prepare"] = dependencyPrepare?.DeepClone(),
                ["core_refresh"] = coreRefresh?.DeepClone(),
                ["core_sync"] = sync.DeepClone(),
                ["dependency_readiness"] = dependencyReadiness
            });
        }
        catch (Exception error)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(error));
        }
    }

    /// <summary>
    /// Sends acquire_skill with action install and waits up to 30 seconds. It returns the reply
    /// only when cmd is acquire_skill_resp and status is exactly success. Otherwise it throws using
    /// error_message, then message, then acquire_skill_failed as the text.
    /// </summary>
    private async Task<JsonObject> SocketAcquireSkillAsync(string skillCode)
    {
        // A blank code is rejected before any socket traffic. Non-blank codes are trimmed before
        // sending.
        if (string.IsNullOrWhiteSpace(skillCode))
        {
            throw new InvalidOperationException("skill_code_required");
        }
        var response = await SendSocketJsonAsync(LegacyResponsePacketType, new JsonObject
        {
            ["cmd"] = "acquire_skill",
            ["skill_code"] = skillCode.Trim(),
            ["action"] = "install",
            ["msg_id"] = "crabshell-acquire-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss.fffffff")
        }, TimeSpan.FromSeconds(30));
        // A reply without cmd becomes an empty string, so the error text ends right after the
        // colon.
        var cmd = response["cmd"]?.GetValue<string>() ?? "";
        if (!string.Equals(cmd, "acquire_skill_resp", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("unexpected_acquire_skill_cmd:" + cmd);
        }
        var status = response["status"]?.GetValue<string>() ?? "";
        if (!string.Equals(status, "success", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(FirstNonEmpty(NodeString(response["error_message"]), NodeString(response["message"]), "acquire_skill_failed"));
        }
        return response;
    }

    /// <summary>
    /// Asks the core to reload its skill list. It uses the same reply checks as acquire, expecting
    /// refresh_skills_resp and status success within 30 seconds.
    /// </summary>
    private async Task<JsonObject> SocketRefreshSkillsAsync()
    {
        var response = await SendSocketJsonAsync(LegacyResponsePacketType, new JsonObject
        {
            ["cmd"] = "refresh_skills",
            ["msg_id"] = "crabshell-refresh-skills-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss.fffffff")
        }, TimeSpan.FromSeconds(30));
        var cmd = response["cmd"]?.GetValue<string>() ?? "";
        if (!string.Equals(cmd, "refresh_skills_resp", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("unexpected_refresh_skills_cmd:" + cmd);
        }
        var status = response["status"]?.GetValue<string>() ?? "";
        if (!string.Equals(status, "success", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(FirstNonEmpty(NodeString(response["error_message"]), NodeString(response["message"]), "refresh_skills_failed"));
        }
        return response;
    }

    /// <summary>
    /// Asks the core to reload its workflows, expecting refresh_workflows_resp and status success
    /// within 30 seconds. Publishing calls this after the cloud step.
    /// </summary>
    private async Task<JsonObject> SocketRefreshWorkflowsAsync()
    {
        var response = await SendSocketJsonAsync(LegacyResponsePacketType, new JsonObject
        {
            ["cmd"] = "refresh_workflows",
            ["msg_id"] = "crabshell-refresh-workflows-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss.fffffff")
        }, TimeSpan.FromSeconds(30));
        var cmd = response["cmd"]?.GetValue<string>() ?? "";
        if (!string.Equals(cmd, "refresh_workflows_resp", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("unexpected_refresh_workflows_cmd:" + cmd);
        }
        var status = response["status"]?.GetValue<string>() ?? "";
        if (!string.Equals(status, "success", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(FirstNonEmpty(NodeString(response["error_message"]), NodeString(response["message"]), "refresh_workflows_failed"));
        }
        return response;
    }

    /// <summary>
    /// Lists workflows for the session user. The limit query value is passed through as a string,
    /// with 20 when it is absent.
    /// </summary>
    private async Task WorkflowsAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        if (!await RequireFeatureAsync(context, "workflow"))
        {
            return;
        }
        try
        {
            var limit = context.Request.QueryString["limit"] ?? "20";
            var data = await WorkflowCatalogEnvelopeAsync(SessionString("user_id"), limit);
            // A missing source becomes unknown and missing items become an empty array, so the
            // client always receives both fields.
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["sync_source"] = data?["_sync_source"]?.DeepClone() ?? "unknown",
                ["items"] = data?["items"]?.DeepClone() ?? new JsonArray()
            });
        }
        catch (Exception error)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(error));
        }
    }

    /// <summary>
    /// Accepts GET or POST. Any other method throws HttpMethodException before the login check and
    /// outside the try block.
    /// </summary>
    private async Task WorkflowDetailAsync(HttpListenerContext context)
    {
        if (!context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
            !context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpMethodException("method_not_allowed");
        }
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        if (!await RequireFeatureAsync(context, "workflow"))
        {
            return;
        }
        // GET has no body to read, so an empty object makes every lookup below fall through to the
        // query string.
        var input = context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase)
            ? await ReadJsonObjectAsync(context.Request)
            : new JsonObject();
        // A body value takes precedence over the query parameter of the same name. A body value
        // that is not a string makes GetValue throw before the try block.
        var workflowId = FirstNonEmpty(input["workflow_id"]?.GetValue<string>(), context.Request.QueryString["workflow_id"]);
        var jobId = FirstNonEmpty(input["job_id"]?.GetValue<string>(), context.Request.QueryString["job_id"]);
        var workflowName = FirstNonEmpty(input["workflow_name"]?.GetValue<string>(), context.Request.QueryString["workflow_name"]);
        try
        {
            var data = await WorkflowDetailEnvelopeAsync(SessionString("user_id"), workflowId, jobId, workflowName);
            // A null detail result is answered as an empty object rather than an error.
            await JsonOkAsync(context.Response, data ?? new JsonObject());
        }
        catch (Exception error)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(error));
        }
    }

    /// <summary>
    /// Starts a workflow application from a creation draft. It uses launch arguments compiled for
    /// the application when they are available, and otherwise falls back to the legacy creation
    /// input.
    /// </summary>
    private async Task WorkflowRunAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        if (!await RequireFeatureAsync(context, "workflow"))
        {
            return;
        }
        var input = await ReadJsonObjectAsync(context.Request);
        var workflowID = TrimOrDefault(input["workflow_id"], "");
        try
        {
            var applicationID = TrimOrDefault(input["application_id"], "");
            // Both client keys are validated before the identity check, so a bad key is reported
            // ahead of a missing workflow or application id.
            var draftCorrelationKey = RequireOpaqueClientKey(input["draft_correlation_key"], "draft_correlation_key_invalid");
            var submissionAttemptKey = RequireOpaqueClientKey(input["submission_attempt_key"], "submission_attempt_key_invalid");
            if (workflowID.Length == 0 || applicationID.Length == 0)
            {
                throw new InvalidOperationException("workflow_identity_required");
            }
            // The draft must be a JSON object. Any other value, or a missing one, raises
            // video_creation_draft_invalid.
            if (input["creation_draft"] is not JsonObject creationDraft)
            {
                throw new InvalidDataException("video_creation_draft_invalid");
            }
            // A null result selects the legacy path below. With compiled arguments,
            // creationRequest stays empty and is never used.
            var compiledLaunchArguments = await CompileApplicationLaunchAsync(
                applicationID,
                workflowID,
                creationDraft,
                draftCorrelationKey,
                submissionAttemptKey);
            JsonObject creationRequest = new();
            if (compiledLaunchArguments is null)
            {
                // The projection lookup is passed as a method group, so the legacy builder decides
                // when, and whether, to check the session's cached projection.
                creationRequest = LegacyCreationInput.Build(
                    creationDraft,
                    applicationID,
                    draftCorrelationKey,
                    submissionAttemptKey,
                    ExactCreationExperienceProjection);
            }
            // The submission attempt key goes along to the start call together with the launch
            // arguments.
            await JsonOkAsync(context.Response, await StartCompiledApplicationAsync(
                compiledLaunchArguments ?? LegacyCreationInput.BuildPrepareArguments(creationRequest),
                workflowID,
                submissionAttemptKey));
        }
        catch (Exception error)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(error));
        }
    }

    /// <summary>
    /// Accepts a trimmed key of 1 to 192 characters that starts with an ASCII letter or digit. The
    /// remaining characters may be ASCII letters, digits, or any of . _ - : /. For example, a1:b/c
    /// passes, while -abc (bad first character) and a b (space) fail with the given error code.
    /// </summary>
    private static string RequireOpaqueClientKey(JsonNode? value, string errorCode)
    {
        var key = NodeString(value).Trim();
        if (key.Length == 0 || key.Length > 192 || !char.IsAsciiLetterOrDigit(key[0]) || key.Any(ch =>
                !char.IsAsciiLetterOrDigit(ch) &&
                ch is not '.' and not '_' and not '-' and not ':' and not '/'))
        {
            throw new InvalidDataException(errorCode);
        }
        return key;
    }

    /// <summary>
    /// Finds the single creation-experience projection for the application in the cached core sync.
    /// No match raises not_found and more than one raises ambiguous. The match must then carry the
    /// expected schemas and fit the current enterprise, user, desktop instance and session
    /// generation. Its experience must be published and pinned to a revision other than latest, and
    /// its reference must agree with that experience. The copy returned can be changed freely
    /// without touching the cached array.
    /// </summary>
    private JsonObject ExactCreationExperienceProjection(string applicationID)
    {
        var sync = SessionObject("core_sync");
        var applications = sync?["applications"];
        if (applications?["creation_experience_projections"] is not JsonArray array)
        {
            throw new InvalidOperationException("shell_creation_experience_projection_sync_required");
        }
        var matches = array.OfType<JsonObject>()
            .Where(candidate => string.Equals(NodeString(candidate["application_id"]), applicationID, StringComparison.Ordinal))
            .ToArray();
        if (matches.Length == 0)
        {
            throw new InvalidOperationException("shell_creation_experience_projection_not_found");
        }
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("shell_creation_experience_projection_ambiguous");
        }
        var projection = matches[0];
        var experience = projection["experience"] as JsonObject;
        var experienceRef = projection["experience_ref"] as JsonObject;
        // The desktop instance code and session generation come from the session binding and are
        // compared ordinally with the projection's values.
        var desktopInstanceCode = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        var sessionGeneration = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]);
        // Every identity, schema, lifecycle, revision and expiry check reports the same
        // identity_mismatch error. An expires_at value that does not parse, or lies at or before
        // the current UTC time, fails here too.
        if (!string.Equals(NodeString(projection["schema"]), "wincrabshell.shell_creation_experience_projection.v1", StringComparison.Ordinal) ||
            NodeString(projection["projection_id"]).Length == 0 ||
            !string.Equals(NodeString(projection["enterprise_code"]), SessionString("enterprise_code"), StringComparison.Ordinal) ||
            !string.Equals(NodeString(projection["user_id"]), SessionString("user_id"), StringComparison.Ordinal) ||
            !string.Equals(NodeString(projection["desktop_instance_code"]), desktopInstanceCode, StringComparison.Ordinal) ||
            !string.Equals(NodeString(projection["session_generation"]), sessionGeneration, StringComparison.Ordinal) ||
            NodeString(projection["authorization_epoch"]).Length == 0 ||
            experience is null ||
            experienceRef is null ||
            !string.Equals(NodeString(experience["schema"]), "wincrabshell.shell_creation_experience_definition.v1", StringComparison.Ordinal) ||
            !string.Equals(NodeString(experience["application_id"]), applicationID, StringComparison.Ordinal) ||
            NodeString(experience["experience_id"]).Length == 0 ||
            NodeString(experience["revision"]).Length == 0 ||
            string.Equals(NodeString(experience["revision"]), "latest", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NodeString(experience["lifecycle_state"]), "published", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NodeString(experienceRef["schema"]), "wincrabshell.shell_creation_experience_ref.v1", StringComparison.Ordinal) ||
            !string.Equals(NodeString(experienceRef["application_id"]), applicationID, StringComparison.Ordinal) ||
            !string.Equals(NodeString(experienceRef["experience_id"]), NodeString(experience["experience_id"]), StringComparison.Ordinal) ||
            !string.Equals(NodeString(experienceRef["revision"]), NodeString(experience["revision"]), StringComparison.Ordinal) ||
            !string.Equals(NodeString(experienceRef["lifecycle_state"]), NodeString(experience["lifecycle_state"]), StringComparison.Ordinal) ||
            !string.Equals(NodeString(experienceRef["lifecycle_state"]), "published", StringComparison.OrdinalIgnoreCase) ||
            !DateTimeOffset.TryParse(NodeString(projection["expires_at"]), out var expiresAt) ||
            expiresAt <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("shell_creation_experience_projection_identity_mismatch");
        }
        return projection.DeepClone() as JsonObject ??
            throw new InvalidDataException("shell_creation_experience_projection_invalid");
    }

    /// <summary>
    /// Builds a schedule payload and sends it to the core as schedule_upsert. Only object-valued
    /// source, target and parameters are copied. Values of any other type are silently left out.
    /// </summary>
    private async Task WorkflowScheduleAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        if (!await RequireFeatureAsync(context, "workflow"))
        {
            return;
        }
        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            var jobId = TrimOrDefault(input["job_id"], "");
            var source = input["source"] as JsonObject;
            var target = input["target"] as JsonObject;
            // The task type is normalized before the payload is built, using the source to infer a
            // type when the given value is not a known alias.
            var taskType = NormalizeScheduleTaskType(TrimOrDefault(input["task_type"], ""), source);
            var payload = new JsonObject
            {
                ["job_id"] = jobId,
                ["task_name"] = TrimOrDefault(input["task_name"], ""),
                ["task_type"] = taskType,
                ["cron"] = TrimOrDefault(input["cron"], "")
            };
            if (source is not null)
            {
                var normalizedSource = source.DeepClone() as JsonObject ?? new JsonObject();
                // Pipeline sources get default values for missing fields. With job_id daily, a
                // source lacking job_id receives daily_source. With an empty job_id it receives
                // schedule_source, and a missing output_name becomes result.
                if (string.Equals(taskType, "skill_pipeline", StringComparison.Ordinal) && NodeString(normalizedSource["job_id"]).Length == 0)
                {
                    normalizedSource["job_id"] = jobId.Length > 0 ? jobId + "_source" : "schedule_source";
                }
                if (string.Equals(taskType, "skill_pipeline", StringComparison.Ordinal) && NodeString(normalizedSource["output_name"]).Length == 0)
                {
                    normalizedSource["output_name"] = "result";
                }
                payload["source"] = normalizedSource;
            }
            if (target is not null)
            {
                payload["target"] = target.DeepClone();
            }
            if (input["parameters"] is JsonObject parameters)
            {
                payload["parameters"] = parameters.DeepClone();
            }
            var result = await SocketScheduleUpsertAsync(payload);
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.workflow_schedule_result.v1",
                ["operation"] = "schedule_upsert",
                ["core_result"] = result.DeepClone()
            });
        }
        catch (Exception error)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(error));
        }
    }

    /// <summary>
    /// Maps aliases case-insensitively, so Pipeline becomes skill_pipeline and TRIGGER becomes
    /// skill_trigger. Any other value, including an unrecognized one such as cron, is inferred
    /// instead: a source with a non-empty skill_code gives skill_pipeline, and anything else gives
    /// skill_trigger.
    /// </summary>
    private static string NormalizeScheduleTaskType(string taskType, JsonObject? source)
    {
        if (string.Equals(taskType, "skill_pipeline", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(taskType, "pipeline", StringComparison.OrdinalIgnoreCase))
        {
            return "skill_pipeline";
        }
        if (string.Equals(taskType, "skill_trigger", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(taskType, "trigger", StringComparison.OrdinalIgnoreCase))
        {
            return "skill_trigger";
        }
        return source is not null && NodeString(source["skill_code"]).Length > 0 ? "skill_pipeline" : "skill_trigger";
    }

    /// <summary>
    /// Applies the same task-type and pipeline-source defaults to an entire payload and always
    /// writes task_type back. It works on a deep clone, so the payload passed in is left unchanged.
    /// </summary>
    private static JsonObject NormalizeSchedulePayloadForCore(JsonObject payload)
    {
        var normalized = payload.DeepClone() as JsonObject ?? new JsonObject();
        var jobId = NodeString(normalized["job_id"]);
        var source = normalized["source"] as JsonObject;
        var taskType = NormalizeScheduleTaskType(NodeString(normalized["task_type"]), source);
        normalized["task_type"] = taskType;
        if (source is not null)
        {
            var normalizedSource = source.DeepClone() as JsonObject ?? new JsonObject();
            if (string.Equals(taskType, "skill_pipeline", StringComparison.Ordinal) && NodeString(normalizedSource["job_id"]).Length == 0)
            {
                normalizedSource["job_id"] = jobId.Length > 0 ? jobId + "_source" : "schedule_source";
            }
            if (string.Equals(taskType, "skill_pipeline", StringComparison.Ordinal) && NodeString(normalizedSource["output_name"]).Length == 0)
            {
                normalizedSource["output_name"] = "result";
            }
            normalized["source"] = normalizedSource;
        }
        return normalized;
    }

    /// <summary>
    /// Publishes a workflow. The transport envelope's cmd decides the core step: workflow_run runs
    /// the payload and records an audit entry, schedule_upsert upserts a schedule, and anything
    /// else throws before any cloud call. After that the workflow is sent to the cloud, the core
    /// reloads its workflows, and the result is saved locally. This method does not roll back
    /// earlier steps when a later one fails.
    /// </summary>
    private async Task WorkflowPublishAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        if (!await RequireFeatureAsync(context, "workflow"))
        {
            return;
        }
        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            var envelope = NormalizeWorkflowEnvelope(input);
            // A missing or non-object payload becomes an empty object, so later steps always have
            // a payload to use.
            var payload = envelope["payload"] as JsonObject ?? new JsonObject();
            var transport = BuildWorkflowTransportEnvelope(envelope);
            var operation = NodeString(transport["cmd"]);
            JsonObject coreResult;
            if (string.Equals(operation, "workflow_run", StringComparison.Ordinal))
            {
                coreResult = await SocketRunWorkflowPayloadAsync(payload);
                // The audit entry uses the core's task_id and the session's enterprise, user and
                // bound instance, with the run payload cloned in as its arguments.
                await RecordRuntimeAuditAsync(new JsonObject
                {
                    ["protocol_version"] = "pritatro.ai_task_tool_dispatch.v1",
                    ["enterprise_code"] = SessionString("enterprise_code"),
                    ["user_id"] = SessionString("user_id"),
                    ["instance_code"] = SessionObject("binding")?["instance"]?["instance_code"]?.DeepClone(),
                    ["task_id"] = coreResult["task_id"]?.DeepClone(),
                    ["domain_code"] = "desktop.workflow",
                    ["task_code"] = "desktop.workflow.run",
                    ["tool_name"] = "desktop.workflow.run",
                    ["executor_type"] = "workflow",
                    ["arguments"] = payload.DeepClone()
                }, coreResult, true);
            }
            else if (string.Equals(operation, "schedule_upsert", StringComparison.Ordinal))
            {
                // Prefers the transport's payload and falls back to the envelope payload when the
                // transport has none.
                coreResult = await SocketScheduleUpsertAsync(transport["payload"] as JsonObject ?? payload);
            }
            else
            {
                throw new InvalidOperationException("unsupported_workflow_publish_cmd:" + operation);
            }
            // The cloud publish receives the chosen operation name along with the normalized
            // envelope.
            var cloudWorkflow = await PublishWorkflowToCrabCloudAsync(envelope, operation);
            var refreshResult = await SocketRefreshWorkflowsAsync();
            // The envelope, the transport and the core result are all passed in, so the saved
            // record reflects what was actually sent and returned.
            var saved = SavePublishedWorkflow(envelope, transport, coreResult);
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.workflow_publish_result.v1",
                ["operation"] = operation,
                ["saved"] = saved.DeepClone(),
                ["core_result"] = coreResult.DeepClone(),
                ["cloud_workflow"] = cloudWorkflow.DeepClone(),
                ["refresh_result"] = refreshResult.DeepClone()
            });
        }
        catch (Exception error)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(error));
        }
    }
}
