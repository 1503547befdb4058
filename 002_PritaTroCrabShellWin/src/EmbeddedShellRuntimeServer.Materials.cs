/*
 * Keeps a per-account library of personal materials and serves the local HTTP endpoints that read
 * it and stream artifact files. An owner key derived from the session names both the content
 * folder, under the core runtime's artifacts folder, and a library.json under RuntimeStateDir that
 * lists the stored copies. Every read or write of a library file happens inside
 * materialLibraryLock, and records are deep-cloned before the lock is released and the reply is
 * written. Attaching an observation fetches a workflow instance's output from Core, builds a
 * profile from it and the material, then writes it back after reading the library again.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PritaTro.QuadeLix.Shell;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    // A cloud artifact may be up to 128 MiB (DownloadCloudArtifactAsync), so the download gets
    // minutes rather than the seconds of an envelope call.
    const int CloudArtifactRequestTimeoutSec = 300;

    /// <summary>
    /// One folder level and one artifact-ref segment per signed-in (enterprise, user): the first 32
    /// lowercase hex characters of SHA-256("enterprise\nuser"), or "" when signed out.
    /// </summary>
    private string CurrentMaterialOwnerKey()
    {
        // Lowercased because the session identity is compared ignoring case elsewhere, so the
        // same account always maps to the same folder.
        var enterprise = SessionString("enterprise_code").Trim().ToLowerInvariant();
        var user = SessionString("user_id").Trim().ToLowerInvariant();
        // Returns "" when logged_in is false or when either part is empty after trimming.
        if (!SessionBool("logged_in") || enterprise.Length == 0 || user.Length == 0) return "";
        // SHA-256 gives 32 bytes, which is 64 hex characters; the slice keeps the first 32 (16
        // bytes). ToHexString writes uppercase, so the result is lowercased to match the
        // documented form.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(enterprise + "\n" + user))).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// The owner's folder lies under the core runtime's artifacts folder, so its files pass the
    /// runtime containment checks of reveal and image staging.
    /// </summary>
    private string PersonalMaterialContentDirectory(string ownerKey)
    {
        // Rejecting "", "." and "..", and any separator, keeps Path.Combine from climbing out of,
        // or re-rooting away from, the materials folder. A signed-out "" key therefore throws here
        // instead of naming the shared folder.
        if (ownerKey.Length == 0 || ownerKey is "." or ".." || ownerKey.IndexOfAny(['/', '\\']) >= 0)
            throw new InvalidDataException("material_owner_key_invalid");
        var configuredRuntimeDir = options.CoreRuntimeDir.Trim();
        // A relative CoreRuntimeDir is resolved against the program folder, not the current
        // directory.
        var runtimeDir = Path.GetFullPath(Path.IsPathFullyQualified(configuredRuntimeDir)
            ? configuredRuntimeDir
            : Path.Combine(AppContext.BaseDirectory, configuredRuntimeDir));
        return Path.Combine(runtimeDir, "artifacts", "materials", ownerKey);
    }

    private string MaterialLibraryPath(string ownerKey)
    {
        // The library sits in RuntimeStateDir, apart from the content files. This method does no
        // key check of its own: MaterialsAsync rejects "" first, and
        // PersistPersonalMaterialArtifact calls PersonalMaterialContentDirectory, which throws,
        // before it gets here.
        return Path.Combine(options.RuntimeStateDir, "materials", ownerKey, "library.json");
    }

    /// <summary>
    /// Copies an upload into the owner's content folder and records it in the owner's library.
    /// Returns "" when there is no desktop instance to name in the reference.
    /// </summary>
    private string PersistPersonalMaterialArtifact(string sourcePath, string fileName)
    {
        var instanceCode = CurrentInstanceCode();
        if (instanceCode.Length == 0) return "";
        var ownerKey = CurrentMaterialOwnerKey();
        // A signed-in instance with no owner key throws material_owner_key_invalid here rather
        // than returning "".
        var directory = PersonalMaterialContentDirectory(ownerKey);
        Directory.CreateDirectory(directory);
        // 17 digits of UTC time to the millisecond plus a 32-hex GUID keep two uploads with the
        // same name apart. The copy does not overwrite, so an existing target would throw.
        var storedName = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff") +
                         "-" + Guid.NewGuid().ToString("N") + "-" + fileName;
        var target = Path.Combine(directory, storedName);
        File.Copy(sourcePath, target, false);
        // The form ResolveDesktopArtifactRef accepts: artifact://desktop/<instance>/users/<key>/<name>.
        var artifactRef = DesktopArtifactPrefix + Uri.EscapeDataString(instanceCode) + "/users/" +
                          Uri.EscapeDataString(ownerKey) + "/" + Uri.EscapeDataString(storedName);
        // Size and hash are taken from the copied file, so the record describes exactly what was
        // stored.
        var record = new JsonObject
        {
            ["material_id"] = "material-" + Guid.NewGuid().ToString("N"),
            ["artifact_ref"] = artifactRef,
            ["file_name"] = fileName,
            ["content_type"] = ContentTypeFor(fileName),
            ["size_bytes"] = new FileInfo(target).Length,
            ["sha256"] = FileSha256(target),
            ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        // Only the library update is guarded; a failed copy above leaves nothing to clean up.
        try
        {
            lock (materialLibraryLock)
            {
                var path = MaterialLibraryPath(ownerKey);
                // When ReadJsonObjectFile returns null a fresh root is started. A "materials"
                // value that is not an array is replaced by an empty one, which drops whatever it
                // held.
                var root = ReadJsonObjectFile(path) ?? new JsonObject();
                var materials = root["materials"] as JsonArray ?? [];
                root["schema"] = "wincrabshell.personal_material_library.v1";
                root["materials"] = materials;
                // Newest first, as the voice profile catalog lists them.
                materials.Insert(0, record);
                WriteJsonObjectFile(path, root);
            }
        }
        catch
        {
            // A copy that is not in the library could never be listed or deleted.
            try { File.Delete(target); } catch { }
            throw;
        }
        return artifactRef;
    }

    /// <summary>
    /// Dispatches on the method: GET lists, DELETE removes by material_id, POST accepts only
    /// attach_observation, and anything else gets 405.
    /// </summary>
    private async Task MaterialsAsync(HttpListenerContext context)
    {
        // The key is "" when signed out or when the session lacks an enterprise or user.
        var ownerKey = CurrentMaterialOwnerKey();
        if (ownerKey.Length == 0)
        {
            await JsonErrorAsync(context.Response, 401, "not_logged_in");
            return;
        }
        var libraryPath = MaterialLibraryPath(ownerKey);
        if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            JsonArray materials;
            lock (materialLibraryLock)
            {
                // The clone detaches the array from the parsed root so it can be serialized after
                // the lock is released; count is taken from that same clone.
                materials = ReadJsonObjectFile(libraryPath)?["materials"]?.DeepClone() as JsonArray ?? [];
            }
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.personal_material_library.v1",
                ["materials"] = materials,
                ["count"] = materials.Count,
                ["storage_scope"] = "desktop.local",
            });
            return;
        }
        if (context.Request.HttpMethod.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
        {
            var materialId = (context.Request.QueryString["material_id"] ?? "").Trim();
            if (materialId.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "material_id_required");
                return;
            }
            JsonObject? removed = null;
            lock (materialLibraryLock)
            {
                var root = ReadJsonObjectFile(libraryPath);
                var materials = root?["materials"] as JsonArray ?? [];
                // root! below cannot be null: when the file gives no root, materials is a new
                // empty array and no match is found.
                removed = FindMaterial(materials, materialId);
                if (removed is not null)
                {
                    materials.Remove(removed);
                    WriteJsonObjectFile(libraryPath, root!);
                }
            }
            if (removed is null)
            {
                await JsonErrorAsync(context.Response, 404, "material_not_found");
                return;
            }
            try
            {
                // The record is removed before the file. A reference that does not resolve or a
                // file already gone ends in the empty catch, and the reply still reports deleted.
                File.Delete(ResolveDesktopArtifactRef(NodeString(removed["artifact_ref"])));
            }
            catch
            {
                // The record is gone either way; a file of another instance or already removed
                // stays as it is.
            }
            await JsonOkAsync(context.Response, new JsonObject { ["material_id"] = materialId, ["deleted"] = true });
            return;
        }
        if (!context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            await JsonErrorAsync(context.Response, 405, "method_not_allowed");
            return;
        }
        var input = await ReadJsonObjectAsync(context.Request);
        var action = TrimOrDefault(input["action"], "").ToLowerInvariant();
        // The action is lowercased first, so "Attach_Observation" is accepted too.
        if (action != "attach_observation")
        {
            await JsonErrorAsync(context.Response, 400, "material_action_invalid");
            return;
        }
        var requestedId = TrimOrDefault(input["material_id"], "");
        var workflowInstanceId = TrimOrDefault(input["workflow_instance_id"], "");
        if (requestedId.Length == 0 || workflowInstanceId.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "material_observation_fields_required");
            return;
        }
        JsonObject? material;
        lock (materialLibraryLock)
        {
            // A clone is taken so the profile can be built outside the lock, where Core is called.
            material = FindMaterial(ReadJsonObjectFile(libraryPath)?["materials"] as JsonArray ?? [], requestedId)?.DeepClone() as JsonObject;
        }
        if (material is null)
        {
            await JsonErrorAsync(context.Response, 404, "material_not_found");
            return;
        }
        JsonObject profile;
        try
        {
            // When the callback is set, Core is started or confirmed running before the request.
            if (ensureCoreAsync is not null) await ensureCoreAsync(CancellationToken.None);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(options.CrabCoreUrl.TrimEnd('/') +
                "/pritatro/v1/workflow/instances/detail?workflow_instance_id=" + Uri.EscapeDataString(workflowInstanceId)));
            request.Headers.ConnectionClose = true;
            // Core checks X-Crab-Token against the token in this environment variable, the same
            // header the identity handover sends.
            var desktopToken = Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
            if (!string.IsNullOrWhiteSpace(desktopToken))
            {
                request.Headers.TryAddWithoutValidation("X-Crab-Token", desktopToken.Trim());
            }
            using var response = await adapterHttp.SendAsync(request);
            var envelope = JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
            // A non-success status, a body that is not a JSON object, or a code other than "0" all
            // give 502, with Core's msg when it has one.
            if (!response.IsSuccessStatusCode || envelope is null || NodeString(envelope["code"]) != "0")
            {
                await JsonErrorAsync(context.Response, 502, FirstNonEmpty(NodeString(envelope?["msg"]), "crabcore_workflow_instance_unavailable"));
                return;
            }
            // A reply that succeeds but lacks data.output is a conflict (409) rather than a
            // gateway failure.
            var output = envelope["data"]?["output"] as JsonObject;
            if (output is null)
            {
                await JsonErrorAsync(context.Response, 409, "material_observation_output_missing");
                return;
            }
            profile = MaterialObservation.BuildPersonalMaterialObservationProfile(material, workflowInstanceId, output);
        }
        catch (InvalidOperationException ex)
        {
            // The builder refuses output whose evidence is missing or names another artifact.
            await JsonErrorAsync(context.Response, 409, ex.Message);
            return;
        }
        JsonObject? saved;
        lock (materialLibraryLock)
        {
            // Read again: the library may have changed while Core was asked.
            var root = ReadJsonObjectFile(libraryPath);
            // If the material was deleted while Core was asked, the profile is dropped and 404
            // returned.
            saved = FindMaterial(root?["materials"] as JsonArray ?? [], requestedId);
            if (saved is not null)
            {
                // Any earlier observation profile on the record is replaced.
                saved["observation_profile"] = profile;
                saved["updated_at"] = DateTimeOffset.UtcNow.ToString("O");
                WriteJsonObjectFile(libraryPath, root!);
                saved = saved.DeepClone() as JsonObject;
            }
        }
        if (saved is null)
        {
            await JsonErrorAsync(context.Response, 404, "material_not_found");
            return;
        }
        await JsonOkAsync(context.Response, saved);
    }

    /// <summary>
    /// Matches material_id exactly and case-sensitively; with duplicates only the first, which is
    /// the newest, is returned.
    /// </summary>
    private static JsonObject? FindMaterial(JsonArray materials, string materialId)
    {
        return materials.OfType<JsonObject>()
            .FirstOrDefault(item => string.Equals(NodeString(item["material_id"]), materialId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Needs only logged_in, not an owner key. Cloud references are proxied, desktop references go
    /// through ResolveDesktopArtifactRef, and anything else must be an absolute path inside the
    /// core runtime directory.
    /// </summary>
    private async Task WorkflowArtifactContentAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "not_logged_in");
            return;
        }
        // "ref" is used first; "artifact_ref" is read only when "ref" is absent.
        var requested = (context.Request.QueryString["ref"] ?? context.Request.QueryString["artifact_ref"] ?? "").Trim();
        if (requested.StartsWith("artifact://cloud/", StringComparison.Ordinal))
        {
            await ProxyCloudArtifactContentAsync(context, requested);
            return;
        }
        FileStream data;
        try
        {
            string path;
            if (requested.StartsWith(DesktopArtifactPrefix, StringComparison.Ordinal))
            {
                path = ResolveDesktopArtifactRef(requested);
            }
            else
            {
                // Generated files carry absolute paths; only those inside the core runtime
                // directory are served.
                if (requested.Length == 0 || !Path.IsPathFullyQualified(requested))
                    throw new InvalidDataException("artifact_ref_invalid");
                var configuredRuntimeDir = options.CoreRuntimeDir.Trim();
                // The trailing separator makes the prefix test stop at a folder boundary: with
                // runtime C:\rt, C:\rt2\x.png would match "C:\rt" but not "C:\rt\".
                var runtimeDir = Path.GetFullPath(Path.IsPathFullyQualified(configuredRuntimeDir)
                    ? configuredRuntimeDir
                    : Path.Combine(AppContext.BaseDirectory, configuredRuntimeDir))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath collapses ".." segments before the containment test, so
                // C:\rt\..\other\x fails it.
                path = Path.GetFullPath(requested);
                // Ordinal case-insensitive, in line with Windows path comparison.
                if (!path.StartsWith(runtimeDir, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("artifact_path_outside_runtime");
                if (!File.Exists(path)) throw new FileNotFoundException("artifact_not_found");
            }
            // FileShare.Delete lets a material DELETE remove the file while it is being streamed.
            // The 1 MiB buffer is reused for the copy below.
            data = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1048576, true);
            context.Response.ContentType = ContentTypeFor(path);
        }
        catch (UnauthorizedAccessException ex)
        {
            await JsonErrorAsync(context.Response, 403, ex.Message);
            return;
        }
        catch (FileNotFoundException ex)
        {
            await JsonErrorAsync(context.Response, 404, ex.Message);
            return;
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException)
        {
            // FormatException is a runtime reference whose Base64 segment does not decode.
            await JsonErrorAsync(context.Response, 400, ex is FormatException ? "desktop_artifact_ref_invalid" : ex.Message);
            return;
        }
        using (data)
        {
            context.Response.StatusCode = 200;
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // The length is set before any byte is written, so the client can tell a cut transfer
            // from a complete one.
            context.Response.ContentLength64 = data.Length;
            try
            {
                // The copy is cancelled by the server's stop token when the server shuts down.
                await data.CopyToAsync(context.Response.OutputStream, 1048576, stop.Token);
                context.Response.Close();
            }
            catch
            {
                // Once the body has started no error reply can be sent; the cut connection tells
                // the client the file is incomplete.
                context.Response.Abort();
            }
        }
    }
}
