/*
 * Turns a creation draft into a versioned creation request by stamping the identity fields the
 * shell owns, then wraps it for a start action. Build refuses drafts that already carry any of
 * those fields, resolves the authorized projection for the application, and embeds a reference
 * built from that projection.
 */
namespace PritaTro.QuadeLix.Shell;

using System;
using System.IO;
using System.Text.Json.Nodes;

public static class LegacyCreationInput
{
    public static JsonObject Build(
        JsonObject creationDraft,
        string applicationID,
        string draftCorrelationKey,
        string submissionAttemptKey,
        Func<string, JsonObject> resolveAuthorizedProjection)
    {
        // This check runs before the projection is resolved, so a rejected draft never calls the
        // resolver. A single forbidden key is enough to throw.
        foreach (var forbidden in new[] { "schema", "request_id", "submission_id", "application_id", "creation_experience_projection_ref" })
        {
            if (creationDraft.ContainsKey(forbidden))
            {
                throw new InvalidDataException("video_creation_draft_authority_field_forbidden");
            }
        }
        var projection = resolveAuthorizedProjection(applicationID);
        // Works on a copy so the caller's draft stays unchanged. For example, a
        // draftCorrelationKey of d1 and a submissionAttemptKey of s2 give request_id request-d1
        // and submission_id submission-s2.
        var creationRequest = (creationDraft.DeepClone() as JsonObject) ?? throw new InvalidDataException("video_creation_draft_invalid");
        creationRequest["schema"] = "wincrabshell.video_creation_request.v2";
        creationRequest["request_id"] = "request-" + draftCorrelationKey;
        creationRequest["submission_id"] = "submission-" + submissionAttemptKey;
        creationRequest["application_id"] = applicationID;
        creationRequest["creation_experience_projection_ref"] = CreationExperienceProjectionRef(projection);
        return creationRequest;
    }

    public static JsonObject BuildPrepareArguments(JsonObject creationRequest)
    {
        return new JsonObject
        {
            ["creation_request"] = creationRequest,
            ["requested_action"] = "video_creation.start",
        };
    }

    /// <summary>
    /// Only experience_ref is required, and any other missing field is written as a JSON null. Each
    /// value is cloned because a JSON node can belong to only one parent, and attaching the
    /// projection's own nodes would throw.
    /// </summary>
    private static JsonObject CreationExperienceProjectionRef(JsonObject projection)
    {
        var experience = projection["experience_ref"] as JsonObject
            ?? throw new InvalidDataException("shell_creation_experience_projection_invalid");
        return new JsonObject
        {
            ["schema"] = "wincrabshell.shell_creation_experience_projection_ref.v1",
            ["projection_id"] = projection["projection_id"]?.DeepClone(),
            ["enterprise_code"] = projection["enterprise_code"]?.DeepClone(),
            ["user_id"] = projection["user_id"]?.DeepClone(),
            ["desktop_instance_code"] = projection["desktop_instance_code"]?.DeepClone(),
            ["session_generation"] = projection["session_generation"]?.DeepClone(),
            ["authorization_epoch"] = projection["authorization_epoch"]?.DeepClone(),
            ["application_id"] = projection["application_id"]?.DeepClone(),
            ["experience_ref"] = experience.DeepClone(),
            ["expires_at"] = projection["expires_at"]?.DeepClone(),
        };
    }
}
