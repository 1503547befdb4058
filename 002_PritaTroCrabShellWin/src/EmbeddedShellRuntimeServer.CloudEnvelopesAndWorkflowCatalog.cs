/*
 * Connects the desktop shell's local server to the cloud service and to the Core Runtime folder on
 * disk. Cloud requests go through one send path that retries once on network errors, and their
 * replies are unwrapped from a code/msg/data envelope. Skill workspace and workflow catalog
 * lookups try the cloud first and fall back to local JSON snapshots, but only when those snapshots
 * match the current session's identity. Workflow detail and template lookups can also use local
 * files first. Local JSON files are read with sharing enabled and written through a temporary
 * file, so a reader sees either the old file or the new one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Walks the JSON tree in place, replacing string values that carry an artifact prefix and
    /// recursing into everything else. A replaced value is not walked again. The cloud prefix is
    /// checked before the desktop prefix.
    /// </summary>
    private async Task HydrateCloudArtifactNodesAsync(JsonNode? node, CancellationToken cancellationToken)
    {
        if (node is JsonObject obj)
        {
            // The keys are copied into an array first because assigning obj[key] while enumerating
            // the object itself would change the collection being enumerated.
            foreach (var key in obj.Select(item => item.Key).ToArray())
            {
                if (obj[key] is JsonValue value && value.TryGetValue<string>(out var text) && text.StartsWith("artifact://cloud/", StringComparison.Ordinal))
                {
                    obj[key] = await DownloadCloudArtifactAsync(text, cancellationToken);
                }
                else if (obj[key] is JsonValue desktopValue && desktopValue.TryGetValue<string>(out var desktopText) && desktopText.StartsWith(DesktopArtifactPrefix, StringComparison.Ordinal))
                {
                    obj[key] = ResolveDesktopArtifactRef(desktopText);
                }
                else
                {
                    await HydrateCloudArtifactNodesAsync(obj[key], cancellationToken);
                }
            }
            return;
        }
        if (node is JsonArray array)
        {
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is JsonValue value && value.TryGetValue<string>(out var text) && text.StartsWith("artifact://cloud/", StringComparison.Ordinal))
                {
                    array[index] = await DownloadCloudArtifactAsync(text, cancellationToken);
                }
                else if (array[index] is JsonValue desktopValue && desktopValue.TryGetValue<string>(out var desktopText) && desktopText.StartsWith(DesktopArtifactPrefix, StringComparison.Ordinal))
                {
                    array[index] = ResolveDesktopArtifactRef(desktopText);
                }
                else
                {
                    await HydrateCloudArtifactNodesAsync(array[index], cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Callers get the unwrapped envelope from DecodeEnvelopeAsync. A failed status or a nonzero
    /// envelope code reaches them as an InvalidOperationException.
    /// </summary>
    private async Task<JsonObject> CloudPutFlexibleEnvelopeAsync(string path, string token, JsonObject payload)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, CloudUri(path));
        // Every cloud request asks the server to close the connection, and CloneRequest keeps that
        // setting on retries.
        request.Headers.ConnectionClose = true;
        // A blank token sends the request without an Authorization header rather than with an
        // empty bearer.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        request.Content = new StringContent(payload.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var response = await SendCloudAsync(request);
        return await DecodeEnvelopeAsync(response);
    }

    private async Task<JsonObject> CloudDeleteFlexibleEnvelopeAsync(string path, string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, CloudUri(path));
        request.Headers.ConnectionClose = true;
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        using var response = await SendCloudAsync(request);
        return await DecodeEnvelopeAsync(response);
    }

    /// <summary>
    /// Makes at most two attempts, 250 ms apart, and only when the first attempt throws
    /// HttpRequestException or IOException. Other exceptions, and HTTP error statuses, pass through
    /// untouched. Long-running calls use the separate governance client. The caller still owns and
    /// disposes the original request.
    /// </summary>
    private async Task<HttpResponseMessage> SendCloudAsync(HttpRequestMessage request, bool longRunning = false, bool emitNetworkErrors = true)
    {
        var client = longRunning ? governanceHttp : http;
        try
        {
            return await client.SendAsync(request);
        }
        catch (HttpRequestException)
        {
            await Task.Delay(250);
            // A request message cannot be sent twice, so the retry uses a fresh copy, which is
            // disposed when this method returns.
            using var retry = CloneRequest(request);
            return await SendCloudRetryAsync(client, retry, emitNetworkErrors);
        }
        catch (IOException)
        {
            await Task.Delay(250);
            using var retry = CloneRequest(request);
            return await SendCloudRetryAsync(client, retry, emitNetworkErrors);
        }
    }

    /// <summary>
    /// The envelope helpers report a failed retry to their own callers, so only the other callers
    /// leave a trace of it here.
    /// </summary>
    private async Task<HttpResponseMessage> SendCloudRetryAsync(HttpClient client, HttpRequestMessage retry, bool emitNetworkErrors)
    {
        try
        {
            return await client.SendAsync(retry);
        }
        catch (Exception exception) when (emitNetworkErrors && exception is HttpRequestException or IOException)
        {
            TraceLifecycle("cloud_network_error", retry.RequestUri?.AbsolutePath, exception);
            throw;
        }
    }

    /// <summary>
    /// Builds a new request with the same method, URI and headers, and a body re-read as a string.
    /// The original Connection header is skipped because ConnectionClose is set directly on the
    /// clone.
    /// </summary>
    private static HttpRequestMessage CloneRequest(HttpRequestMessage request)
    {
        var clone = new HttpRequestMessage(request.Method, request.RequestUri);
        clone.Headers.ConnectionClose = true;
        foreach (var header in request.Headers)
        {
            if (string.Equals(header.Key, "Connection", StringComparison.OrdinalIgnoreCase)) continue;
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        if (request.Content is not null)
        {
            // The body is read again synchronously. Content type is kept, but any charset is
            // replaced with UTF-8, and a missing type defaults to JSON.
            var body = request.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            clone.Content = new StringContent(body, System.Text.Encoding.UTF8, request.Content.Headers.ContentType?.MediaType ?? "application/json");
        }
        return clone;
    }

    private Uri CloudUri(string path)
    {
        // Trailing slashes on the base are removed so that a path starting with "/" joins with a
        // single slash. For example, a base ending "host/" plus "/api/v1/x" gives "host/api/v1/x".
        return new Uri(options.CrabCloudUrl.TrimEnd('/') + path);
    }

    /// <summary>
    /// The result is null only when the cloud fails and the local snapshot is missing or fails its
    /// identity checks.
    /// </summary>
    private async Task<JsonObject?> SkillWorkspaceEnvelopeAsync(string enterpriseCode)
    {
        try
        {
            var cloud = await CloudGetEnvelopeAsync(
                "/api/v1/crab/skills/workspace?enterprise_code=" + Uri.EscapeDataString(enterpriseCode),
                SessionString("session_token"));
            if (cloud is not null)
            {
                // Both sync source keys are written, so readers of either name see where the
                // workspace came from.
                cloud["enterprise"] = enterpriseCode;
                cloud["_sync_source"] = "crabcloud_workspace";
                cloud["sync_source"] = "crabcloud_workspace";
                EnsureBundledSkillsInWorkspaceEnvelope(cloud);
                return cloud;
            }
        }
        catch
        {
            // Core Runtime snapshot is bootstrap fallback, not online authority.
        }
        return LocalSkillWorkspaceEnvelope(enterpriseCode);
    }

    /// <summary>
    /// Accepts the cached workspace only if it was projected for this exact session. Enterprise,
    /// user and instance must match ignoring case, and the session generation must match exactly.
    /// The snapshot also needs a content hash and an expiry that parses and is still in the future.
    /// Otherwise it returns null rather than a stale or foreign workspace.
    /// </summary>
    private JsonObject? LocalSkillWorkspaceEnvelope(string enterpriseCode)
    {
        var root = ReadCoreRuntimeJsonObject("data", "skill_workspace.json");
        if (root is null)
        {
            return null;
        }
        var identity = root["identity"] as JsonObject;
        var authz = root["authorization"] as JsonObject;
        var userID = SessionString("user_id");
        var instanceCode = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        var generation = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]);
        var currentEpoch = NodeString(SessionObject("core_sync")?["adapter"]?["skills"]?["authorization_epoch"]);
        // Each projected value prefers the authorization block, then the identity block. The
        // enterprise can also come from the root field.
        var projectedEnterprise = FirstNonEmpty(NodeString(authz?["enterprise_code"]), NodeString(identity?["enterprise_code"]), NodeString(root["enterprise"]));
        var projectedUser = FirstNonEmpty(NodeString(authz?["user_id"]), NodeString(identity?["user_id"]));
        var projectedInstance = FirstNonEmpty(NodeString(authz?["desktop_instance_code"]), NodeString(identity?["instance_code"]));
        var projectedGeneration = FirstNonEmpty(NodeString(authz?["session_generation"]), NodeString(identity?["session_generation"]));
        var projectedEpoch = NodeString(authz?["authorization_epoch"]);
        var expiresAt = NodeString(authz?["expires_at"]);
        var contentHash = NodeString(authz?["content_hash"]);
        if (!string.Equals(projectedEnterprise, enterpriseCode, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(projectedUser, userID, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(projectedInstance, instanceCode, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(projectedGeneration, generation, StringComparison.Ordinal) ||
            currentEpoch.Length > 0 && !string.Equals(projectedEpoch, currentEpoch, StringComparison.Ordinal) ||
            contentHash.Length == 0 || !DateTimeOffset.TryParse(expiresAt, out var localExpires) || localExpires <= DateTimeOffset.UtcNow)
        {
            return null;
        }
        // Skills may sit at the root or under raw. The node is deep-cloned because a JsonNode can
        // belong to only one parent, and an empty array is used when neither place has skills.
        root["skills"] = (root["skills"] ?? root["raw"]?["skills"])?.DeepClone() ?? new JsonArray();
        EnsureBundledSkillsInWorkspaceEnvelope(root);
        root["_sync_source"] = "core_runtime_cache";
        root["sync_source"] = "core_runtime_cache";
        return root;
    }

    /// <summary>
    /// Serves workflow templates from local snapshots when any match the session. When none match,
    /// the request goes to the cloud proxy, so an empty local folder never answers with an empty
    /// list.
    /// </summary>
    private async Task WorkflowV1TemplatesLocalFirstAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        var items = LoadAuthorizedLocalWorkflowTemplates();
        if (items.Count == 0)
        {
            await WorkflowV1ProxyAsync(context, "/api/v1/workflow-templates");
            return;
        }
        await JsonOkAsync(context.Response, new JsonObject
        {
            ["items"] = items,
            ["sync_source"] = "core_runtime_snapshot"
        });
    }

    /// <summary>
    /// Collects snapshot definitions owned by the session's enterprise and user, keeping one
    /// definition per workflow ID. The newest version wins, and the output is sorted by workflow ID
    /// ignoring case.
    /// </summary>
    private JsonArray LoadAuthorizedLocalWorkflowTemplates()
    {
        var output = new JsonArray();
        var root = Path.Combine(options.CoreRuntimeDir, "data", "workflow_snapshots");
        if (!Directory.Exists(root))
        {
            return output;
        }
        var enterprise = SessionString("enterprise_code");
        var userID = SessionString("user_id");
        var allowedApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The allowed application set stays empty when the session has no application list, and an
        // empty set turns the filter off further down.
        if (SessionObject("core_sync")?["applications"]?["applications"] is JsonArray applications)
        {
            foreach (var node in applications)
            {
                var applicationID = NodeString(node);
                if (applicationID.Length > 0)
                {
                    allowedApps.Add(applicationID);
                }
            }
        }
        var latest = new Dictionary<string, (int Version, JsonObject Definition)>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories))
        {
            var document = ReadJsonObjectFile(path);
            if (document?["snapshots"] is not JsonObject snapshots)
            {
                continue;
            }
            foreach (var entry in snapshots)
            {
                if (entry.Value is not JsonObject snapshot || snapshot["definition"] is not JsonObject definition)
                {
                    continue;
                }
                if (!string.Equals(NodeString(snapshot["enterprise_code"]), enterprise, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(NodeString(snapshot["owner_user_id"]), userID, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var applicationID = FirstNonEmpty(NodeString(snapshot["application_id"]), NodeString(definition["application_id"]));
                // With a filter active, a snapshot whose application ID is empty is skipped,
                // because the empty string is never in the set.
                if (allowedApps.Count > 0 && !allowedApps.Contains(applicationID))
                {
                    continue;
                }
                var workflowID = FirstNonEmpty(NodeString(snapshot["workflow_id"]), NodeString(definition["workflow_id"]));
                if (workflowID.Length == 0)
                {
                    continue;
                }
                // The snapshot's version is preferred over the definition's, with 0 when both are
                // missing. Example: versions 2 and 3 of the same workflow give 3. Two copies with
                // the same version keep the first one enumerated, because the comparison is
                // strict.
                var version = snapshot["version"]?.GetValue<int>() ?? definition["version"]?.GetValue<int>() ?? 0;
                if (!latest.TryGetValue(workflowID, out var existing) || version > existing.Version)
                {
                    // The definition is cloned so it can be added to the output array without
                    // detaching it from its parsed document.
                    latest[workflowID] = (version, definition.DeepClone() as JsonObject ?? new JsonObject());
                }
            }
        }
        foreach (var item in latest.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            output.Add(item.Value.Definition);
        }
        return output;
    }

    /// <summary>
    /// Unlike the workspace, the cloud catalog is stamped with the session enterprise and the user
    /// ID it was requested for.
    /// </summary>
    private async Task<JsonObject?> WorkflowCatalogEnvelopeAsync(string userID, string limit)
    {
        try
        {
            var cloud = await CloudGetEnvelopeAsync("/api/v1/crab/workflow/catalog?user_id=" + Uri.EscapeDataString(userID) + "&limit=" + Uri.EscapeDataString(limit), SessionString("session_token"));
            if (cloud is not null)
            {
                cloud["enterprise"] = SessionString("enterprise_code");
                cloud["user_id"] = userID;
                cloud["_sync_source"] = "crabcloud_workflow_catalog";
                cloud["sync_source"] = "crabcloud_workflow_catalog";
                return cloud;
            }
        }
        catch
        {
            // Core Runtime catalog is bootstrap fallback, not online authority.
        }
        // The workflow folder is tried first. The data folder is used when the first file is
        // missing or does not parse to an object.
        var local = ReadCoreRuntimeJsonObject("workflow", "catalog.json") ?? ReadCoreRuntimeJsonObject("data", "workflow_catalog.json");
        if (local is not null && WorkflowProjectionBelongsToCurrentIdentity(local, userID))
        {
            local["_sync_source"] = "core_runtime_cache";
            local["sync_source"] = "core_runtime_cache";
            return local;
        }
        return null;
    }

    /// <summary>
    /// When any of the three keys is given, the cloud is asked first. An exception from that call
    /// is not caught here and reaches the caller. If the cloud returns null, local definitions are
    /// searched, and then the cloud is asked again. With no keys at all, the local search cannot
    /// match, because MatchesAny needs a non-blank expected value, so the call ends at the cloud
    /// with empty parameters.
    /// </summary>
    private async Task<JsonObject?> WorkflowDetailEnvelopeAsync(string userID, string workflowID, string jobID, string workflowName)
    {
        bool explicitLookup = !(string.IsNullOrWhiteSpace(workflowID) && string.IsNullOrWhiteSpace(jobID)) || !string.IsNullOrWhiteSpace(workflowName);
        if (explicitLookup)
        {
            var fresh = await CloudWorkflowDetailEnvelopeAsync(userID, workflowID, jobID, workflowName);
            if (fresh is not null)
            {
                return fresh;
            }
        }
        var local = FindCoreWorkflowDetail(userID, workflowID, jobID, workflowName);
        if (local is not null)
        {
            local["_sync_source"] = "core_runtime_cache";
            local["sync_source"] = "core_runtime_cache";
            return local;
        }
        return await CloudWorkflowDetailEnvelopeAsync(userID, workflowID, jobID, workflowName);
    }

    private async Task<JsonObject?> CloudWorkflowDetailEnvelopeAsync(string userID, string workflowID, string jobID, string workflowName)
    {
        // All four parameters are always sent, and empty values are sent as empty strings.
        var query = "user_id=" + Uri.EscapeDataString(userID) + "&workflow_id=" + Uri.EscapeDataString(workflowID) + "&job_id=" + Uri.EscapeDataString(jobID) + "&workflow_name=" + Uri.EscapeDataString(workflowName);
        var cloud = await CloudGetEnvelopeAsync("/api/v1/crab/workflow/detail?" + query, SessionString("session_token"));
        if (cloud is not null)
        {
            cloud["_sync_source"] = "crabcloud_workflow_detail";
            cloud["sync_source"] = "crabcloud_workflow_detail";
        }
        return cloud;
    }

    /// <summary>
    /// Searches only the top level of each definitions folder and returns the first file that
    /// belongs to the user and matches. Which file wins among several matches follows the order in
    /// which the file system lists them.
    /// </summary>
    private JsonObject? FindCoreWorkflowDetail(string userID, string workflowID, string jobID, string workflowName)
    {
        foreach (var root in new[] { Path.Combine(options.CoreRuntimeDir, "workflow", "definitions"), Path.Combine(options.CoreRuntimeDir, "data", "workflow_definitions") })
        {
            if (!Directory.Exists(root)) continue;
            foreach (var path in Directory.EnumerateFiles(root, "*.json"))
            {
                var document = ReadJsonObjectFile(path);
                if (document is null) continue;
                if (!WorkflowProjectionBelongsToCurrentIdentity(document, userID)) continue;
                if (WorkflowDetailMatches(document, workflowID, jobID, workflowName))
                {
                    return document;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Ownership needs the projection's user to match; an enterprise it names must match too, so
    /// another user of the same enterprise never passes, and a missing user fails.
    /// </summary>
    private bool WorkflowProjectionBelongsToCurrentIdentity(JsonObject root, string userID)
    {
        var enterprise = SessionString("enterprise_code");
        // The enterprise and user are each taken from the first non-empty field in the listed
        // order, so a root value overrides a nested one.
        var owner = FirstNonEmpty(NodeString(root["enterprise"]), NodeString(root["enterprise_code"]), NodeString(root["identity"]?["enterprise_code"]), NodeString(root["raw"]?["enterprise_code"]));
        var user = FirstNonEmpty(NodeString(root["user_id"]), NodeString(root["request"]?["user_id"]), NodeString(root["identity"]?["user_id"]), NodeString(root["reference"]?["user_id"]), NodeString(root["definition"]?["user_id"]));
        return (owner.Length == 0 || string.Equals(owner, enterprise, StringComparison.OrdinalIgnoreCase))
            && user.Length > 0 && string.Equals(user, userID, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A match on any one of workflow ID, job ID or name is enough. For each key, the reference
    /// block is preferred over the definition block.
    /// </summary>
    private static bool WorkflowDetailMatches(JsonObject root, string workflowID, string jobID, string workflowName)
    {
        var reference = root["reference"] as JsonObject;
        var definition = root["definition"] as JsonObject;
        return MatchesAny(FirstNonEmpty(NodeString(reference?["workflow_id"]), NodeString(definition?["workflow_id"])), workflowID)
            || MatchesAny(FirstNonEmpty(NodeString(reference?["job_id"]), NodeString(definition?["job_id"])), jobID)
            || MatchesAny(FirstNonEmpty(NodeString(reference?["workflow_name"]), NodeString(definition?["workflow_name"])), workflowName);
    }

    private static bool MatchesAny(string actual, string expected)
    {
        return !string.IsNullOrWhiteSpace(actual) && !string.IsNullOrWhiteSpace(expected) && string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    private JsonObject? ReadCoreRuntimeJsonObject(params string[] segments)
    {
        // The runtime directory is spread in front of the segments, so ("data", "x.json") resolves
        // under CoreRuntimeDir/data.
        return ReadJsonObjectFile(Path.Combine([options.CoreRuntimeDir, .. segments]));
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or malformed, and also when its JSON is
    /// not an object, such as an array.
    /// </summary>
    private static JsonObject? ReadJsonObjectFile(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            string raw;
            // Read and delete sharing let the file be opened while another process writes or
            // replaces it.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                raw = reader.ReadToEnd();
            }
            return JsonNode.Parse(raw) as JsonObject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts a bare array or an object with an items array. Anything else, including a parse
    /// failure, yields a new empty array.
    /// </summary>
    private static JsonArray LoadJsonArrayFile(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
            if (node is JsonArray array)
            {
                return array;
            }
            if (node is JsonObject obj && obj["items"] is JsonArray items)
            {
                return items;
            }
        }
        catch
        {
        }
        return [];
    }

    /// <summary>
    /// The JSON is written to a ".tmp" sibling first and then moved over the target, so the target
    /// is never left half-written. An existing file is swapped with File.Replace without keeping a
    /// backup.
    /// </summary>
    private static void WriteJsonArrayFile(string path, JsonArray array)
    {
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }
        var temp = path + ".tmp";
        File.WriteAllText(temp, array.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine, System.Text.Encoding.UTF8);
        if (File.Exists(path))
        {
            File.Replace(temp, path, null);
        }
        else
        {
            File.Move(temp, path);
        }
    }

    /// <summary>
    /// Uses the same temp-file-then-replace sequence as WriteJsonArrayFile, for a JSON object.
    /// </summary>
    private static void WriteJsonObjectFile(string path, JsonObject root)
    {
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }
        var temp = path + ".tmp";
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine, System.Text.Encoding.UTF8);
        if (File.Exists(path))
        {
            File.Replace(temp, path, null);
        }
        else
        {
            File.Move(temp, path);
        }
    }

    /// <summary>
    /// The strict form accepts only a success status together with an envelope code of exactly 0. A
    /// missing code is replaced by the HTTP status, so a 200 reply without a code is rejected. It
    /// returns the data object, or null when data is absent or not an object.
    /// </summary>
    private static async Task<JsonObject?> DecodeStrictEnvelopeAsync(HttpResponseMessage response)
    {
        var raw = await response.Content.ReadAsStringAsync();
        var root = DecodeCloudResponseObject(response, raw);
        var code = root["code"]?.GetValue<int>() ?? (int)response.StatusCode;
        if (!response.IsSuccessStatusCode || code != 0)
        {
            // Only msg is used for the error text, falling back to the reason phrase and then
            // "request_failed".
            var message = root["msg"]?.GetValue<string>();
            if (message is null)
            {
                message = response.ReasonPhrase ?? "request_failed";
            }
            throw new InvalidOperationException(message);
        }
        return root["data"] as JsonObject;
    }

    /// <summary>
    /// The lenient form treats a missing code, 0 or 200 as success when the HTTP status is also a
    /// success. It returns the data object when there is one, and the whole envelope otherwise.
    /// </summary>
    private static async Task<JsonObject> DecodeEnvelopeAsync(HttpResponseMessage response)
    {
        var raw = await response.Content.ReadAsStringAsync();
        var root = DecodeCloudResponseObject(response, raw);
        var code = root["code"]?.GetValue<int>() ?? 0;
        if (!response.IsSuccessStatusCode || code != 0 && code != 200)
        {
            var message = root["msg"]?.GetValue<string>();
            if (message is null)
            {
                // The error text is taken from msg, then message, then the reason phrase, then
                // "request_failed", in that order.
                message = root["message"]?.GetValue<string>() ?? response.ReasonPhrase ?? "request_failed";
            }
            throw new InvalidOperationException(message);
        }
        return root["data"] as JsonObject ?? root;
    }

    /// <summary>
    /// JSON that parses but is not an object, such as an array or a literal, becomes an empty
    /// object, so the callers see no code and no data.
    /// </summary>
    private static JsonObject DecodeCloudResponseObject(HttpResponseMessage response, string raw)
    {
        try
        {
            return JsonNode.Parse(raw) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            // An empty or non-JSON body makes Parse throw. A 404 is then reported as a missing
            // endpoint, and any other status as invalid JSON.
            throw new InvalidOperationException(response.StatusCode == HttpStatusCode.NotFound
                ? "cloud_endpoint_not_found"
                : "cloud_response_invalid_json");
        }
    }
}
