/*
 * Serves the signed-in user's application catalog, either from a projection cached in the session
 * or from the cloud catalog endpoint, and filters it down to the application IDs that are enabled
 * and authorized. Projections are checked against the session's enterprise, user, instance,
 * session generation, authorization epoch and expiry before they are reused. Each cloud result is
 * also saved as a per-user snapshot on disk, and that snapshot can rebuild a projection later.
 * Session data is guarded by sessionLock and the snapshot file by applicationCatalogSnapshotLock.
 * The same code also forwards workflow requests to the cloud and loads a runtime bundle that is
 * checked against a hash in the release manifest.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using PritaTro.QuadeLix.Shell;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Returns the parsed runtime bundle from the application directory, or null when the file is
    /// absent, rejected or unparseable.
    /// </summary>
    private JsonObject LoadSharedComputeRuntimeBundle()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "shared-compute-runtime-bundle.json");
        if (!File.Exists(path)) return null;
        var manifestPath = Path.Combine(AppContext.BaseDirectory, "release-manifest.json");
        // When a release manifest is present, the bundle is accepted only if its SHA-256 matches
        // the manifest entry for this file. If the entry has no hash, reading the manifest throws,
        // or the hashes differ, the result is null.
        if (File.Exists(manifestPath))
        {
            try
            {
                var manifest = JsonNode.Parse(File.ReadAllText(manifestPath, Encoding.UTF8)) as JsonObject;
                var artifacts = manifest?["artifacts"] as JsonArray ?? new JsonArray();
                // Backslashes in manifest paths become forward slashes before comparison, so
                // "shared-compute-runtime-bundle.json" matches whichever separator style the
                // manifest uses.
                var entry = artifacts.OfType<JsonObject>().FirstOrDefault(item => string.Equals(NodeString(item["path"]).Replace('\\', '/'), "shared-compute-runtime-bundle.json", StringComparison.OrdinalIgnoreCase));
                var expectedHash = NodeString(entry?["sha256"]);
                if (expectedHash.Length == 0) return null;
                using (var stream = File.OpenRead(path))
                {
                    // Convert.ToHexString yields uppercase hex, and the comparison ignores case,
                    // so a lowercase manifest hash still matches.
                    if (!string.Equals(expectedHash, Convert.ToHexString(SHA256.HashData(stream)), StringComparison.OrdinalIgnoreCase)) return null;
                }
            }
            catch { return null; }
        }
        try { return JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject; }
        catch { return null; }
    }

    /// <summary>
    /// Handles the catalog endpoint. It returns 401 without a signed-in session, a cached
    /// projection when one is valid and no refresh was asked for, and otherwise fetches from the
    /// cloud, stores the result and replies with the filtered copy. Any failure becomes a 502.
    /// </summary>
    private async Task ApplicationCatalogAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        // Only a query value of "true", in any case, forces a refresh. Any other value lets the
        // cached projection answer.
        var refresh = string.Equals(context.Request.QueryString["refresh"], "true", StringComparison.OrdinalIgnoreCase);
        var catalogIdentity = ApplicationUIIdentity();
        if (!refresh && CurrentApplicationCatalogProjection() is { } cached)
        {
            await JsonOkAsync(context.Response, cached);
            return;
        }
        var allowedApplicationIDs = CurrentAuthorizedApplicationIDs();
        // With no application list from core sync, the applications pinned in a still-valid
        // projection serve as the fallback. This set is replaced once the cloud answers, so it
        // only holds the earlier state up to that point.
        if (allowedApplicationIDs.Count == 0 &&
            CurrentApplicationCatalogProjection() is not null &&
            SessionObject("application_catalog_projection")?["application_ids"] is JsonArray projectedApplications)
        {
            foreach (var application in projectedApplications)
            {
                var applicationID = NodeString(application);
                if (applicationID.Length > 0) allowedApplicationIDs.Add(applicationID);
            }
        }
        try
        {
            // The caller's full query string, including any refresh flag, is passed through
            // unchanged to the cloud path.
            var query = context.Request.Url?.Query ?? "";
            // A reply with no envelope is a failure, so it never replaces the stored catalog.
            var cloud = await CloudGetEnvelopeAsync("/api/v1/applications/catalog" + query, SessionString("session_token")) is { Count: > 0 } envelope ? envelope : throw new InvalidDataException("application_catalog_response_invalid");
            if (catalogIdentity != ApplicationUIIdentity()) throw new InvalidOperationException("application_ui_session_changed");
            // The cloud answer alone decides the visible IDs: installations that are enabled and
            // have a true authorization for their id@version pair.
            allowedApplicationIDs = AuthorizedCatalogApplicationIDs(cloud);
            // The projection and snapshot are stored before the reply is written, so a following
            // request without refresh gets this result from the cache.
            StoreApplicationCatalogProjection(cloud);
            await JsonOkAsync(context.Response, FilterApplicationCatalogToCurrentDeployment(cloud, allowedApplicationIDs));
        }
        catch (Exception ex)
        {
            // Every failure maps to 502, including an empty envelope and an identity change
            // mid-request, with ExceptionMessage supplying the error code.
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Returns the filtered cached catalog, or null when it no longer fits the current session. A
    /// null result makes callers go back to the cloud.
    /// </summary>
    private JsonObject CurrentApplicationCatalogProjection()
    {
        var cache = SessionObject("application_catalog_projection");
        if (cache?["data"] is not JsonObject data) return null;
        var enterprise = SessionString("enterprise_code");
        var user = SessionString("user_id");
        var instance = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        var generation = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]);
        var epoch = NodeString(SessionObject("core_sync")?["adapter"]?["skills"]?["authorization_epoch"]);
        var cachedEpoch = NodeString(cache["authorization_epoch"]);
        // Enterprise, user and instance are compared ignoring case, and the generation is compared
        // exactly. For example, a projection cached with epoch "7" is dropped once core sync
        // reports "8". If either epoch is empty, that comparison is skipped. A projection with no
        // epoch is kept only when it came from the cloud.
        if (!string.Equals(NodeString(cache["enterprise_code"]), enterprise, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NodeString(cache["user_id"]), user, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NodeString(cache["instance_code"]), instance, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NodeString(cache["session_generation"]), generation, StringComparison.Ordinal) ||
            (cachedEpoch.Length == 0 && NodeString(cache["authority_source"]) != "authenticated_cloud_catalog") ||
            epoch.Length > 0 && cachedEpoch.Length > 0 && !string.Equals(cachedEpoch, epoch, StringComparison.Ordinal) ||
            !DateTimeOffset.TryParse(NodeString(cache["expires_at"]), out var expires) ||
            expires <= DateTimeOffset.UtcNow)
        {
            return null;
        }
        // The result is a fresh set, so adding pinned IDs does not change session state.
        var allowedApplicationIDs = CurrentAuthorizedApplicationIDs();
        // Pinned IDs are merged in when core sync lists nothing, or whenever the projection came
        // from the cloud. In the cloud case the result is the union of both lists.
        if ((allowedApplicationIDs.Count == 0 ||
            NodeString(cache["authority_source"]) == "authenticated_cloud_catalog") &&
            cache["application_ids"] is JsonArray pinnedApplications)
        {
            foreach (var application in pinnedApplications)
            {
                var applicationID = NodeString(application);
                if (applicationID.Length > 0) allowedApplicationIDs.Add(applicationID);
            }
        }
        // An empty allowed set yields null rather than an empty catalog, so the caller refetches.
        return allowedApplicationIDs.Count > 0 ? FilterApplicationCatalogToCurrentDeployment(data, allowedApplicationIDs) : null;
    }

    /// <summary>
    /// Stores a cloud catalog as the session projection and as an on-disk snapshot, then starts UI
    /// asset prewarming in the background.
    /// </summary>
    private void StoreApplicationCatalogProjection(JsonObject data)
    {
        var epoch = NodeString(SessionObject("core_sync")?["adapter"]?["skills"]?["authorization_epoch"]);
        var applicationIDs = AuthorizedCatalogApplicationIDs(data);
        var visibleApplications = new JsonArray();
        // IDs are sorted ignoring case so that the stored list has a stable order.
        foreach (var applicationID in applicationIDs.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)) visibleApplications.Add(applicationID);
        var filtered = FilterApplicationCatalogToCurrentDeployment(data, applicationIDs);
        // The snapshot takes its own deep clone of filtered. A JsonNode can have only one parent,
        // and filtered is attached to the session object just below.
        StoreApplicationCatalogSnapshot(filtered);
        lock (sessionLock)
        {
            session["application_catalog_projection"] = new JsonObject
            {
                ["enterprise_code"] = SessionString("enterprise_code"),
                ["user_id"] = SessionString("user_id"),
                ["instance_code"] = NodeString(session["binding"]?["instance"]?["instance_code"]),
                ["session_generation"] = NodeString(session["binding"]?["core_credential"]?["session_generation"]),
                ["authorization_epoch"] = epoch,
                ["authority_source"] = "authenticated_cloud_catalog",
                ["application_ids"] = visibleApplications,
                ["expires_at"] = session["expires_at"]?.DeepClone(),
                ["cached_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["data"] = filtered
            };
            // The session is saved while sessionLock is still held, so the new projection and the
            // file write stay together.
            SaveSessionUnsafe();
        }
        // Prewarming is fire-and-forget. Its result and any exceptions are not observed here.
        _ = Task.Run(() => PrewarmAuthorizedApplicationUIAssetsAsync());
    }

    /// <summary>
    /// Refreshes the projection in the background. It does nothing when signed out, when the
    /// instance code or token is missing, or when a valid cloud-sourced projection already exists.
    /// </summary>
    private async Task SynchronizeApplicationCatalogProjectionAsync()
    {
        if (!SessionBool("logged_in")) return;
        var instanceCode = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        var token = SessionString("session_token");
        if (instanceCode.Length == 0 || token.Length == 0) return;
        // A projection rebuilt from a snapshot has no authority_source, so it fails this check and
        // is refetched from the cloud.
        if (CurrentApplicationCatalogProjection() is not null && string.Equals(
                NodeString(SessionObject("application_catalog_projection")?["authority_source"]),
                "authenticated_cloud_catalog",
                StringComparison.Ordinal))
        {
            _ = Task.Run(() => PrewarmAuthorizedApplicationUIAssetsAsync());
            return;
        }
        var catalogIdentity = ApplicationUIIdentity();
        try
        {
            // Only instance_code is sent, unlike ApplicationCatalogAsync, which forwards the
            // caller's whole query.
            var cloud = await CloudGetEnvelopeAsync(
                "/api/v1/applications/catalog?instance_code=" + Uri.EscapeDataString(instanceCode),
                token);
            // The result is discarded if it holds no envelope, or if the user signed out or the
            // identity changed during the request. Errors are swallowed because this is a
            // background refresh.
            if (cloud is null or { Count: 0 } || !SessionBool("logged_in") || catalogIdentity != ApplicationUIIdentity()) return;
            StoreApplicationCatalogProjection(cloud);
        }
        catch { }
    }

    private static HashSet<string> AuthorizedCatalogApplicationIDs(JsonObject data)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in data["installations"] as JsonArray ?? new JsonArray())
        {
            var applicationID = NodeString(item?["application_id"]);
            var applicationVersion = NodeString(item?["application_version"]);
            // Missing flags count as false. Both flags must be JSON booleans, because
            // GetValue<bool> throws for other value kinds. If an ID has several installations, one
            // qualifying installation is enough.
            if (applicationID.Length > 0 && item?["enabled"]?.GetValue<bool>() == true &&
                data["authorizations"]?[applicationID + "@" + applicationVersion]?.GetValue<bool>() == true)
                result.Add(applicationID);
        }
        return result;
    }

    /// <summary>
    /// Writes the catalog into the snapshot file, keeping one entry per enterprise, user and
    /// instance. It returns without writing when any of the three is empty.
    /// </summary>
    private void StoreApplicationCatalogSnapshot(JsonObject data)
    {
        var enterprise = SessionString("enterprise_code");
        var user = SessionString("user_id");
        var instance = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        if (enterprise.Length == 0 || user.Length == 0 || instance.Length == 0) return;
        lock (applicationCatalogSnapshotLock)
        {
            var store = ReadApplicationCatalogSnapshotStoreUnsafe();
            var entries = store["entries"] as JsonArray ?? new JsonArray();
            store["entries"] = entries;
            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (var index = entries.Count - 1; index >= 0; index--)
            {
                if (entries[index] is JsonObject entry &&
                    string.Equals(NodeString(entry["enterprise_code"]), enterprise, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NodeString(entry["user_id"]), user, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(NodeString(entry["instance_code"]), instance, StringComparison.OrdinalIgnoreCase))
                {
                    entries.RemoveAt(index);
                }
            }
            // The newest entry goes at the end. The restore path relies on this by scanning the
            // entries in reverse.
            entries.Add(new JsonObject
            {
                ["enterprise_code"] = enterprise,
                ["user_id"] = user,
                ["instance_code"] = instance,
                ["cached_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["data"] = data.DeepClone()
            });
            Directory.CreateDirectory(Path.GetDirectoryName(applicationCatalogSnapshotPath)!);
            File.WriteAllText(applicationCatalogSnapshotPath, store.ToJsonString(new JsonSerializerOptions { WriteIndented = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() }), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Reads the snapshot store without locking; callers hold applicationCatalogSnapshotLock. A
    /// missing, unreadable, unparseable or non-object file yields an empty store, so callers never
    /// see null.
    /// </summary>
    private JsonObject ReadApplicationCatalogSnapshotStoreUnsafe()
    {
        try
        {
            if (!File.Exists(applicationCatalogSnapshotPath))
            {
                return new JsonObject { ["entries"] = new JsonArray() };
            }
            var parsed = JsonNode.Parse(File.ReadAllText(applicationCatalogSnapshotPath, Encoding.UTF8)) as JsonObject;
            if (parsed is null)
            {
                parsed = new JsonObject { ["entries"] = new JsonArray() };
            }
            // A parsed object may lack "entries", so callers still guard with "as JsonArray".
            return parsed;
        }
        catch
        {
            return new JsonObject { ["entries"] = new JsonArray() };
        }
    }

    /// <summary>
    /// Reconciles the session projection at startup or rebind, reading session fields directly
    /// without taking sessionLock. It keeps a matching cloud projection, else rebuilds one from the
    /// newest matching snapshot, else removes it.
    /// </summary>
    private void RestoreApplicationCatalogProjectionFromSnapshotUnsafe()
    {
        var enterprise = SessionStringUnsafe("enterprise_code");
        var user = NodeString(session["user_id"]);
        var instance = NodeString(session["binding"]?["instance"]?["instance_code"]);
        var generation = NodeString(session["binding"]?["core_credential"]?["session_generation"]);
        var epoch = NodeString(session["core_sync"]?["adapter"]?["skills"]?["authorization_epoch"]);
        var allowedApplicationIDs = CurrentAuthorizedApplicationIDs();
        if (session["application_catalog_projection"] is JsonObject cached &&
            string.Equals(NodeString(cached["authority_source"]), "authenticated_cloud_catalog", StringComparison.Ordinal) &&
            string.Equals(NodeString(cached["enterprise_code"]), enterprise, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(NodeString(cached["user_id"]), user, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(NodeString(cached["instance_code"]), instance, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(NodeString(cached["session_generation"]), generation, StringComparison.Ordinal))
        {
            // A matching cloud-sourced projection is kept, and its epoch is moved to the current
            // one. This keeps the epoch comparison in CurrentApplicationCatalogProjection from
            // dropping it on the next read.
            if (epoch.Length > 0) cached["authorization_epoch"] = epoch;
            return;
        }
        // A rebuild needs all five identity values, including a non-empty epoch, because the
        // rebuilt projection has no authority_source.
        if (enterprise.Length == 0 || user.Length == 0 || instance.Length == 0 || generation.Length == 0 || epoch.Length == 0)
        {
            session.Remove("application_catalog_projection");
            return;
        }
        JsonObject catalog = null;
        lock (applicationCatalogSnapshotLock)
        {
            if (ReadApplicationCatalogSnapshotStoreUnsafe()["entries"] is JsonArray entries)
            {
                // Snapshot entries are matched on enterprise, user and instance only. The
                // generation and epoch written into the rebuilt projection come from the current
                // session.
                foreach (var entry in Enumerable.Reverse(entries))
                {
                    if (entry is JsonObject item &&
                        string.Equals(NodeString(item["enterprise_code"]), enterprise, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(NodeString(item["user_id"]), user, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(NodeString(item["instance_code"]), instance, StringComparison.OrdinalIgnoreCase))
                    {
                        catalog = item["data"]?.DeepClone() as JsonObject;
                        break;
                    }
                }
            }
        }
        if (catalog is null)
        {
            session.Remove("application_catalog_projection");
            return;
        }
        // Application IDs from core sync take priority. Only when that list is empty do the
        // snapshot's own installations and authorizations decide.
        if (allowedApplicationIDs.Count == 0)
        {
            allowedApplicationIDs = AuthorizedCatalogApplicationIDs(catalog);
        }
        if (allowedApplicationIDs.Count == 0)
        {
            session.Remove("application_catalog_projection");
            return;
        }
        var filtered = FilterApplicationCatalogToCurrentDeployment(catalog, allowedApplicationIDs);
        var visibleApplications = new JsonArray();
        foreach (var applicationID in allowedApplicationIDs.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            visibleApplications.Add(applicationID);
        }
        // The rebuilt projection has no authority_source. That makes the epoch required in
        // CurrentApplicationCatalogProjection, and SynchronizeApplicationCatalogProjectionAsync
        // will still trigger a fresh cloud fetch.
        session["application_catalog_projection"] = new JsonObject
        {
            ["enterprise_code"] = enterprise,
            ["user_id"] = user,
            ["instance_code"] = instance,
            ["session_generation"] = generation,
            ["authorization_epoch"] = epoch,
            ["application_ids"] = visibleApplications,
            ["expires_at"] = session["expires_at"]?.DeepClone(),
            ["cached_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["data"] = filtered
        };
    }

    /// <summary>
    /// Returns a new case-insensitive set built from core_sync.applications.applications, skipping
    /// empty entries. An absent list gives an empty set.
    /// </summary>
    private HashSet<string> CurrentAuthorizedApplicationIDs()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (SessionObject("core_sync")?["applications"]?["applications"] is JsonArray applications)
        {
            foreach (var application in applications)
            {
                var applicationID = NodeString(application);
                if (applicationID.Length > 0)
                {
                    result.Add(applicationID);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a new catalog limited to the allowed IDs and leaves source unchanged; every kept node
    /// is deep-cloned. Installations are filtered by ID, and then items are filtered by the
    /// id@version pairs of the installations that were kept.
    /// </summary>
    private JsonObject FilterApplicationCatalogToCurrentDeployment(JsonObject source, HashSet<string> allowed)
    {
        var installations = new JsonArray();
        var allowedPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (source["installations"] is JsonArray originalInstallations)
        {
            foreach (var node in originalInstallations)
            {
                if (node is not JsonObject item || !allowed.Contains(NodeString(item["application_id"]))) continue;
                installations.Add(item.DeepClone());
                // With allowed {"a"} and installations a@1 and b@2, only a@1 survives. An item
                // declaring a at version 2 is then dropped in the next loop.
                allowedPairs.Add(NodeString(item["application_id"]) + "@" + NodeString(item["application_version"]));
            }
        }
        var items = new JsonArray();
        if (source["items"] is JsonArray originalItems)
        {
            foreach (var node in originalItems)
            {
                if (node is not JsonObject item) continue;
                // Manifest fields are passed to FirstNonEmpty first, with the item's top-level
                // fields as the second choice.
                var applicationID = FirstNonEmpty(NodeString(item["manifest"]?["application_id"]), NodeString(item["application_id"]));
                var version = FirstNonEmpty(NodeString(item["manifest"]?["version"]), NodeString(item["version"]));
                if (!allowedPairs.Contains(applicationID + "@" + version)) continue;
                items.Add(item.DeepClone());
            }
        }
        var authorizations = new JsonObject();
        // Authorizations are rebuilt as true for every kept installation pair, not copied from the
        // source.
        foreach (var pair in allowedPairs) authorizations[pair] = true;
        var readiness = new JsonObject();
        if (source["readiness"] is JsonObject sourceReadiness)
        {
            // Readiness is copied only for allowed IDs that have a key in the source readiness
            // object.
            foreach (var applicationId in allowed)
            {
                if (sourceReadiness[applicationId] is JsonNode value) readiness[applicationId] = value.DeepClone();
            }
        }
        return new JsonObject
        {
            ["items"] = items,
            ["installations"] = installations,
            ["authorizations"] = authorizations,
            ["readiness"] = readiness,
            ["sync_source"] = "current_session_projection"
        };
    }

    /// <summary>
    /// Forwards a workflow request to the given cloud path with the session bearer token, and
    /// returns the cloud status, content type and body unchanged. Exception types are mapped to
    /// specific error replies.
    /// </summary>
    private async Task WorkflowV1ProxyAsync(HttpListenerContext context, string cloudPath)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        var token = SessionString("session_token");
        var query = context.Request.Url?.Query ?? "";
        try
        {
            // Methods other than GET, POST, PUT and DELETE throw HttpMethodException, which the
            // catch blocks below turn into an error reply.
            var method = context.Request.HttpMethod.ToUpperInvariant() switch
            {
                "GET" => HttpMethod.Get,
                "POST" => HttpMethod.Post,
                "PUT" => HttpMethod.Put,
                "DELETE" => HttpMethod.Delete,
                _ => throw new HttpMethodException("method_not_allowed")
            };
            using var request = new HttpRequestMessage(method, CloudUri(cloudPath + query));
            request.Headers.ConnectionClose = true;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Only POST and PUT carry a body. It must parse as a JSON object and is re-serialized,
            // so the cloud receives normalized JSON rather than the original bytes.
            if (method == HttpMethod.Post || method == HttpMethod.Put)
            {
                var payload = await ReadJsonObjectAsync(context.Request);
                // Payload validation runs only on paths that ApplicationRoutes marks. Its
                // exceptions are mapped by the catch blocks at the end.
                if (ApplicationRoutes.RequiresOwnedArtifactValidation(cloudPath))
                {
                    ValidateOwnedDesktopArtifactNodes(payload);
                }
                request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
            }
            using var response = await SendCloudAsync(
                request,
                ApplicationRoutes.IsLongRunningCloudPath(cloudPath));
            var raw = await response.Content.ReadAsStringAsync();
            // A 401 from the cloud signs out locally only (remote: false), and the 401 body is
            // still forwarded to the client.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await LogoutCurrentSessionAsync(CancellationToken.None, token, remote: false);
            }
            // After a successful install, the application's UI is installed immediately with
            // requireFresh. Only the "application_ui_not_declared" error is ignored. Any other
            // failure skips the forwarding below, so the client gets an error reply even though
            // the cloud install succeeded.
            if (response.IsSuccessStatusCode && cloudPath == "/api/v1/applications/install")
            {
                var installationEnvelope = JsonNode.Parse(raw) as JsonObject;
                var installedID = NodeString(installationEnvelope?["data"]?["application_id"]);
                if (installedID.Length > 0)
                {
                    try
                    {
                        await InstallApplicationUIForCurrentSessionAsync(installedID, requireFresh: true);
                    }
                    catch (InvalidOperationException exception)
                        when (exception.Message == "application_ui_not_declared")
                    {
                    }
                }
            }
            // The body was read as a string, so it is re-encoded as UTF-8, and the length is set
            // before writing.
            var bytes = Encoding.UTF8.GetBytes(raw);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = response.Content.Headers.ContentType?.ToString() ?? "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.LongLength;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch (UnauthorizedAccessException)
        {
            await JsonErrorAsync(context.Response, 403, "video_production_material_not_owned");
        }
        catch (FileNotFoundException)
        {
            await JsonErrorAsync(context.Response, 409, "video_production_material_missing");
        }
        catch (InvalidDataException)
        {
            await JsonErrorAsync(context.Response, 400, "video_production_material_ref_invalid");
        }
        catch (Exception exception)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(exception));
        }
    }
}
