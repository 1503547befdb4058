/*
 * Local HTTP handlers for proxy relay keys, skill listings and mutations, the assistant, avatars
 * and workflow callbacks, plus a small on-disk record of the local proxy key identity. The
 * handlers share one shape: check the session's "logged_in" flag (answering 502 "session_required"
 * when it is off), read the JSON body, build a payload from request fields, session values and
 * defaults, then forward it either to the cloud API through the envelope helpers or to the core
 * over the socket, and reply through JsonOkAsync or JsonErrorAsync. Skill listings try the current
 * session's projection, then a local workspace copy, then the cloud. The identity record is
 * written through a temporary file and accepted on load only after its key files and derived key
 * id agree.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Resolves where the identity record lives. A blank CoreRuntimeDir falls back to the
    /// application base directory. A relative one is anchored there, so "core" becomes
    /// &lt;base&gt;\core\data\local_proxy_identity.json.
    /// </summary>
    private string LocalProxyIdentityPath()
    {
        var runtime = options.CoreRuntimeDir.Trim();
        if (runtime.Length == 0)
        {
            runtime = AppContext.BaseDirectory;
        }

        // Without this step a relative runtime path would resolve against the process's current
        // directory rather than the application directory.
        if (!Path.IsPathFullyQualified(runtime))
        {
            runtime = Path.Combine(AppContext.BaseDirectory, runtime);
        }

        return Path.Combine(Path.GetFullPath(runtime), "data", "local_proxy_identity.json");
    }

    /// <summary>
    /// Returns the stored identity only when every consistency check passes. A missing file, bad
    /// JSON, mismatched fields or any exception all give null, so callers treat the identity as
    /// absent.
    /// </summary>
    private JsonObject? LoadLocalProxyIdentity(string instanceCode)
    {
        try
        {
            var path = LocalProxyIdentityPath();
            if (!File.Exists(path))
            {
                return null;
            }

            var root = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject;
            // Schema must match exactly. The instance code is compared case-insensitively, so a
            // record written for another desktop instance is ignored.
            if (root is null ||
                !string.Equals(NodeString(root["schema"]), "wincrabshell.local_proxy_identity.v1", StringComparison.Ordinal) ||
                !string.Equals(NodeString(root["desktop_instance_code"]), instanceCode, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var publicKey = NodeString(root["public_key"]).Trim();
            var privateKeyPath = NodeString(root["private_key_path"]).Trim();
            // The private key path must be absolute, the key and its ".pub" companion must both
            // exist, and the trimmed ".pub" text must equal the stored public key.
            if (!Path.IsPathFullyQualified(privateKeyPath) ||
                !File.Exists(privateKeyPath) ||
                !File.Exists(privateKeyPath + ".pub") ||
                !string.Equals(File.ReadAllText(privateKeyPath + ".pub", Encoding.UTF8).Trim(), publicKey, StringComparison.Ordinal))
            {
                return null;
            }

            // Key id is the lowercase hex SHA-256 of the public key's UTF-8 bytes, cut to its
            // first 32 characters (16 bytes). It is derived the same way in
            // SaveLocalProxyIdentity, so a hand-edited key_id or public_key fails here.
            var keyId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(publicKey))).ToLowerInvariant()[..32];
            if (!string.Equals(NodeString(root["key_id"]), keyId, StringComparison.Ordinal))
            {
                return null;
            }

            return root;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the identity record that LoadLocalProxyIdentity later validates: computed key id,
    /// absolute key path and a UTC round-trip ("O") timestamp. Errors other than cleanup failures
    /// propagate to the caller.
    /// </summary>
    private void SaveLocalProxyIdentity(string instanceCode, string publicKey, string privateKeyPath)
    {
        var path = LocalProxyIdentityPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var keyId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(publicKey))).ToLowerInvariant()[..32];
        var root = new JsonObject
        {
            ["schema"] = "wincrabshell.local_proxy_identity.v1",
            ["desktop_instance_code"] = instanceCode,
            ["key_id"] = keyId,
            ["public_key"] = publicKey,
            ["private_key_path"] = Path.GetFullPath(privateKeyPath),
            ["updated_at"] = DateTimeOffset.UtcNow.ToString("O"),
        };

        // The unique temp file sits in the same directory as the target, so the overwrite move
        // replaces the record in one step and readers never see a half-written file.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine, Encoding.UTF8);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, and deleting a missing file
            // does not throw. After a failed write this removes the leftover. Errors here are
            // swallowed so cleanup cannot replace the write's own exception.
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Depth-first search for the first non-empty string under a case-insensitive key, in property
    /// order. A matching key with an empty value does not stop the search; its own value and later
    /// siblings are still searched. Example: {"a":{"id":"x"},"id":"y"} with "id" returns "x",
    /// because "a" is visited first. Returns "" when nothing matches.
    /// </summary>
    private static string FindJsonStringByKey(JsonNode? node, string key)
    {
        if (node is JsonObject obj)
        {
            foreach (var item in obj)
            {
                if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    var value = NodeString(item.Value);
                    if (value.Length > 0) return value;
                }

                var nested = FindJsonStringByKey(item.Value, key);
                if (nested.Length > 0) return nested;
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                var nested = FindJsonStringByKey(item, key);
                if (nested.Length > 0) return nested;
            }
        }

        return "";
    }


    /// <summary>
    /// Registers a proxy relay key with the cloud on behalf of the signed-in session. It needs both
    /// the login flag and a non-empty session token.
    /// </summary>
    private async Task ProxyRelayKeyAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        var token = SessionString("session_token");
        if (token.Length == 0)
        {
            await JsonErrorAsync(context.Response, 502, "session_token_required");
            return;
        }

        var input = await ReadJsonObjectAsync(context.Request);
        // The instance code sent in the body wins; otherwise the code of the session's bound
        // instance is used.
        var instanceCode = FirstNonEmpty(NodeString(input["desktop_instance_code"]), SessionObject("binding")?["instance"]?["instance_code"]?.GetValue<string>());
        if (instanceCode.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "desktop_instance_code_required");
            return;
        }

        // Empty request fields fall back to fixed defaults for relay code, skill code and key
        // options. session_generation falls back to the bound core credential. Key id, public key
        // and comment are passed as given, even when empty.
        var payload = new JsonObject
        {
            ["relay_code"] = FirstNonEmpty(NodeString(input["relay_code"]), "pritatro-proxy-95"),
            ["desktop_instance_code"] = instanceCode,
            ["skill_code"] = FirstNonEmpty(NodeString(input["skill_code"]), "local_proxy_manager"),
            ["session_generation"] = FirstNonEmpty(NodeString(input["session_generation"]), NodeString(SessionObject("binding")?["core_credential"]?["session_generation"])),
            ["key_id"] = NodeString(input["key_id"]),
            ["public_key"] = NodeString(input["public_key"]),
            ["key_comment"] = NodeString(input["key_comment"]),
            ["key_options"] = FirstNonEmpty(NodeString(input["key_options"]), "restrict,port-forwarding"),
        };
        // The status node is cloned because a JsonNode can have only one parent. Attaching the
        // input's node directly to payload would throw.
        if (input["status"] is not null)
        {
            payload["status"] = input["status"]!.DeepClone();
        }

        try
        {
            // A null envelope from the cloud is answered as an empty object rather than as an
            // error.
            var data = await CloudPostEnvelopeAsync("/api/v1/shell/proxy/keys", token, payload);
            await JsonOkAsync(context.Response, data ?? new JsonObject());
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }


    /// <summary>
    /// Lists workspace skills. With ?refresh=true it always asks the cloud. Otherwise it uses the
    /// session projection, then the local workspace copy, and only then the cloud.
    /// </summary>
    private async Task SkillsAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }

        try
        {
            var refresh = string.Equals(context.Request.QueryString["refresh"], "true", StringComparison.OrdinalIgnoreCase);
            var enterpriseCode = SessionString("enterprise_code");
            var workspace = refresh
                ? await SkillWorkspaceEnvelopeAsync(enterpriseCode)
                : CurrentSessionSkillWorkspaceEnvelope()
                    ?? LocalSkillWorkspaceEnvelope(enterpriseCode)
                    ?? await SkillWorkspaceEnvelopeAsync(enterpriseCode);
            // Only sync_source and skills are returned. A missing "_sync_source" is reported as
            // "unknown" and missing skills as an empty array.
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["sync_source"] = workspace?["_sync_source"]?.DeepClone() ?? "unknown",
                ["skills"] = workspace?["skills"]?.DeepClone() ?? new JsonArray(),
            });
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }


    /// <summary>
    /// Relays a chat message to the cloud assistant. After the login check it needs the session's
    /// ai_gateway to report available=true, otherwise it answers 503.
    /// </summary>
    private async Task AssistantMessageAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }
        var aiGateway = SessionObject("ai_gateway");
        if (!(aiGateway?["available"]?.GetValue<bool>() ?? false))
        {
            await JsonErrorAsync(context.Response, 503, "enterprise_ai_gateway_unavailable");
            return;
        }

        var input = await ReadJsonObjectAsync(context.Request);
        var content = TrimOrDefault(input["content"], "");
        if (content.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "content_required");
            return;
        }

        // Without a caller id, the id is "crabshell-assistant-" plus the UTC time as
        // yyyyMMddHHmmss.fffffff.
        var requestID = FirstNonEmpty(NodeString(input["request_id"]), "crabshell-assistant-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss.fffffff"));
        // The caller's context is copied and then overlaid. Enterprise, user, actor and instance
        // fields always come from the session, replacing anything the client sent, while channel
        // is kept when the client supplied one.
        var assistantContext = input["context"]?.DeepClone() as JsonObject ?? new JsonObject();
        assistantContext["channel"] = FirstNonEmpty(NodeString(assistantContext["channel"]), "crabshell_desktop");
        assistantContext["enterprise_code"] = SessionString("enterprise_code");
        assistantContext["user_id"] = SessionString("user_id");
        assistantContext["actor_id"] = SessionString("user_id");
        assistantContext["actor_display_name"] = FirstNonEmpty(SessionString("username"), SessionString("user_id"));
        assistantContext["instance_code"] = SessionObject("binding")?["instance"]?["instance_code"]?.GetValue<string>() ?? "";
        // Cloned because the instance_code node already belongs to assistantContext and cannot
        // gain a second parent.
        assistantContext["desktop_instance_id"] = assistantContext["instance_code"]?.DeepClone();

        // The conversation session key is the explicit "session", then context.conversation_id,
        // then the request id. A message without either therefore starts its own conversation.
        var payload = new JsonObject
        {
            ["request_id"] = requestID,
            ["type"] = FirstNonEmpty(NodeString(input["type"]), "text"),
            ["content"] = content,
            ["session"] = FirstNonEmpty(NodeString(input["session"]), NodeString(assistantContext["conversation_id"]), requestID),
            ["context"] = assistantContext,
        };

        try
        {
            var result = await CloudPostFlexibleEnvelopeAsync("/api/v1/assistant/message", SessionString("session_token"), payload);
            await JsonOkAsync(context.Response, result ?? new JsonObject());
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }


    /// <summary>
    /// Action callbacks use the workflow callback path; only the schema echoed in the reply
    /// differs.
    /// </summary>
    private async Task AssistantActionAsync(HttpListenerContext context)
    {
        await SendAuthCallbackAsync(context, "wincrabshell.assistant_action_callback.v1");
    }


    /// <summary>
    /// Asks the core to update an avatar over the socket.
    /// </summary>
    private async Task AssistantAvatarUpdateAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }

        try
        {
            var input = await ReadJsonObjectAsync(context.Request);
            // If "payload" is present and is an object it is used. Otherwise, including when
            // "payload" is not an object, the whole body is treated as the payload.
            var payload = input["payload"]?.DeepClone() as JsonObject ?? input.DeepClone() as JsonObject ?? new JsonObject();
            // "avatar_id" takes priority over "id"; both are trimmed before the empty check.
            var avatarID = FirstNonEmpty(TrimOrDefault(payload["avatar_id"], ""), TrimOrDefault(payload["id"], ""));
            if (avatarID.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "avatar_id_required");
                return;
            }

            payload["avatar_id"] = avatarID;
            // Defaults to all skills ("*") only when the key is absent. An explicit allowed_skills
            // value, even null, is left as sent.
            if (!payload.ContainsKey("allowed_skills"))
            {
                payload["allowed_skills"] = new JsonArray { "*" };
            }

            var request = new JsonObject
            {
                ["cmd"] = "update_avatar",
                ["payload"] = payload,
            };
            // Waits up to 10 seconds for the core's reply. Only "success" or "accepted" count as
            // success; otherwise the core's error_message, then message, then a fixed code becomes
            // the 502 reason.
            var result = await SendSocketJsonAsync(LegacyResponsePacketType, request, TimeSpan.FromSeconds(10));
            var status = NodeString(result["status"]);
            if (!StringEqualsAny(status, "success", "accepted"))
            {
                await JsonErrorAsync(context.Response, 502, FirstNonEmpty(NodeString(result["error_message"]), NodeString(result["message"]), "update_avatar_failed"));
                return;
            }

            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.assistant_avatar_update.v1",
                ["operation"] = "update_avatar",
                ["avatar_id"] = avatarID,
                ["core_result"] = result,
            });
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }


    /// <summary>
    /// Lists avatars from the core with the same 10-second request and status rules as the update.
    /// </summary>
    private async Task AssistantAvatarsAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }

        try
        {
            var request = new JsonObject
            {
                ["cmd"] = "list_avatars",
            };
            var result = await SendSocketJsonAsync(LegacyResponsePacketType, request, TimeSpan.FromSeconds(10));
            var status = NodeString(result["status"]);
            if (!StringEqualsAny(status, "success", "accepted"))
            {
                await JsonErrorAsync(context.Response, 502, FirstNonEmpty(NodeString(result["error_message"]), NodeString(result["message"]), "list_avatars_failed"));
                return;
            }

            // Items default to an empty array and count to 0 when the core omits them. The full
            // core reply is also passed through as core_result.
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.assistant_avatar_list.v1",
                ["items"] = result["avatars"]?.DeepClone() ?? new JsonArray(),
                ["count"] = result["count"]?.DeepClone() ?? 0,
                ["core_result"] = result,
            });
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }


    /// <summary>
    /// Same callback path as assistant actions, labelled with the workflow schema.
    /// </summary>
    private async Task WorkflowAuthCallbackAsync(HttpListenerContext context)
    {
        await SendAuthCallbackAsync(context, "wincrabshell.workflow_auth_callback.v1");
    }

    /// <summary>
    /// Forwards a workflow step decision to the core. Each field accepts aliases: workflow id from
    /// workflow_id, wf_id or card_id; step from step_id or action_step_id, defaulting to
    /// "manual_input"; action from action or action_id.
    /// </summary>
    private async Task SendAuthCallbackAsync(HttpListenerContext context, string schema)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }

        var input = await ReadJsonObjectAsync(context.Request);
        var workflowID = FirstNonEmpty(NodeString(input["workflow_id"]), NodeString(input["wf_id"]), NodeString(input["card_id"]));
        var stepID = FirstNonEmpty(NodeString(input["step_id"]), NodeString(input["action_step_id"]), "manual_input");
        var action = FirstNonEmpty(NodeString(input["action"]), NodeString(input["action_id"]));
        if (workflowID.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "workflow_id_required");
            return;
        }
        if (stepID.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "step_id_required");
            return;
        }
        if (action.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "action_required");
            return;
        }

        // Parameters come from the first of params, values or injected_parameters that
        // JsonObjectField yields, else an empty object.
        var injectedParameters = JsonObjectField(input["params"]) ?? JsonObjectField(input["values"]) ?? JsonObjectField(input["injected_parameters"]) ?? new JsonObject();
        // The id is sent under both wf_id and workflow_id, and the action passes through
        // NormalizeAssistantAction. The reply echoes the normalized action, not the raw one.
        var callback = new JsonObject
        {
            ["wf_id"] = workflowID,
            ["workflow_id"] = workflowID,
            ["step_id"] = stepID,
            ["action"] = NormalizeAssistantAction(action),
            ["injected_parameters"] = injectedParameters.DeepClone(),
        };

        try
        {
            // No reply from the core is read here. "accepted" only means the send finished within
            // 5 seconds without an exception.
            await SendSocketJsonNoWaitAsync(AuthCallbackPacketType, callback, TimeSpan.FromSeconds(5));
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = schema,
                ["status"] = "accepted",
                ["workflow_id"] = workflowID,
                ["step_id"] = stepID,
                ["action"] = callback["action"]?.DeepClone(),
                ["core_request"] = callback.DeepClone(),
            });
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }

    /// <summary>
    /// Fetches a cloud list and returns just the named field. The enterprise code is escaped and
    /// appended with "?" or "&amp;" depending on whether the path already has a query. For example,
    /// "/x?a=1" becomes "/x?a=1&amp;enterprise_code=E%20C".
    /// </summary>
    private async Task CloudListAsync(HttpListenerContext context, string path, string field, string enterpriseCode)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }

        try
        {
            var sep = path.Contains('?') ? "&" : "?";
            var data = await CloudGetEnvelopeAsync(path + sep + "enterprise_code=" + Uri.EscapeDataString(enterpriseCode), SessionString("session_token"));
            await JsonOkAsync(context.Response, new JsonObject
            {
                [field] = data?[field]?.DeepClone() ?? new JsonArray(),
            });
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }

    /// <summary>
    /// Same source order as SkillsAsync without refresh, but availability is applied to a cloned
    /// skills array before replying, so the cached envelopes are not modified.
    /// </summary>
    private async Task InstalledSkillsAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }

        try
        {
            var data = CurrentSessionSkillWorkspaceEnvelope()
                ?? LocalSkillWorkspaceEnvelope(SessionString("enterprise_code"))
                ?? await SkillWorkspaceEnvelopeAsync(SessionString("enterprise_code"));
            var skills = data?["skills"]?.DeepClone() as JsonArray ?? new JsonArray();
            await ApplySkillAvailabilityAsync(skills);
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["sync_source"] = data?["_sync_source"]?.DeepClone() ?? "unknown",
                ["skills"] = skills,
            });
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }


    /// <summary>
    /// Builds a workspace envelope from the session's core_sync.skills.skills array. It returns
    /// null when that is not an array, so callers move on to the next source. Bundled skills are
    /// merged in, and both sync-source keys are set.
    /// </summary>
    private JsonObject? CurrentSessionSkillWorkspaceEnvelope()
    {
        if (SessionObject("core_sync")?["skills"]?["skills"] is not JsonArray skills)
        {
            return null;
        }

        return EnsureBundledSkillsInWorkspaceEnvelope(new JsonObject
        {
            ["skills"] = skills.DeepClone(),
            ["_sync_source"] = "current_session_projection",
            ["sync_source"] = "current_session_projection",
        });
    }


    /// <summary>
    /// Lists the skill store from the cloud. Only if the cloud call throws does it fall back to the
    /// runtime's skill_store.json cache.
    /// </summary>
    private async Task SkillStoreAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 502, "session_required");
            return;
        }

        try
        {
            JsonObject? data = null;
            try
            {
                data = await CloudGetEnvelopeAsync("/api/v1/crab/skills/store?enterprise_code=" + Uri.EscapeDataString(SessionString("enterprise_code")), SessionString("session_token"));
                if (data is not null)
                {
                    data["_sync_source"] = "crabcloud_skill_store";
                }
            }
            catch
            {
                // The cache is used only when its enterprise, read from "enterprise" or
                // identity.enterprise_code, matches the session case-insensitively. Otherwise data
                // stays null and the reply is empty skills with source "unknown".
                var local = ReadCoreRuntimeJsonObject("data", "skill_store.json");
                var localEnterprise = NodeString(local?["enterprise"]);
                if (localEnterprise.Length == 0)
                {
                    localEnterprise = NodeString(local?["identity"]?["enterprise_code"]);
                }
                if (local is not null && string.Equals(localEnterprise, SessionString("enterprise_code"), StringComparison.OrdinalIgnoreCase))
                {
                    data = local;
                    data["_sync_source"] = "core_runtime_cache";
                }
            }
            var skills = data?["skills"]?.DeepClone() as JsonArray ?? new JsonArray();
            await ApplySkillAvailabilityAsync(skills);
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["sync_source"] = data?["_sync_source"]?.DeepClone() ?? "unknown",
                ["skills"] = skills,
            });
        }
        catch (Exception exc)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exc));
        }
    }

    /// <summary>
    /// Installs a skill. Beyond login it needs the "local_skill" feature; when RequireFeatureAsync
    /// returns false this handler writes nothing further.
    /// </summary>
    private async Task SkillAcquireAsync(HttpListenerContext context)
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
        var skillCode = TrimOrDefault(input["skill_code"], "");
        if (string.IsNullOrWhiteSpace(skillCode))
        {
            await JsonErrorAsync(context.Response, 400, "skill_code_required");
            return;
        }
        // A reported download problem stops the install with 409 and that reason, before any cloud
        // mutation is attempted.
        var downloadFailure = await SkillDownloadFailureAsync(skillCode);
        if (downloadFailure is not null)
        {
            await JsonErrorAsync(context.Response, 409, downloadFailure);
            return;
        }
        await SkillMutationWithCoreSyncAsync(context, "/api/v1/crab/skills/acquire", new JsonObject
        {
            ["enterprise_code"] = SessionString("enterprise_code"),
            ["skill_code"] = skillCode,
            ["action"] = "install",
        }, "skill_acquire");
    }

    /// <summary>
    /// Polls the local adapter's worker status. One 3-second timeout covers both the send and the
    /// body read. The envelope's data.status is returned only on a success code with a non-empty
    /// status; every other outcome, including exceptions, yields "offline".
    /// </summary>
    private async Task<string> AdapterWorkerStatusAsync()
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(options.CrabCoreUrl.TrimEnd('/') + "/pritatro/v1/worker/status"));
            // Asks for the connection to be closed after this request rather than kept alive.
            request.Headers.ConnectionClose = true;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var response = await adapterHttp.SendAsync(request, timeout.Token);
            var raw = await response.Content.ReadAsStringAsync(timeout.Token);
            var envelope = JsonNode.Parse(raw) as JsonObject;
            var status = NodeString(envelope?["data"]?["status"]);
            if (response.IsSuccessStatusCode && status.Length > 0)
            {
                return status;
            }
        }
        catch
        {
        }

        return "offline";
    }

    /// <summary>
    /// Uninstalls through the same acquire endpoint with action "uninstall". Unlike acquire, it
    /// sends the skill code as trimmed even when empty and does no download check.
    /// </summary>
    private async Task SkillUninstallAsync(HttpListenerContext context)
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
        await SkillMutationWithCoreSyncAsync(context, "/api/v1/crab/skills/acquire", new JsonObject
        {
            ["enterprise_code"] = SessionString("enterprise_code"),
            ["skill_code"] = TrimOrDefault(input["skill_code"], ""),
            ["action"] = "uninstall",
        }, "skill_uninstall");
    }
}
