/*
 * Prepares and checks the local dependencies of workspace skills, and serves the HTTP endpoints
 * for external tool paths and for polling local and cloud skill jobs. A skill is found first in
 * the current session workspace, then in the stored local workspace of the same enterprise, and
 * only when neither exists, in the enterprise cloud workspace. Bundled dependencies that fail the
 * readiness check are copied from packs beside the app into the AI runtime directory, and existing
 * files are left in place. The job endpoint queries the core over the socket, checks ownership and
 * reshapes the job into a tool result. It then finalizes artifacts for some skills and records an
 * audit whenever the polled job is in a terminal status.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Copies bundled runtime packs for a skill's unready dependencies and reports the outcome in a
    /// status object. Only a local adapter whose distribution is "bundled" is handled; anything
    /// else yields not_applicable. Status is installed when any file was copied. It is
    /// package_payload_missing when packages were attempted but nothing was copied, and
    /// already_ready when no dependency needed repair. Example: two repairable dependencies, one
    /// with no pack folder and one copying 3 new files, give installed with installed_files 3.
    /// </summary>
    private async Task<JsonObject> PrepareBundledRuntimeDependenciesAsync(
        string toolName, JsonObject? knownSkill = null)
    {
        var result = new JsonObject
        {
            ["schema"] = "wincrabshell.skill_runtime_dependency_prepare.v1",
            ["skill_code"] = toolName,
            ["attempted_packages"] = new JsonArray(),
            ["installed_files"] = 0
        };
        // A caller that already holds the skill node passes it here, which skips the workspace
        // lookup and its possible cloud request.
        var skill = knownSkill ?? await FindWorkspaceSkillAsync(toolName);
        // runtime_requirements may be stored either as an object or as a JSON string; both forms
        // are accepted.
        var requirements = NormalizeObjectNode(skill?["runtime_requirements"]);
        var local = (requirements?["adapters"] as JsonObject)?["local"] as JsonObject;
        if (local == null || !string.Equals(NodeString(local["distribution"]), "bundled",
                StringComparison.OrdinalIgnoreCase))
        {
            result["status"] = "not_applicable";
            return result;
        }

        var installedFiles = 0;
        var attempted = result["attempted_packages"] as JsonArray;
        // A missing or non-array dependencies value acts as an empty list, and entries that are
        // not objects are skipped.
        foreach (var dependency in (local["dependencies"] as JsonArray ?? [])
            .OfType<JsonObject>())
        {
            // Dependencies that already pass the readiness check, or that offer no repair object,
            // are left alone and not counted as attempted.
            if (IsLocalDependencyReady(dependency) ||
                dependency["repair"] is not JsonObject repair)
            {
                continue;
            }
            var packageCode = NodeString(repair["package_code"]);
            if (packageCode.Length == 0)
            {
                continue;
            }
            // The package counts as attempted before its pack folder is checked, so a missing
            // folder still ends in package_payload_missing.
            attempted?.Add(packageCode);
            // Each pack is looked up by its package code under runtime-packs in the application
            // directory.
            var sourceRoot = Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory, "runtime-packs", packageCode));
            if (!Directory.Exists(sourceRoot))
            {
                continue;
            }
            // The target is the single AI runtime directory; every bundled package is merged into
            // it, so files from different packages share one tree. A trailing separator is dropped
            // so the prefix test below adds exactly one.
            var targetRoot = Path.GetFullPath(options.AIRuntimeDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Directory.CreateDirectory(targetRoot);
            foreach (var sourceFile in Directory.EnumerateFiles(
                sourceRoot, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(sourceRoot, sourceFile);
                // Relative paths that climb out of the pack or come back rooted are skipped, so
                // only files inside the pack are considered.
                if (relative.StartsWith("..", StringComparison.Ordinal) ||
                    Path.IsPathFullyQualified(relative))
                {
                    continue;
                }
                var targetFile = Path.GetFullPath(Path.Combine(targetRoot, relative));
                // A second guard on the resolved target: it must sit strictly inside targetRoot.
                // The comparison ignores case, as Windows paths do.
                if (!targetFile.StartsWith(targetRoot + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
                // An existing file is kept as it is and not counted, whether it came from another
                // package or an earlier run.
                if (!File.Exists(targetFile))
                {
                    File.Copy(sourceFile, targetFile);
                    installedFiles++;
                }
            }
        }
        result["installed_files"] = installedFiles;
        result["status"] = installedFiles > 0 ? "installed"
            : attempted?.Count > 0 ? "package_payload_missing" : "already_ready";
        return result;
    }

    /// <summary>
    /// Returns the first skill matching the code across up to three workspaces, or null. The cloud
    /// is asked only when there is no session workspace, no local workspace for the current
    /// enterprise, and allowCloudLookup is true. Any exception raised in that cloud step yields
    /// null.
    /// </summary>
    private async Task<JsonObject?> FindWorkspaceSkillAsync(
        string toolName, bool allowCloudLookup = true)
    {
        // 先查当前任务/Codex 实际可用的工作空间。
        var sessionWorkspace = CurrentSessionSkillWorkspaceEnvelope();
        if (sessionWorkspace != null &&
            FindSkillNode(sessionWorkspace["skills"] as JsonArray, toolName) is { } foundInSession)
        {
            return foundInSession;
        }

        // 本地工作空间只属于创建它的企业，绝不能跨企业复用技能包。
        var enterprise = SessionString("enterprise_code");
        // The stored workspace may keep its enterprise at the top level or under identity, and its
        // skills at the top level or under raw.
        var local = ReadCoreRuntimeJsonObject("data", "skill_workspace.json");
        var localEnterprise = FirstNonEmpty(
            NodeString(local?["enterprise"]),
            NodeString(local?["identity"]?["enterprise_code"]));
        if (local != null &&
            string.Equals(localEnterprise, enterprise, StringComparison.OrdinalIgnoreCase) &&
            FindSkillNode(
                local["skills"] as JsonArray ??
                local["raw"]?["skills"] as JsonArray,
                toolName) is { } found)
        {
            return found;
        }

        // 没有当前企业可用的工作空间时，才向企业云查询缺失的 Skill 包。
        try
        {
            // A workspace that exists but lacked the skill gives a final miss, so no cloud request
            // is made in that case.
            if (sessionWorkspace != null ||
                (local != null &&
                    string.Equals(localEnterprise, enterprise,
                        StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            if (!allowCloudLookup)
            {
                return null;
            }
            var workspace = await SkillWorkspaceEnvelopeAsync(enterprise);
            return FindSkillNode(
                workspace?["skills"] as JsonArray ??
                workspace?["raw"]?["skills"] as JsonArray,
                toolName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matches the first object whose skill_code, else tool_name, else code equals the name,
    /// ignoring case. A null array gives null.
    /// </summary>
    private static JsonObject? FindSkillNode(JsonArray? skills, string toolName)
    {
        return skills == null ? null : skills.OfType<JsonObject>().FirstOrDefault(skill =>
            string.Equals(
                FirstNonEmpty(NodeString(skill["skill_code"]), NodeString(skill["tool_name"]), NodeString(skill["code"])),
                toolName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the node when it is already an object, or parses it when it is a non-blank string
    /// holding a JSON object. Anything else, including a parse error, yields null.
    /// </summary>
    private static JsonObject? NormalizeObjectNode(JsonNode? node)
    {
        if (node is JsonObject obj) return obj;
        if (node is JsonValue value && value.TryGetValue<string>(out var text) &&
            !string.IsNullOrWhiteSpace(text))
        {
            try { return JsonNode.Parse(text) as JsonObject; } catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Decides by dependency kind whether the dependency is already satisfied on this machine.
    /// Network and configuration kinds, unlisted OS capability codes and unlisted kinds count as
    /// ready. Unlisted application codes count as not ready. Managed files and runtimes are
    /// searched through their candidate paths.
    /// </summary>
    private bool IsLocalDependencyReady(JsonObject dependency)
    {
        var kind = NodeString(dependency["kind"]).Trim().ToLowerInvariant();
        if (kind is "network" or "configuration") return true;
        if (kind == "os_capability")
        {
            var code = NodeString(dependency["code"]);
            // The listed OS tools are looked for under the Windows folder's System32 directory.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.Equals(code, "windows_powershell", StringComparison.OrdinalIgnoreCase))
            {
                return File.Exists(Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe"));
            }
            if (string.Equals(code, "windows_wsl", StringComparison.OrdinalIgnoreCase))
            {
                return File.Exists(Path.Combine(windows, "System32", "wsl.exe"));
            }
            if (string.Equals(code, "windows_process_control", StringComparison.OrdinalIgnoreCase))
            {
                return File.Exists(Path.Combine(windows, "System32", "taskkill.exe")) &&
                    File.Exists(Path.Combine(windows, "System32", "reg.exe"));
            }
            return true;
        }
        if (kind == "external_application")
        {
            var code = NodeString(dependency["code"]);
            if (string.Equals(code, "office_powerpoint", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A registered COM ProgID is taken as proof that the application is installed,
                    // and a lookup error means it is not.
                    return Type.GetTypeFromProgID("PowerPoint.Application") != null;
                }
                catch
                {
                    return false;
                }
            }
            if (string.Equals(code, "office_spreadsheet", StringComparison.OrdinalIgnoreCase))
            {
                // Any one of the three spreadsheet ProgIDs is enough. An error on one ProgID falls
                // through to the next.
                foreach (var progID in new[] { "Excel.Application", "ket.Application", "et.Application" })
                {
                    try
                    {
                        if (Type.GetTypeFromProgID(progID) != null) return true;
                    }
                    catch
                    {
                    }
                }
                return false;
            }
            if (string.Equals(code, "wechat_desktop", StringComparison.OrdinalIgnoreCase))
            {
                // This is a substring test on running process names, so the application counts as
                // ready only while a matching process is running.
                return Process.GetProcesses().Any(process =>
                    process.ProcessName.Contains("wechat", StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }
        if (kind == "external_executable")
        {
            var code = NodeString(dependency["code"]);
            // Unknown executable codes are not ready. A saved path is checked before the
            // definition's environment variable, and each must name an existing file.
            var definition = ExternalToolConfiguration.FindDefinition(code);
            if (definition == null) return false;
            var configured = ExternalToolConfiguration.ConfiguredPath(options.RuntimeStateDir, code);
            if (configured.Length > 0 && File.Exists(configured)) return true;
            var fromEnvironment = Environment.GetEnvironmentVariable(definition.EnvironmentName)?.Trim() ?? "";
            return fromEnvironment.Length > 0 && File.Exists(fromEnvironment);
        }
        // Kinds not handled above are treated as ready; only managed files and runtimes go on to
        // the path search.
        if (kind is not ("managed_file" or "managed_runtime")) return true;

        // The search roots are the app directory, the core runtime directory resolved against the
        // app directory when relative, the AI runtime directory, and the directory in the
        // dependency's environment variable. The set drops blanks and case-insensitive duplicates.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddRoot(string path)
        {
            var normalized = path.Trim();
            if (normalized.Length > 0) roots.Add(normalized);
        }
        AddRoot(AppContext.BaseDirectory);
        AddRoot(Path.IsPathFullyQualified(options.CoreRuntimeDir)
            ? options.CoreRuntimeDir
            : Path.Combine(AppContext.BaseDirectory, options.CoreRuntimeDir));
        AddRoot(options.AIRuntimeDir);
        var environment = NodeString(dependency["environment"]);
        if (environment.Length > 0) AddRoot(Environment.GetEnvironmentVariable(environment) ?? "");
        foreach (var candidate in dependency["candidates"] as JsonArray ?? [])
        {
            var value = NodeString(candidate);
            if (value.Length == 0) continue;
            // Absolute candidates are checked as given, and every candidate is also tried under
            // each root with forward slashes turned into native separators. Example: candidate
            // "bin/tool.exe" with root C:\App tests C:\App\bin\tool.exe.
            if (Path.IsPathFullyQualified(value) &&
                (File.Exists(value) || Directory.Exists(value))) return true;
            foreach (var root in roots)
            {
                var path = Path.Combine(root, value.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(path) || Directory.Exists(path)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Appends a copy of the dependency to missing_dependencies, and adds its repair to
    /// repair_actions only when no existing action shares its action code, ignoring case. Copies
    /// are needed because a JSON node can belong to only one parent. If either array is absent from
    /// readiness, that list is left untouched.
    /// </summary>
    private static void AddMissingRequirement(JsonObject readiness, JsonObject dependency)
    {
        (readiness["missing_dependencies"] as JsonArray)?.Add(dependency.DeepClone());
        if (dependency["repair"] is not JsonObject repair) return;
        if (readiness["repair_actions"] is not JsonArray actions) return;
        var actionCode = NodeString(repair["action"]);
        if (!actions.OfType<JsonObject>().Any(item =>
            string.Equals(NodeString(item["action"]), actionCode, StringComparison.OrdinalIgnoreCase)))
        {
            actions.Add(repair.DeepClone());
        }
    }

    /// <summary>
    /// GET describes one supported external tool with its saved path and detected candidates. POST
    /// validates and saves a new path, then restarts the local execution process.
    /// </summary>
    private async Task ExternalToolsAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        var method = context.Request.HttpMethod.ToUpperInvariant();
        if (method == "GET")
        {
            var code = (context.Request.QueryString["dependency_code"] ?? "").Trim();
            var definition = ExternalToolConfiguration.FindDefinition(code);
            if (definition == null)
            {
                await JsonErrorAsync(context.Response, 404, "external_tool_not_supported");
                return;
            }
            var configured = ExternalToolConfiguration.ConfiguredPath(options.RuntimeStateDir, definition.Code);
            var candidates = new JsonArray();
            // The list of detected candidates is capped at eight entries.
            foreach (var candidate in ExternalToolConfiguration.DetectCandidates(definition).Take(8))
            {
                candidates.Add(candidate);
            }
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["dependency_code"] = definition.Code,
                ["display_name"] = definition.DisplayName,
                ["configured_path"] = configured,
                ["detected_candidates"] = candidates,
                ["accepted_file_names"] = new JsonArray(definition.AllowedFileNames.Select(name => (JsonNode)name).ToArray())
            });
            return;
        }
        if (method != "POST")
        {
            await JsonErrorAsync(context.Response, 405, "method_not_allowed");
            return;
        }

        var input = await ReadJsonObjectAsync(context.Request);
        var dependencyCode = NodeString(input["dependency_code"]);
        var selected = ExternalToolConfiguration.FindDefinition(dependencyCode);
        if (selected == null)
        {
            await JsonErrorAsync(context.Response, 404, "external_tool_not_supported");
            return;
        }
        // Validation returns the resolved path and version. On failure its error code becomes the
        // response error and nothing is saved.
        var validation = await ExternalToolConfiguration.ValidateAsync(selected, NodeString(input["path"]), stop.Token);
        if (!validation.ready)
        {
            await JsonErrorAsync(context.Response, 400, validation.error, new JsonObject
            {
                ["dependency_code"] = selected.Code,
                ["path"] = validation.path,
                ["ready"] = false
            });
            return;
        }
        ExternalToolConfiguration.Save(
            options.RuntimeStateDir, selected, validation.path, validation.version);
        // 更换外部工具后立即重启本机执行进程，后续任务直接使用新的工具路径。
        if (restartLocalExecutionAsync != null)
        {
            // The restart gets at most 45 seconds, and it is also cancelled when the server stops,
            // through the linked token.
            using var restartTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            restartTimeout.CancelAfter(TimeSpan.FromSeconds(45));
            await restartLocalExecutionAsync(restartTimeout.Token);
        }
        await JsonOkAsync(context.Response, new JsonObject
        {
            ["dependency_code"] = selected.Code,
            ["display_name"] = selected.DisplayName,
            ["path"] = validation.path,
            ["version"] = validation.version,
            ["ready"] = true,
            ["local_services_restarted"] = restartLocalExecutionAsync != null
        });
    }

    /// <summary>
    /// Polls a skill job from the core process and returns it as a tool result. after_sequence is
    /// sent to the core after non-numeric values become 0 and negatives are clamped to 0. Example:
    /// "abc" becomes 0, "-5" becomes 0, and "12" stays 12.
    /// </summary>
    private async Task CoreJobAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        var jobID = (context.Request.QueryString["id"] ?? "").Trim();
        var afterSequenceText = (context.Request.QueryString["after_sequence"] ?? "0").Trim();
        if (!int.TryParse(afterSequenceText, out var afterSequence)) afterSequence = 0;
        afterSequence = Math.Max(0, afterSequence);
        if (jobID.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "job_id_required");
            return;
        }
        try
        {
            // The core is ensured before the query, with no cancellation, so this waits as long as
            // that step takes.
            if (ensureCoreAsync != null) await ensureCoreAsync(CancellationToken.None);
            var frames = await SendSocketJsonFramesAsync(LegacyResponsePacketType, new JsonObject
            {
                ["cmd"] = "query_skill_job",
                ["job_id"] = jobID,
                ["enterprise_code"] = SessionString("enterprise_code"),
                ["user_id"] = SessionString("user_id"),
                ["after_sequence"] = afterSequence
            }, TimeSpan.FromSeconds(10), includeStreams: true);
            // Only the last frame is read. A missing frame becomes an empty object, which fails
            // the status test and returns 404.
            var frame = frames.LastOrDefault() ?? new JsonObject();
            if (!string.Equals(NodeString(frame["status"]), "success", StringComparison.OrdinalIgnoreCase))
            {
                await JsonErrorAsync(context.Response, 404, FirstNonEmpty(NodeString(frame["error_message"]), "skill_job_not_found"));
                return;
            }
            var job = frame["payload"]?["job"]?.DeepClone() as JsonObject ?? new JsonObject();
            // A job owned by another session gets the same 404 as a missing job.
            if (!RuntimeJobOwnedByCurrentSession(job))
            {
                await JsonErrorAsync(context.Response, 404, "skill_job_not_found");
                return;
            }
            // A missing status defaults to running and a missing sequence to 0. Missing events and
            // results become empty containers. The job clone is already detached from the frame,
            // so it can be attached here.
            var result = new JsonObject
            {
                ["protocol_version"] = "pritatro.ai_task_tool_result.v1",
                ["task_id"] = jobID,
                ["job_id"] = jobID,
                ["tool_name"] = job["skill_code"]?.DeepClone(),
                ["status"] = job["status"]?.DeepClone() ?? "running",
                ["message"] = job["message"]?.DeepClone(),
                ["progress_percent"] = job["progress_percent"]?.DeepClone(),
                ["progress_sequence"] = job["progress_sequence"]?.DeepClone() ?? 0,
                ["progress_events"] = job["progress_events"]?.DeepClone() ?? new JsonArray(),
                ["result"] = job["result"]?.DeepClone() ?? new JsonObject(),
                ["job"] = job
            };
            // Failed, cancelled and interrupted jobs take their error from the job message, else
            // from the execution result's error, else from a fixed fallback.
            if (StringEqualsAny(NodeString(job["status"]), "failed", "cancelled", "interrupted"))
            {
                result["error_message"] = FirstNonEmpty(
                    NodeString(job["message"]),
                    NodeString(job["result"]?["execution_result"]?["error_message"]),
                    "后台任务执行失败");
            }
            // Image artifacts are finalized only for successful runs of this skill.
            if (string.Equals(NodeString(job["skill_code"]), "ecommerce_main_image", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NodeString(job["status"]), "success", StringComparison.OrdinalIgnoreCase))
            {
                FinalizeGeneratedImageArtifacts(result);
            }
            if (string.Equals(NodeString(job["skill_code"]), "presentation_export", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NodeString(job["status"]), "success", StringComparison.OrdinalIgnoreCase))
            {
                var requestParameters = job["request"]?["python"]?["parameters"] as JsonObject;
                var stagedSource = NodeString(requestParameters?["source_path"]);
                var stagedOutput = NodeString(requestParameters?["output_path"]);
                var requestedOutput = NodeString(requestParameters?["_shell_requested_output_path"]);
                // Finalizing needs all three staged paths. Jobs lacking any of them return their
                // result unchanged.
                if (stagedSource.Length > 0 && stagedOutput.Length > 0 && requestedOutput.Length > 0)
                {
                    FinalizePresentationDispatch(
                        new PresentationDispatchStage(stagedSource, stagedOutput, requestedOutput),
                        result);
                }
            }
            // An audit is recorded on every poll that sees a terminal status. It is not awaited,
            // so the response is not held up by it.
            if (StringEqualsAny(NodeString(job["status"]), "success", "failed", "cancelled", "interrupted"))
            {
                var persistedRequest = job["request"] as JsonObject;
                // Without persisted parameters, the audit records an empty arguments object.
                var parameters = persistedRequest?["python"]?["parameters"]?.DeepClone()
                    ?? new JsonObject();
                var skillCode = FirstNonEmpty(NodeString(job["skill_code"]), NodeString(persistedRequest?["skill_id"]));
                _ = RecordRuntimeAuditAsync(new JsonObject
                {
                    ["protocol_version"] = "pritatro.ai_task_tool_dispatch.v1",
                    ["enterprise_code"] = SessionString("enterprise_code"),
                    ["user_id"] = SessionString("user_id"),
                    ["instance_code"] = SessionObject("binding")?["instance"]?["instance_code"]?.DeepClone(),
                    ["task_id"] = jobID,
                    ["domain_code"] = "desktop.local",
                    ["task_code"] = skillCode,
                    ["tool_name"] = skillCode,
                    ["executor_type"] = "local_skill",
                    ["arguments"] = parameters
                }, result, false);
            }
            await JsonOkAsync(context.Response, result);
        }
        catch (Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Proxies a cloud task lookup that accepts task_id or id. The value is escaped into the query
    /// string, and a null envelope is thrown and turned into a 502 by the catch.
    /// </summary>
    private async Task CloudSkillTaskAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        var taskID = (context.Request.QueryString["task_id"] ?? context.Request.QueryString["id"] ?? "").Trim();
        if (taskID.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "task_id_required");
            return;
        }
        try
        {
            var result = await CloudGetEnvelopeAsync(
                "/api/v1/crab/cloud/skills/tasks?task_id=" + Uri.EscapeDataString(taskID),
                SessionString("session_token"))
                ?? throw new InvalidOperationException("cloud_skill_task_missing");
            await JsonOkAsync(context.Response, result);
        }
        catch (Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// A fixed set of skill codes, plus any code starting with geo_, compared after trimming and
    /// lowercasing. A null code counts as empty and does not match.
    /// </summary>
    private static bool IsPersistentBackgroundSkill(string skillCode)
    {
        var code = (skillCode ?? "").Trim().ToLowerInvariant();
        return code is "codex_cli_runner" or "ecommerce_main_image" or "avatar_talking_head_render" or "speech_tts_generate" or "speech_transcribe" or "video_compose" or "video_ocr" or
            "video_audio_extract" or "video_frame_sample" or "video_quality_probe" or
            "video_media_probe" or "video_distribution_publish" or "presentation_export" or "log_archive_exporter" || code.StartsWith("geo_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Every skill except the five listed here may be retried after a core restart. The code is
    /// trimmed and lowercased before the comparison.
    /// </summary>
    private static bool RetryBackgroundSkillAfterCoreRestart(string skillCode)
    {
        var code = (skillCode ?? "").Trim().ToLowerInvariant();
        return code != "codex_cli_runner" && code != "ecommerce_main_image" &&
            code != "geo_content_publish" && code != "video_distribution_publish" &&
            code != "installer_release_publish";
    }
}
