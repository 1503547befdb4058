/*
 * Checks whether the local CrabCore runtime can run a skill and forwards workflow and
 * shot-sequence requests to it for a logged-in desktop session. SocketHealthAsync probes the core
 * first over its socket protocol, then over HTTP. Its supported_tools list is the last catalog
 * that ResolveStandaloneSkillCloudIngressAsync consults when it decides, through
 * TryResolveSkillCloudScope, whether a tool runs in the cloud or on this machine. The proxy
 * handlers check session and identity state, make sure the core is running, attach the desktop
 * token from the environment, and turn core or cloud refusals into JSON error responses.
 * InspectSkillRuntimeReadinessAsync builds a readiness report from a skill's declared runtime
 * requirements.
 */
using System.Net;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PritaTro.BlueCrab.Shell;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Tries three probes in turn: the socket health command, then the legacy list_skills command,
    /// then the HTTP health endpoint. It returns the first usable answer, or null when all three
    /// fail.
    /// </summary>
    private async Task<JsonObject?> SocketHealthAsync()
    {
        try
        {
            // Only a reply with status "success" and an object payload is returned. A non-success
            // status, a missing payload or any exception falls through to the legacy probe, with a
            // 5-second limit on each socket call.
            var frame = await SendSocketJsonAsync(LegacyResponsePacketType, new JsonObject { ["cmd"] = "health" }, TimeSpan.FromSeconds(5));
            // A frame that deserializes to null becomes an empty object, so the status check fails
            // and control moves on to list_skills.
            var result = JsonSerializer.Deserialize<JsonObject>(frame) ?? new JsonObject();
            if ((result["status"]?.GetValue<string>() ?? "") == "success" &&
                result["payload"] is JsonObject payload)
            {
                return payload;
            }
        }
        catch
        {
        }
        try
        {
            var legacy = await SendSocketJsonAsync(
                LegacyResponsePacketType,
                new JsonObject { ["cmd"] = "list_skills" },
                TimeSpan.FromSeconds(5));
            var legacyRoot = JsonSerializer.Deserialize<JsonObject>(legacy) ?? new JsonObject();
            // A legacy reply with an error status falls through to HTTP health.
            if (StringEqualsAny(NodeString(legacyRoot["status"]), "error", "failed")) throw new InvalidOperationException("legacy_list_skills_failed");
            // Builds a health-shaped object so that callers read supported_tools the same way from
            // modern and legacy cores. The skills array is cloned because a JsonNode can belong to
            // only one parent, and a missing skills array becomes empty.
            return new JsonObject
            {
                ["status"] = "ok",
                ["service"] = "crabcore_legacy_rtcs",
                ["runtime"] = "legacy_rtcs",
                ["supported_tools"] = legacyRoot["skills"]?.DeepClone() ?? new JsonArray(),
                ["runtime_cache"] = new JsonObject { ["schema"] = "crabcore.legacy_rtcs_socket.v1" }
            };
        }
        catch
        {
            try
            {
                // Reached when list_skills throws, times out or reports an error, so the HTTP
                // endpoint is the last resort.
                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    new Uri(options.CrabCoreUrl.TrimEnd('/') + "/pritatro/v1/health"));
                request.Headers.ConnectionClose = true;
                // One token covers both the send and the body read, so a slow body cannot stretch
                // the probe past 5 seconds.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var response = await adapterHttp.SendAsync(request, timeout.Token);
                var raw = await response.Content.ReadAsStringAsync(timeout.Token);
                // A non-success status gives null, and so does a body that parses to something
                // other than an object. A body that is not JSON throws, and the catch below also
                // returns null.
                return response.IsSuccessStatusCode
                    ? JsonNode.Parse(raw) as JsonObject
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// 长任务按用户可见上限运行。
    /// </summary>
    private static int StandaloneSkillTimeoutSeconds(string skillCode, JsonObject parameters)
    {
        // The action is trimmed and lower-cased before matching. For example, " Consume " gets
        // 1800 seconds, while any other action, or a missing one, gets 60.
        if (string.Equals(skillCode, "spatial_gpu_queue_manager", StringComparison.OrdinalIgnoreCase))
        {
            return NodeString(parameters["action"]).Trim().ToLowerInvariant() switch
            {
                "consume" => 1800,
                _ => 60,
            };
        }
        if (string.Equals(skillCode, "local_proxy_manager", StringComparison.OrdinalIgnoreCase))
        {
            // 状态/密钥/停止只访问本机控制面；安装与启动允许首次依赖下载。
            // 不要让所有动作继承同一个短超时。
            return NodeString(parameters["action"]).Trim().ToLowerInvariant() switch
            {
                "check" or "prepare_key" or "stop" => 60,
                "restart" or "redeploy" => 210,
                "bootstrap" or "install" or "start" => 180,
                _ => 60,
            };
        }
        // Matching ignores case, and unknown skills get 300 seconds. For ecommerce_main_image the
        // limit is 600 times a count clamped to 1..4. In per_image mode the count is the number of
        // source_images (3 images give 1800), otherwise it is output_count (6 is clamped to 4 and
        // gives 2400; a missing value gives 600).
        return skillCode.ToLowerInvariant() switch
        {
            "avatar_talking_head_render" => 7200,
            // 流水线技能使用较长上限；媒体探测则为 5–20 分钟。
            "speech_tts_generate" => 1800,
            "speech_transcribe" => 1800,
            "video_compose" => 1800,
            "video_ocr" => 1200,
            "video_audio_extract" => 600,
            "video_frame_sample" => 600,
            "video_media_probe" => 300,
            "video_quality_probe" => 600,
            "video_distribution_publish" => 600,
            "installer_release_publish" => 1800,
            "ecommerce_main_image" => 600 * Math.Clamp(string.Equals(NodeString(parameters["generation_mode"]), "per_image", StringComparison.OrdinalIgnoreCase) ? Math.Max(1, parameters["source_images"] is JsonArray sources ? sources.Count : 1) : Math.Max(1, parameters["output_count"]?.GetValue<int>() ?? 1), 1, 4),
            "geo_site_scan" => 420,
            "geo_content_inventory" => 300,
            "geo_ai_probe" => 1800,
            "geo_visibility_report" => 300,
            "geo_chatgpt_probe" => 1800,
            "geo_gemini_probe" => 1800,
            "geo_doubao_probe" => 1800,
            "geo_deepseek_probe" => 1800,
            "geo_competitor_compare" => 300,
            "geo_faq_generate" => 300,
            "geo_schema_generate" => 300,
            "geo_product_page_generate" => 300,
            "geo_content_publish" => 300,
            "geo_retest_snapshot" => 300,
            "geo_visibility_trend" => 300,
            "codex_cli_runner" => 3600,
            _ => 300,
        };
    }

    /// <summary>
    /// Gates run in a fixed order before anything is forwarded: expired session, then login, then
    /// core identity restore state, then the identity the caller expects. Only after all of them
    /// does the request reach CrabCore.
    /// </summary>
    private async Task WorkflowV1CoreProxyAsync(HttpListenerContext context, string corePath)
    {
        // An expired token logs the session out and answers 401 before any other check, so a stale
        // session never reaches the login or identity tests.
        var expiredSessionToken = ExpiredSessionToken();
        if (expiredSessionToken is not null)
        {
            await LogoutCurrentSessionAsync(CancellationToken.None, expiredSessionToken, false);
            await JsonErrorAsync(context.Response, 401, "session_expired");
            return;
        }
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        // 核心身份恢复期间尚未确认完成。
        // 这是瞬时等待态，不能被当成“核心真实缺少引导令牌/部署”。
        var restoreStatus = SessionString("restore_status");
        if (string.Equals(restoreStatus, "refreshing", StringComparison.OrdinalIgnoreCase))
        {
            await JsonErrorAsync(context.Response, 409, "core_identity_sync_in_progress");
            return;
        }
        // A failed restore gets a different code from the refreshing state, so the UI can tell a
        // wait it may retry from a real failure.
        if (string.Equals(restoreStatus, "failed", StringComparison.OrdinalIgnoreCase))
        {
            await JsonErrorAsync(context.Response, 409, "core_identity_not_ready");
            return;
        }
        // 前端为每次用户动作声明自己观察到的本机会话身份。
        // 不能凭旧页面状态把请求导入、删除或改写到新的企业/账号下面。
        var expectedEnterprise = (context.Request.Headers["X-WinCrab-Expected-Enterprise"] ?? "").Trim();
        var expectedUser = (context.Request.Headers["X-WinCrab-Expected-User"] ?? "").Trim();
        // An empty or absent header means the caller stated no expectation and counts as a match.
        // Non-empty values are compared with the session case-insensitively.
        var sameEnterprise = expectedEnterprise.Length <= 0 ||
            string.Equals(expectedEnterprise, SessionString("enterprise_code"), StringComparison.OrdinalIgnoreCase);
        var sameUser = expectedUser.Length <= 0 ||
            string.Equals(expectedUser, SessionString("user_id"), StringComparison.OrdinalIgnoreCase);
        if (!sameEnterprise || !sameUser)
        {
            await JsonErrorAsync(context.Response, 409, "session_identity_changed");
            return;
        }
        try
        {
            // The session is renewed only when a workflow instance is being created. Reads and
            // other calls go through without renewal.
            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(corePath, "/pritatro/v1/workflow/instances", StringComparison.Ordinal))
            {
                await RenewSessionIfNeededAsync(false, CancellationToken.None);
            }
            // 用户入口可能先于本地 CrabCore 监听器到达，因此必须在转发前确保核心可用。
            if (ensureCoreAsync is not null) await ensureCoreAsync(CancellationToken.None);
            // The query string keeps its leading '?' and is appended verbatim to the core path.
            var query = context.Request.Url?.Query ?? "";
            JsonNode? payload = null;
            var method = new HttpMethod(context.Request.HttpMethod);
            // Only POST and PUT bodies are read and forwarded. Every other method is sent to the
            // core with no content.
            if (method == HttpMethod.Post || method == HttpMethod.Put)
            {
                payload = await ReadJsonObjectAsync(context.Request);
            }
            if (method == HttpMethod.Post &&
                string.Equals(corePath, "/pritatro/v1/workflow/instances", StringComparison.Ordinal))
            {
                // The catch blocks below turn UnauthorizedAccessException, FileNotFoundException
                // and InvalidDataException thrown in this try into 403, 409 and 400 material
                // errors.
                ValidateOwnedDesktopArtifactNodes(payload);
            }
            using var request = new HttpRequestMessage(
                method,
                new Uri(options.CrabCoreUrl.TrimEnd('/') + corePath + query));
            request.Headers.ConnectionClose = true;
            // The token is read from the environment on every request, and the header is added
            // only when the value is not blank.
            var desktopToken = Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
            if (!string.IsNullOrWhiteSpace(desktopToken))
            {
                request.Headers.TryAddWithoutValidation("X-Crab-Token", desktopToken.Trim());
            }
            if (payload is not null)
            {
                request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            }
            using var response = await adapterHttp.SendAsync(request);
            var raw = await response.Content.ReadAsStringAsync();
            // A reply that parses to something other than a JSON object is reported with the
            // core's status code, even when that code is 200. A body that is not JSON at all
            // throws, and the generic catch answers 502.
            if (JsonNode.Parse(raw) is not JsonObject envelope)
            {
                throw new WorkflowV1ProxyException(
                    (int)response.StatusCode,
                    $"crabcore_workflow_bad_status:{(int)response.StatusCode}");
            }
            if (!response.IsSuccessStatusCode)
            {
                // The core's msg text becomes the error code when it is present. Otherwise the
                // error code records the numeric status, for example
                // crabcore_workflow_bad_status:500.
                var message = NodeString(envelope["msg"]).Trim();
                throw new WorkflowV1ProxyException(
                    (int)response.StatusCode,
                    string.IsNullOrWhiteSpace(message)
                        ? $"crabcore_workflow_bad_status:{(int)response.StatusCode}"
                        : message);
            }
            // Only the data member of the core envelope goes back to the caller, cloned, and a
            // missing data member becomes an empty object.
            await JsonOkAsync(context.Response, envelope["data"]?.DeepClone() ?? new JsonObject());
        }
        catch (WorkflowV1ProxyException error)
        {
            await JsonErrorAsync(context.Response, error.StatusCode, error.ErrorCode);
        }
        catch (UnauthorizedAccessException)
        {
            await JsonErrorAsync(context.Response, 403, "workflow_desktop_material_not_owned");
        }
        catch (FileNotFoundException)
        {
            await JsonErrorAsync(context.Response, 409, "workflow_desktop_material_missing");
        }
        catch (InvalidDataException)
        {
            await JsonErrorAsync(context.Response, 400, "workflow_desktop_material_ref_invalid");
        }
        catch (Exception ex)
        {
            // Any other failure, such as the core being unreachable or ensureCoreAsync throwing,
            // answers 502 with the exception message.
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// 台账创建是用户侧原子动作：先取得云端草案，再由 CrabCore 持久化本地账本。
    /// </summary>
    private async Task VideoShotSequenceStartAsync(HttpListenerContext context)
    {
        RequireMethod(context, "POST");
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        // The core is started before the cloud call, so a draft the cloud has already accepted
        // does not stall waiting for the local listener.
        if (ensureCoreAsync is not null) await ensureCoreAsync(CancellationToken.None);
        var payload = await ReadJsonObjectAsync(context.Request);
        using var prepareRequest = new HttpRequestMessage(HttpMethod.Post, CloudUri(PritaTro.QuadeLix.Shell.ShotSequenceInput.PreparePath));
        prepareRequest.Headers.ConnectionClose = true;
        // The bearer header is attached only when the session holds a token. Without one the cloud
        // request goes out unauthenticated.
        var token = SessionString("session_token");
        if (!string.IsNullOrWhiteSpace(token))
            prepareRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        prepareRequest.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        // The cloud draft must succeed before CrabCore is called. If preparing fails, nothing is
        // written to the local ledger, and the cloud's own status code is passed back, or 502 when
        // the refusal came with a success status.
        using var prepareResponse = await SendCloudAsync(prepareRequest, true);
        var prepareRaw = await prepareResponse.Content.ReadAsStringAsync();
        var prepareEnvelope = JsonNode.Parse(prepareRaw) as JsonObject;
        // Prepare gets the parsed envelope, which may be null for a body that is not an object,
        // together with the success flag. Either Error or Result is used below.
        var prepared = PritaTro.QuadeLix.Shell.ShotSequenceInput.Prepare(prepareEnvelope, prepareResponse.IsSuccessStatusCode);
        if (prepared.Error is not null)
        {
            await JsonErrorAsync(context.Response, prepareResponse.IsSuccessStatusCode ? 502 : (int)prepareResponse.StatusCode, prepared.Error);
            return;
        }
        // When Error is null the code treats Result as present and uses it as the exact body for
        // the CrabCore ledger request.
        var coreBody = prepared.Result!;
        using var coreRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(options.CrabCoreUrl.TrimEnd('/') + PritaTro.QuadeLix.Shell.ShotSequenceInput.CorePath));
        coreRequest.Headers.ConnectionClose = true;
        var desktopToken = Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
        // The desktop token is read from the environment and attached the same way as in the
        // workflow proxy, so CrabCore sees the same credential on both routes.
        if (!string.IsNullOrWhiteSpace(desktopToken)) coreRequest.Headers.TryAddWithoutValidation("X-Crab-Token", desktopToken.Trim());
        coreRequest.Content = new StringContent(coreBody.ToJsonString(), Encoding.UTF8, "application/json");
        using var coreResponse = await adapterHttp.SendAsync(coreRequest);
        var coreRaw = await coreResponse.Content.ReadAsStringAsync();
        var coreEnvelope = JsonNode.Parse(coreRaw) as JsonObject;
        // CrabCore's status code is passed through on failure, so the UI can tell a ledger error
        // apart from a cloud draft error; a refusal sent with a success status answers 502.
        var completed = PritaTro.QuadeLix.Shell.ShotSequenceInput.Complete(coreEnvelope, coreResponse.IsSuccessStatusCode);
        if (completed.Error is not null)
        {
            await JsonErrorAsync(context.Response, coreResponse.IsSuccessStatusCode ? 502 : (int)coreResponse.StatusCode, completed.Error);
            return;
        }
        // Completed.Result is sent on as is, so the caller gets CrabCore's completed ledger result
        // and not the cloud draft.
        await JsonOkAsync(context.Response, completed.Result!);
    }

    /// <summary>
    /// Both inputs are trimmed and lower-cased. A domain matches on any substring "cloud", so an
    /// executor of "local" with a domain such as "media_cloud" still counts as cloud execution.
    /// </summary>
    private static bool IsCloudSkillExecution(string executorType, string domainCode)
    {
        var runtime = executorType.Trim().ToLowerInvariant();
        var domain = domainCode.Trim().ToLowerInvariant();
        return runtime is "cloud_skill" or "crab_cloud" || domain.Contains("cloud", StringComparison.Ordinal);
    }

    /// <summary>
    /// Sources are consulted in order, and the first one that lists the tool decides: the known
    /// skill, the session workspace, the cached workspace file, the cloud workspace, then socket
    /// health. If none lists it, the answer is cloud.
    /// </summary>
    private async Task<bool> ResolveStandaloneSkillCloudIngressAsync(string toolName, JsonObject? knownSkill = null)
    {
        // These tools always run locally and skip every catalog lookup.
        if (string.Equals(toolName, "desktop.echo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "desktop.system.health", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "local_proxy_manager", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(toolName, "installer_release_publish", StringComparison.OrdinalIgnoreCase) ||
            // GPU 队列原语必须以 Windows 本机事实为准，不受云端能力目录影响。
            string.Equals(toolName, "spatial_gpu_queue_manager", StringComparison.OrdinalIgnoreCase))
            return false;
        // The known skill is wrapped in a one-element array so the same matcher can be reused, and
        // it is cloned because the node may already have a parent.
        if (knownSkill is not null && TryResolveSkillCloudScope(
            new JsonArray { knownSkill.DeepClone() }, toolName, out var knownCloud))
            return knownCloud;
        var sessionWorkspace = CurrentSessionSkillWorkspaceEnvelope();
        if (sessionWorkspace is not null && TryResolveSkillCloudScope(
            sessionWorkspace["skills"] as JsonArray, toolName, out var sessionCloud))
            return sessionCloud;
        var enterprise = SessionString("enterprise_code");
        // The cached workspace file is used only when its enterprise, taken from enterprise or
        // identity.enterprise_code, matches the session's. Its skills come from skills, or from
        // raw.skills when that is missing.
        var local = ReadCoreRuntimeJsonObject("data", "skill_workspace.json");
        var localEnterprise = FirstNonEmpty(NodeString(local?["enterprise"]), NodeString(local?["identity"]?["enterprise_code"]));
        if (local is not null && string.Equals(localEnterprise, enterprise, StringComparison.OrdinalIgnoreCase))
        {
            var cachedSkills = local["skills"] as JsonArray ?? local["raw"]?["skills"] as JsonArray;
            if (TryResolveSkillCloudScope(cachedSkills, toolName, out var cachedCloud))
                return cachedCloud;
        }
        try
        {
            // The remote workspace is fetched only when there is no session workspace and no cache
            // for this enterprise. Otherwise workspace stays null, and the matcher returns false
            // because those sources were already consulted without a match.
            var workspace = sessionWorkspace is null && (local is null || !string.Equals(localEnterprise, enterprise, StringComparison.OrdinalIgnoreCase))
                ? await SkillWorkspaceEnvelopeAsync(enterprise) : null;
            var skills = workspace?["skills"] as JsonArray ?? workspace?["raw"]?["skills"] as JsonArray;
            if (TryResolveSkillCloudScope(skills, toolName, out var cloud))
                return cloud;
        }
        catch
        {
            // 云端目录暂不可读时仍回退到当前本机能力源。
        }
        try
        {
            // Core health is the last source. A core that is unreachable yields null tools, and
            // resolution falls through to the cloud default.
            var health = await SocketHealthAsync();
            if (TryResolveSkillCloudScope(health?["supported_tools"] as JsonArray, toolName, out var cloud))
                return cloud;
        }
        catch
        {
            // 健康探测临时失败不应抹掉 Cloud 优先语义。
        }
        // No source lists the tool, so execution defaults to cloud.
        return true;
    }

    /// <summary>
    /// Returns true only when an entry matching toolName was found, and then cloud holds that
    /// entry's verdict. The out value is preset to true, and the first matching entry wins.
    /// </summary>
    private static bool TryResolveSkillCloudScope(JsonArray? skills, string toolName, out bool cloud)
    {
        cloud = true;
        if (skills is null) return false;
        foreach (var node in skills)
        {
            if (node is not JsonObject item) continue;
            // The code is taken as the first non-empty value of skill_code, tool_name, skill_name
            // and code, and compared with toolName case-insensitively.
            var code = FirstNonEmpty(NodeString(item["skill_code"]), NodeString(item["tool_name"]), NodeString(item["skill_name"]), NodeString(item["code"]));
            if (!string.Equals(code, toolName, StringComparison.OrdinalIgnoreCase)) continue;
            var scope = FirstNonEmpty(NodeString(item["execution_scope"]), NodeString(item["runnable_scope"]), NodeString(item["scope"])).Trim().ToLowerInvariant();
            var runtimeType = NodeString(item["runtime_type"]).Trim().ToLowerInvariant();
            // scope 与 runtime_type 均为空时回到 Cloud。
            cloud = scope is "crab_cloud" or "cloud" || runtimeType is "python_cloud" or "cloud_skill" or "cloud_handler" or "external_http" or "llm_provider";
            // Worked cases: scope "local" gives false; scope empty with runtime_type
            // "external_http" gives true; both empty give true; scope "local" with an unknown
            // runtime_type stays false.
            if (!cloud && scope.Length == 0 && runtimeType.Length == 0) cloud = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The report starts out not ready with a generic error code. Each branch either marks it ready
    /// or adds entries to missing_dependencies before returning it.
    /// </summary>
    private async Task<JsonObject> InspectSkillRuntimeReadinessAsync(string toolName, string adapterName, JsonObject? knownSkill = null)
    {
        var result = new JsonObject
        {
            ["schema"] = "wincrabshell.skill_runtime_readiness.v1",
            ["skill_code"] = toolName,
            ["adapter"] = adapterName,
            ["ready"] = false,
            ["error_code"] = "skill_runtime_requirements_missing",
            ["missing_dependencies"] = new JsonArray(),
            ["repair_actions"] = new JsonArray()
        };
        // Built-in desktop tools have no declared requirements and are ready without any skill
        // lookup.
        if (toolName is "desktop.echo" or "desktop.system.health" or "desktop.workflow.run")
        {
            result["ready"] = true;
            result["error_code"] = null;
            return result;
        }
        // A caller-supplied skill avoids a workspace lookup. A null result leaves requirements
        // null and takes the undeclared branch.
        var skill = knownSkill ?? await FindWorkspaceSkillAsync(toolName, true);
        var requirements = NormalizeObjectNode(skill?["runtime_requirements"]);
        // Requirements that are missing or whose declaration_status is not "declared" are treated
        // the same way: a metadata entry pointing the admin to the dependency declaration.
        if (requirements is null || !string.Equals(NodeString(requirements["declaration_status"]), "declared", StringComparison.OrdinalIgnoreCase))
        {
            AddMissingRequirement(result, new JsonObject
            {
                ["code"] = "runtime_requirements",
                ["label"] = "技能运行依赖声明",
                ["kind"] = "metadata",
                ["repair"] = new JsonObject
                {
                    ["action"] = "open_admin_skill_dependencies",
                    ["label"] = "请管理员在技能管理中补充运行依赖声明"
                }
            });
            // 已安装的旧技能保持可运行；缺失声明仍保留为待管理员补强的风险。
            if (skill?["installed"]?.GetValue<bool>() == true)
            {
                // The skill is marked ready, yet the metadata entry stays in missing_dependencies,
                // so callers see both the warning and what an admin still has to add.
                result["ready"] = true;
                result["error_code"] = null;
                result["warning_code"] = "legacy_skill_runtime_requirements_unverified";
                result["readiness_status"] = "legacy_unverified";
            }
            return result;
        }
        var adapter = (requirements["adapters"] as JsonObject)?[adapterName] as JsonObject;
        if (adapter is null)
        {
            result["error_code"] = "skill_runtime_adapter_not_declared";
            AddMissingRequirement(result, new JsonObject
            {
                ["code"] = $"{adapterName}_adapter",
                ["label"] = $"{adapterName} 运行适配器声明",
                ["kind"] = "metadata",
                ["repair"] = new JsonObject
                {
                    ["action"] = "open_admin_skill_dependencies",
                    ["label"] = "请管理员补充所选运行模式的适配器依赖"
                }
            });
            return result;
        }
        // A cloud adapter is ready once it is declared, and its dependencies are not checked on
        // this machine.
        if (string.Equals(adapterName, "cloud", StringComparison.OrdinalIgnoreCase))
        {
            result["ready"] = true;
            result["error_code"] = null;
            result["distribution"] = adapter["distribution"]?.DeepClone();
            return result;
        }
        foreach (var node in adapter["dependencies"] as JsonArray ?? new JsonArray())
        {
            // A dependency counts as required unless it says required: false. Entries that are not
            // objects are ignored.
            if (node is not JsonObject dependency || !(dependency["required"]?.GetValue<bool>() ?? true)) continue;
            if (!IsLocalDependencyReady(dependency)) AddMissingRequirement(result, dependency);
        }
        // The skill is ready only when no required local dependency was added as missing.
        // Distribution is copied whether or not it is ready.
        var ready = (result["missing_dependencies"] as JsonArray)?.Count == 0;
        result["ready"] = ready;
        result["error_code"] = ready ? null : "skill_runtime_dependency_missing";
        result["distribution"] = adapter["distribution"]?.DeepClone();
        return result;
    }
}
