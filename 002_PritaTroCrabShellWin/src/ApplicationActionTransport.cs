/*
 * Validates the JSON messages exchanged for application actions and launches, and throws
 * InvalidOperationException with a fixed code at the first rule broken. OwnedArtifact checks that
 * an artifact reference points into a given instance and owner. Request wraps an outgoing action,
 * and Result checks the reply against that request. LaunchDraft, PrepareArguments and BindPrepare
 * pull out a launch draft, take prepare arguments from a compilation result and stamp them with
 * workflow, instance and request identity. Every returned object is a deep clone, so callers can
 * change it without touching the inputs.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin
{
    internal static class ApplicationActionTransport
    {
        internal static void OwnedArtifact(JsonObject input, string instanceCode, string ownerKey)
        {
            if (input.Count != 2 || input["artifact_ref"] == null || input["upload_request_id"] == null || string.IsNullOrWhiteSpace(ApplicationUIAssets.Text(input["upload_request_id"]))) throw new System.InvalidOperationException("artifact_upload_arguments_invalid");
            System.Uri artifact;
            if (!System.Uri.TryCreate(ApplicationUIAssets.Text(input["artifact_ref"]), System.UriKind.Absolute, out artifact) || artifact.Scheme != "artifact" || artifact.Host != "desktop" || artifact.Query.Length != 0 || artifact.Fragment.Length != 0) throw new System.InvalidOperationException("desktop_artifact_ref_invalid");
            // The path is split before it is unescaped, so an escaped slash stays inside its
            // segment: /inst/users/u%2F1 gives four parts with u/1 as the owner, and that must
            // equal ownerKey exactly.
            var parts = artifact.AbsolutePath.Trim('/').Split('/').Select(System.Uri.UnescapeDataString).ToArray();
            // An empty ownerKey is refused even when the matching path segment is also empty.
            if (parts.Length != 4 || parts[0] != instanceCode || parts[1] != "users" || parts[2] != ownerKey || ownerKey.Length == 0) throw new System.InvalidOperationException("desktop_artifact_owner_mismatch");
        }
        /// <summary>
        /// Accepts only the four listed keys, with the three identity strings non-blank and
        /// arguments an object. Because extra keys are refused, the schema and
        /// desktop_instance_code added to the copy can never overwrite caller data.
        /// </summary>
        internal static JsonObject Request(JsonObject input, string instanceCode)
        {
            var fields = new[] { "application_id", "request_id", "operation", "arguments" };
            if (input.Count != fields.Length || input.Any(p => !fields.Contains(p.Key)) || input["arguments"] is not JsonObject) throw new System.InvalidOperationException("application_action_arguments_invalid");
            foreach (var key in fields.Where(f => f != "arguments")) if (string.IsNullOrWhiteSpace(ApplicationUIAssets.Text(input[key]))) throw new System.InvalidOperationException("application_action_identity_invalid");
            if (string.IsNullOrWhiteSpace(instanceCode)) throw new System.InvalidOperationException("desktop_instance_required");
            var result = input.DeepClone().AsObject();
            result["schema"] = "wincrabshell.application_action_request.v1";
            result["desktop_instance_code"] = instanceCode;
            return result;
        }
        /// <summary>
        /// Checks a reply against the object Request built: the result schema, a non-blank
        /// operation_version and the same application_id, request_id and operation.
        /// </summary>
        internal static JsonObject Result(JsonObject request, JsonObject result)
        {
            if (ApplicationUIAssets.Text(result["schema"]) != "wincrabshell.application_action_result.v1" || string.IsNullOrWhiteSpace(ApplicationUIAssets.Text(result["operation_version"]))) throw new System.InvalidOperationException("application_action_result_invalid");
            foreach (var key in new[] { "application_id", "request_id", "operation" }) if (ApplicationUIAssets.Text(request[key]) != ApplicationUIAssets.Text(result[key])) throw new System.InvalidOperationException("application_action_result_identity_invalid");
            // Exactly one outcome is allowed, so a reply with both an object result and a
            // non-blank failure_code, or with neither, is rejected.
            var hasResult = result["result"] is JsonObject; var hasFailure = !string.IsNullOrWhiteSpace(ApplicationUIAssets.Text(result["failure_code"])); if (hasResult == hasFailure) throw new System.InvalidOperationException("application_action_result_invalid");
            return result.DeepClone().AsObject();
        }
    }
    internal static class ApplicationLaunchCompilation
    {
        /// <summary>
        /// Requires exactly the five listed keys, an object draft and the other four non-blank, but
        /// returns only a copy of draft; the identity keys are checked here and not carried
        /// forward.
        /// </summary>
        internal static JsonObject LaunchDraft(JsonObject input)
        {
            var allowed = new[] { "application_id", "workflow_id", "draft", "draft_correlation_key", "submission_attempt_key" };
            if (input.Count != allowed.Length || input.Any(field => !allowed.Contains(field.Key))) throw new System.InvalidOperationException("application_launch_arguments_invalid");
            if (input["draft"] is not JsonObject draft) throw new System.InvalidOperationException("application_launch_draft_invalid");
            foreach (var key in allowed.Where(field => field != "draft")) if (string.IsNullOrWhiteSpace(ApplicationUIAssets.Text(input[key]))) throw new System.InvalidOperationException("application_launch_identity_required");
            return draft.DeepClone().AsObject();
        }
        internal static JsonObject PrepareArguments(JsonObject request, JsonObject result)
        {
            if (ApplicationUIAssets.Text(result["schema"]) != "wincrabshell.application_launch_compilation.v1") throw new System.InvalidOperationException("application_launch_compilation_identity_invalid");
            // Each of the four identity strings in the compilation result must equal the same key
            // in request, compared ordinally.
            foreach (var key in new[] { "application_id", "workflow_id", "request_id", "submission_id" }) if (ApplicationUIAssets.Text(result[key]) != ApplicationUIAssets.Text(request[key])) throw new System.InvalidOperationException("application_launch_compilation_identity_invalid");
            if (result["prepare_arguments"] is not JsonObject prepare || prepare.Count == 0) throw new System.InvalidOperationException("application_launch_prepare_arguments_required");
            // Keys that carry identity or credentials must not come from the compilation. They
            // include the three that BindPrepare sets, so any object returned here passes
            // BindPrepare's own check.
            foreach (var key in new[] { "prepare_request_id", "workflow_id", "desktop_instance_code", "application_id", "start_request_id", "prepare_id", "start_credential", "session_token", "enterprise_code", "user_id" }) if (prepare.ContainsKey(key)) throw new System.InvalidOperationException("application_launch_prepare_authority_override");
            return prepare.DeepClone().AsObject();
        }
        /// <summary>
        /// Copies arguments and adds the three authority keys itself, refusing input that already
        /// has any of them; for submissionKey abc the request id becomes prepare-abc.
        /// </summary>
        internal static JsonObject BindPrepare(JsonObject arguments, string workflowID, string instanceCode, string submissionKey)
        {
            var result = arguments.DeepClone().AsObject();
            foreach (var key in new[] { "prepare_request_id", "workflow_id", "desktop_instance_code" }) if (result.ContainsKey(key)) throw new System.InvalidOperationException("application_launch_prepare_authority_override");
            result["prepare_request_id"] = "prepare-" + submissionKey; result["workflow_id"] = workflowID; result["desktop_instance_code"] = instanceCode;
            return result;
        }
    }
}
