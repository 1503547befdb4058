/*
 * Forwards tool dispatches and workflow-run requests to the core over the socket and turns the
 * returned frames into tool-result objects. For local runs, a dispatch first hydrates cloud
 * artifact nodes in its parameters. Two skills also stage inputs on disk and rewrite their
 * parameters to point at the staged copies; after the reply, a matching finalize step copies
 * produced files and rewrites paths in the result. Background dispatches return an acceptance
 * record built from the core's last frame and keep their staged files. Foreground runs delete
 * staged files in a finally block. Workflow runs wrap request fields in a workflow_run command.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// The skill code is tool_name, falling back to task_code through FirstNonEmpty. Staging
    /// happens before the try block, so a staging failure propagates without reaching the cleanup
    /// below.
    /// </summary>
    private async Task<JsonObject> SocketRunDispatchAsync(JsonObject dispatch) {
        var skillCode = FirstNonEmpty(dispatch["tool_name"]?.GetValue<string>(), dispatch["task_code"]?.GetValue<string>());
        var executorType = (dispatch["executor_type"]?.GetValue<string>() ?? "").ToLowerInvariant();
        var domainCode = (dispatch["domain_code"]?.GetValue<string>() ?? "").ToLowerInvariant();
        // The scope is crab_cloud when executor_type is cloud_skill or crab_cloud after
        // lowercasing, or when domain_code contains "cloud"; for example, domain_code
        // "AI.Cloud.Render" becomes "ai.cloud.render" and selects crab_cloud. Anything else,
        // including a missing field, runs as localhost.
        var executionScope = executorType == "cloud_skill" || executorType == "crab_cloud" || domainCode.Contains("cloud") ? "crab_cloud" : "localhost";
        // Without a task_id, a UTC timestamp with seven fractional-second digits forms the id, and
        // the id also seeds session_id and invocation_id.
        var taskID = FirstNonEmpty(dispatch["task_id"]?.GetValue<string>(), "crabshell-socket-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss.fffffff"));
        // The arguments are cloned so the staging steps can rewrite parameters without touching
        // the incoming dispatch; missing or non-object arguments become an empty object.
        var parameters = dispatch["arguments"]?.DeepClone() as JsonObject ?? new JsonObject();
        List<string> stagedUploadPaths = [];
        PresentationDispatchStage? presentationStage = null;
        var background = dispatch["background"]?.GetValue<bool>() ?? false;
        var skillTimeoutSeconds = StandaloneSkillTimeoutSeconds(skillCode, parameters);
        // The socket wait gets 30 seconds beyond the skill's own timeout; a 600-second skill is
        // waited on for 630 seconds.
        var timeout = TimeSpan.FromSeconds(skillTimeoutSeconds + 30);
        if (string.Equals(executionScope, "localhost", StringComparison.OrdinalIgnoreCase)) {
            // Only local runs hydrate cloud artifact nodes, because cloud-scoped runs hand
            // parameters to the core unchanged.
            await HydrateCloudArtifactNodesAsync(parameters, stop.Token);
        }
        if (string.Equals(executionScope, "localhost", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(skillCode, "ecommerce_main_image", StringComparison.OrdinalIgnoreCase)) {
            stagedUploadPaths = await StageImageUploadsAsync(parameters);
        }
        if (string.Equals(executionScope, "localhost", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(skillCode, "presentation_export", StringComparison.OrdinalIgnoreCase)) {
            presentationStage = await StagePresentationDispatchAsync(parameters);
        }
        try {
            // Background requests wait only 15 seconds, long enough for the core's
            // acknowledgement, while foreground requests wait for the full skill timeout.
            // retry_on_restart can be true only for background runs that
            // RetryBackgroundSkillAfterCoreRestart accepts.
            var frames = await SendSocketJsonFramesAsync(LegacyResponsePacketType, new JsonObject {
                ["cmd"] = "run_skill", ["enterprise_code"] = dispatch["enterprise_code"]?.DeepClone(), ["user_id"] = dispatch["user_id"]?.DeepClone(),
                ["skill_code"] = skillCode, ["execution_scope"] = executionScope, ["session_id"] = taskID, ["invocation_id"] = taskID + ".invoke", ["timeout_seconds"] = skillTimeoutSeconds,
                ["execution_type"] = background ? "batch_progressive" : "transient", ["background"] = background,
                ["retry_on_restart"] = background && RetryBackgroundSkillAfterCoreRestart(skillCode), ["max_attempts"] = 2,
                ["parameters"] = parameters }, background ? TimeSpan.FromSeconds(15) : timeout, background);
            // The background reply reports "accepted" with job_id equal to task_id and copies the
            // last received frame as core_ack, or null when no frame arrived.
            if (background) {
                return new JsonObject { ["protocol_version"] = "pritatro.ai_task_tool_result.v1", ["domain_code"] = dispatch["domain_code"]?.DeepClone(), ["task_id"] = taskID, ["job_id"] = taskID, ["task_code"] = dispatch["task_code"]?.DeepClone(), ["tool_name"] = skillCode, ["status"] = "accepted", ["message"] = "任务已进入 CrabCore 后台队列", ["core_ack"] = frames.LastOrDefault()?.DeepClone() };
            }
            // The foreground result starts as "running", and ToolResultFromFrames fills it from
            // the frames before any finalize step edits it.
            var result = ToolResultFromFrames(new JsonObject { ["protocol_version"] = "pritatro.ai_task_tool_result.v1", ["domain_code"] = dispatch["domain_code"]?.DeepClone(), ["task_id"] = taskID, ["task_code"] = dispatch["task_code"]?.DeepClone(), ["tool_name"] = skillCode, ["status"] = "running" }, frames);
            if (presentationStage is not null) {
                // Finalizing copies the staged PDF to the requested path and swaps the staged path
                // in the result for the requested one.
                FinalizePresentationDispatch(presentationStage, result);
            }
            if (string.Equals(executionScope, "localhost", StringComparison.OrdinalIgnoreCase) && string.Equals(skillCode, "ecommerce_main_image", StringComparison.OrdinalIgnoreCase)) {
                // This is the same skill and scope pair that staged uploads, so generated images
                // are copied into the artifact store only for local image runs.
                FinalizeGeneratedImageArtifacts(result);
            }
            return result;
        } finally {
            // Background runs keep staged files because the skill may still be reading them after
            // this method returns.
            if (!background) {
                foreach (var stagedUploadPath in stagedUploadPaths) {
                    // Deletion failures are swallowed so cleanup never replaces the result or the
                    // exception already in flight.
                    try { File.Delete(stagedUploadPath); } catch { }
                }
            }
            if (!background && presentationStage is not null) {
                try { File.Delete(presentationStage.StagedSourcePath); } catch { }
                try { File.Delete(presentationStage.StagedOutputPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Two input forms are accepted. Existing artifact paths are validated in place and return an
    /// empty list, so nothing gets deleted. Base64 data URLs are written to fresh files under the
    /// runtime state directory, and those paths are returned for deletion. Either way, the
    /// parameters end with both list and single-image fields pointing at local files.
    /// </summary>
    private async Task<List<string>> StageImageUploadsAsync(JsonObject parameters) {
        if (parameters["source_image_paths"] is JsonArray artifactRefs && artifactRefs.Count > 0)
        {
            if (artifactRefs.Count > 4) throw new InvalidOperationException("最多支持 4 张参考图片");
            var configuredRuntimeDir = options.CoreRuntimeDir.Trim();
            var runtimeDir = Path.GetFullPath(Path.IsPathFullyQualified(configuredRuntimeDir) ? configuredRuntimeDir : Path.Combine(AppContext.BaseDirectory, configuredRuntimeDir));
            // Appending the separator makes the prefix check match only paths inside the artifacts
            // folder, not a sibling such as "artifacts-old".
            var artifactRoot = Path.GetFullPath(Path.Combine(runtimeDir, "artifacts")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var artifactPaths = new List<string>();
            foreach (var node in artifactRefs) {
                var artifactRef = NodeString(node);
                // Cloud references are downloaded first, and the downloaded path must still pass
                // the same root, existence and extension checks as a local path.
                var path = artifactRef.StartsWith("artifact://cloud/", StringComparison.Ordinal) ? await DownloadCloudArtifactAsync(artifactRef, stop.Token) : Path.GetFullPath(artifactRef);
                var extension = Path.GetExtension(path).ToLowerInvariant();
                // Every reference must lie under the artifact root, exist, and end in .jpg, .jpeg,
                // .png or .webp; one failure rejects the whole request.
                if (!path.StartsWith(artifactRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(path) ||
                    extension is not (".jpg" or ".jpeg" or ".png" or ".webp")) {
                    throw new InvalidOperationException("参考图片 artifact_ref 无效");
                }
                var length = new FileInfo(path).Length;
                if (length is <= 0 or > MaxUploadedImageBytes) throw new InvalidOperationException("每张参考图片必须大于 0 且不超过 15 MB");
                artifactPaths.Add(path);
            }
            // The original entries are replaced with placeholder markers and resolved full paths,
            // and the first path doubles as the single-image field.
            parameters["source_images"] = new JsonArray(artifactPaths.Select(_ => JsonValue.Create("local-artifact")!).ToArray());
            parameters["source_image_paths"] = new JsonArray(artifactPaths.Select(path => JsonValue.Create(path)!).ToArray());
            parameters["source_image"] = "local-artifact";
            parameters["source_image_path"] = artifactPaths[0];
            return [];
        }
        var dataUrls = new List<string>();
        if (parameters["source_images"] is JsonArray sourceImages) {
            foreach (var sourceImage in sourceImages) {
                var value = NodeString(sourceImage);
                if (!string.IsNullOrWhiteSpace(value)) dataUrls.Add(value);
            }
        }
        // The single source_image field is read only when the source_images list is missing or
        // holds only blank entries.
        if (dataUrls.Count == 0) {
            var legacy = NodeString(parameters["source_image"]);
            if (!string.IsNullOrWhiteSpace(legacy)) dataUrls.Add(legacy);
        }
        if (dataUrls.Count == 0) return [];
        if (dataUrls.Count > 4) throw new InvalidOperationException("上传参考图片最多支持 4 张");
        var uploadRoot = Path.Combine(options.RuntimeStateDir, "staged-uploads");
        Directory.CreateDirectory(uploadRoot);
        var paths = new List<string>();
        foreach (var dataUrl in dataUrls) {
            var comma = dataUrl.IndexOf(',');
            // The header before the comma must be longer than five characters and end with
            // ";base64". For "data:image/png;base64,iVBO…", the comma sits at index 21, the media
            // type sliced from index 5 is "image/png", and the extension becomes ".png".
            if (comma <= 5 || !dataUrl[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("上传参考图片不是有效的 Base64 图片");
            var mediaType = dataUrl[5..comma].Split(';', 2)[0].ToLowerInvariant();
            var extension = mediaType switch { "image/jpeg" => ".jpg", "image/png" => ".png", "image/webp" => ".webp", _ => throw new InvalidOperationException("上传参考图片仅支持 JPEG、PNG 或 WebP") };
            byte[] bytes;
            try { bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]); }
            catch (FormatException ex) { throw new InvalidOperationException("上传参考图片的 Base64 数据无效", ex); }
            if (bytes.Length is <= 0 or > MaxUploadedImageBytes) throw new InvalidOperationException("每张参考图片必须大于 0 且不超过 15 MB");
            // Random GUID names keep concurrent uploads from colliding in the shared staging
            // folder.
            var path = Path.Combine(uploadRoot, Guid.NewGuid().ToString("N") + extension);
            await File.WriteAllBytesAsync(path, bytes);
            paths.Add(path);
        }
        parameters["source_images"] = new JsonArray(paths.Select(_ => JsonValue.Create("staged-local-upload")!).ToArray());
        parameters["source_image_paths"] = new JsonArray(paths.Select(path => JsonValue.Create(path)!).ToArray());
        parameters["source_image"] = "staged-local-upload";
        parameters["source_image_path"] = paths[0];
        return paths;
    }

    /// <summary>
    /// Each call gets a new path-to-artifact map, so one generated file referenced several times in
    /// a result is copied once and all references share one artifact_ref.
    /// </summary>
    private void FinalizeGeneratedImageArtifacts(JsonNode? node) {
        FinalizeGeneratedImageArtifacts(node, new Dictionary<string, (string ArtifactRef, string MimeType, long SizeBytes)>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only objects with kind "image" and a fully qualified path are rewritten, and only when the
    /// file exists under the runner's runs folder with an image extension. The walk then recurses
    /// into every property and array element.
    /// </summary>
    private void FinalizeGeneratedImageArtifacts(JsonNode? node, Dictionary<string, (string ArtifactRef, string MimeType, long SizeBytes)> finalized) {
        switch (node) {
            case JsonObject obj: {
                var kind = obj["kind"]?.GetValue<string>() ?? "";
                var sourcePath = obj["path"]?.GetValue<string>() ?? "";
                if (string.Equals(kind, "image", StringComparison.OrdinalIgnoreCase) && Path.IsPathFullyQualified(sourcePath)) {
                    var full = Path.GetFullPath(sourcePath);
                    // The root comes from WINCRABSHELL_ROOT, with a fixed drive path as the
                    // fallback when the variable is unset.
                    var wincrabRoot = (Environment.GetEnvironmentVariable("WINCRABSHELL_ROOT") ?? @"E:\wincrabshell").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    var codexRuns = Path.Combine(wincrabRoot, "workspace", "codex_cli_runner", "runs").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    var extension = Path.GetExtension(full).ToLowerInvariant();
                    if (full.StartsWith(codexRuns, StringComparison.OrdinalIgnoreCase) && File.Exists(full) && new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(extension)) {
                        if (!finalized.TryGetValue(full, out var data)) {
                        // A relative runtime directory resolves against the application base
                        // directory, as in the upload check that later reads these references.
                        var configuredRuntimeDir = options.CoreRuntimeDir.Trim();
                        var runtimeDir = Path.GetFullPath(Path.IsPathFullyQualified(configuredRuntimeDir) ? configuredRuntimeDir : Path.Combine(AppContext.BaseDirectory, configuredRuntimeDir));
                        var artifactDir = Path.Combine(runtimeDir, "artifacts", "generated-images");
                        Directory.CreateDirectory(artifactDir);
                        var destination = Path.Combine(artifactDir, Guid.NewGuid().ToString("N") + extension);
                        // Copying with overwrite off is safe here because every destination name
                        // is a new GUID; the source file stays in place.
                        File.Copy(full, destination, false);
                        // Extensions other than .jpg, .jpeg and .webp map to image/png, which
                        // covers .png, the only other extension the guard admits.
                        var mimeType = extension switch { ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", _ => "image/png" };
                            data = (destination, mimeType, new FileInfo(destination).Length);
                            finalized[full] = data;
                        }
                        // The artifact reference is the local destination path. Inline data-URL
                        // fields are removed so the result carries a file reference instead of
                        // embedded bytes.
                        obj["artifact_ref"] = data.ArtifactRef;
                        obj["content_type"] = data.MimeType;
                        obj["size_bytes"] = data.SizeBytes;
                        obj.Remove("data_url");
                        obj.Remove("image_data_url");
                    }
                }
                // The properties are snapshotted before recursion, so nested rewrites cannot
                // disturb the enumeration of this object.
                foreach (var item in obj.ToList()) FinalizeGeneratedImageArtifacts(item.Value, finalized);
                break;
            }
            case JsonArray array:
                foreach (var item in array) FinalizeGeneratedImageArtifacts(item, finalized);
                break;
        }
    }

    /// <summary>
    /// The source deck must be a .ppt or .pptx under the shell root, and the output must be a .pdf
    /// under that root. The deck is copied into a staging folder under a random token, and the
    /// parameters are redirected to the staged source and a staged PDF with the same token.
    /// </summary>
    private async Task<PresentationDispatchStage> StagePresentationDispatchAsync(JsonObject parameters) {
        var source = Path.GetFullPath(parameters["source_path"]?.GetValue<string>() ?? "");
        var root = Path.GetFullPath(Environment.GetEnvironmentVariable("WINCRABSHELL_ROOT") ?? @"E:\wincrabshell").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!source.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(source) || !StringEqualsAny(Path.GetExtension(source), [".ppt", ".pptx"])) {
            throw new InvalidOperationException("presentation_source_invalid");
        }
        var requestedOutputValue = parameters["output_path"]?.GetValue<string>() ?? "";
        // A blank output_path defaults to the source path with a .pdf extension; for example,
        // root\decks\q1.pptx becomes root\decks\q1.pdf.
        var requestedOutput = string.IsNullOrWhiteSpace(requestedOutputValue)
            ? Path.ChangeExtension(source, ".pdf")
            : Path.GetFullPath(requestedOutputValue);
        if (!requestedOutput.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetExtension(requestedOutput), ".pdf", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("presentation_output_invalid");
        }
        var stageRoot = Path.Combine(root, "workspace", "staged-presentations");
        Directory.CreateDirectory(stageRoot);
        var token = Guid.NewGuid().ToString("N");
        var stagedSource = Path.Combine(stageRoot, token + Path.GetExtension(source).ToLowerInvariant());
        var stagedOutput = Path.Combine(stageRoot, token + ".pdf");
        using (var input = File.OpenRead(source))
        using (var output = File.Create(stagedSource)) {
            await input.CopyToAsync(output);
        }
        parameters["source_path"] = stagedSource;
        parameters["output_path"] = stagedOutput;
        // The requested output path travels with the request so the original destination stays
        // visible after output_path is redirected.
        parameters["_shell_requested_output_path"] = requestedOutput;
        // The Base64 path variants are removed so the request carries only the staged paths.
        parameters.Remove("source_path_b64");
        parameters.Remove("output_path_b64");
        return new PresentationDispatchStage(stagedSource, stagedOutput, requestedOutput);
    }

    /// <summary>
    /// When the skill produced no staged PDF, nothing is copied and the result is left as returned.
    /// Otherwise the requested file is overwritten.
    /// </summary>
    private static void FinalizePresentationDispatch(PresentationDispatchStage stage, JsonObject result) {
        if (!File.Exists(stage.StagedOutputPath)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(stage.RequestedOutputPath)!);
        File.Copy(stage.StagedOutputPath, stage.RequestedOutputPath, overwrite: true);
        ReplaceJsonString(result, stage.StagedOutputPath, stage.RequestedOutputPath);
    }

    /// <summary>
    /// Only string values equal to the old value, ignoring case, are replaced; strings that merely
    /// contain it are left alone. Keys are copied to an array first because assigning through
    /// obj[key] inside the loop would otherwise change the collection being enumerated.
    /// </summary>
    private static void ReplaceJsonString(JsonNode node, string oldValue, string newValue) {
        switch (node) {
            case JsonObject obj:
                foreach (var key in obj.Select(item => item.Key).ToArray()) {
                    if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text) && string.Equals(text, oldValue, StringComparison.OrdinalIgnoreCase)) {
                        obj[key] = newValue;
                    } else {
                        // Null property values fall through both switch cases and are skipped.
                        ReplaceJsonString(obj[key]!, oldValue, newValue);
                    }
                }
                break;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++) {
                    if (array[i] is JsonValue value && value.TryGetValue<string>(out var text) && string.Equals(text, oldValue, StringComparison.OrdinalIgnoreCase)) {
                        array[i] = newValue;
                    } else {
                        ReplaceJsonString(array[i]!, oldValue, newValue);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// The workflow id falls back to an empty string, and it stands in for a missing workflow_name
    /// or job_id. The reply is waited on for at most 120 seconds.
    /// </summary>
    private async Task<JsonObject> SocketRunWorkflowAsync(JsonObject request) {
        var workflowID = TrimOrDefault(request["workflow_id"], "");
        var payload = new JsonObject { ["cmd"] = "workflow_run", ["payload"] = new JsonObject {
            ["task_name"] = TrimOrDefault(request["workflow_name"], workflowID), ["job_id"] = TrimOrDefault(request["job_id"], workflowID), ["trigger_type"] = "manual",
            ["parameters"] = request["parameters"]?.DeepClone() ?? new JsonObject(), ["workflow"] = new JsonObject { ["workflow_id"] = workflowID, ["tasks"] = request["tasks"]?.DeepClone() ?? new JsonArray() } } };
        var frames = await SendSocketJsonFramesAsync(LegacyResponsePacketType, payload, TimeSpan.FromSeconds(120));
        // The task id has the form "workflow-<id>-<UTC timestamp>", and the result is pre-filled
        // with the workflow id before the frames are merged in.
        return ToolResultFromFrames(new JsonObject { ["protocol_version"] = "pritatro.ai_task_tool_result.v1", ["domain_code"] = "desktop.workflow", ["task_id"] = "workflow-" + workflowID + "-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss.fffffff"), ["task_code"] = "desktop.workflow.run", ["tool_name"] = "desktop.workflow.run", ["status"] = "running", ["result"] = new JsonObject { ["workflow_id"] = workflowID } }, frames);
    }
}
