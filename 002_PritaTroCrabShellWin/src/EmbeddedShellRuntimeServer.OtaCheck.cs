/*
 * Works out over-the-air update status for the local shell server and answers the status and check
 * endpoints with it. It compares installed versions of the client, web shell bundle, applications
 * and skills against what the cloud bootstrap, application catalog and skill workspace report.
 * Application changes are found by comparing each app's "version@bundle" string with a baseline
 * file on disk. A check refreshes the cloud data first, then builds a local snapshot and
 * overwrites its application and skill sections with the fresher results. It seeds that baseline
 * the first time, when the file has no applications section.
 */
using System.IO.Compression;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Returns a downloaded web shell bundle file when the state file points at an existing bundle
    /// root and its base release is not older than the installed release; otherwise it returns the
    /// path under webRoot. An empty base version also lets the bundle be used.
    /// </summary>
    private string ResolveEffectiveWebAssetPath(string relativePath)
    {
        // Any error while reading or parsing the state file, or while resolving paths, falls
        // through silently to the built-in webRoot path.
        try
        {
            var statePath = WebShellStatePath();
            if (File.Exists(statePath))
            {
                var state = JsonNode.Parse(File.ReadAllText(statePath)) as JsonObject;
                var baseVersion = NodeString(state?["base_release_version"]).Trim();
                var bundleRoot = NodeString(state?["bundle_root"]).Trim();
                if ((baseVersion.Length == 0 || CompareReleaseVersions(baseVersion, InstalledReleaseVersion()) >= 0)
                    && bundleRoot.Length > 0
                    && Directory.Exists(bundleRoot))
                {
                    var fullRoot = Path.GetFullPath(bundleRoot);
                    var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
                    // The trailing separator makes the check require a path strictly inside the
                    // root, so a relativePath like "..\\other\\x" that resolves outside it is not
                    // served from the bundle. A sibling folder whose name starts with the root's
                    // name is rejected too.
                    if (fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
            }
        }
        catch
        {
        }

        return Path.GetFullPath(Path.Combine(webRoot, relativePath));
    }

    /// <summary>
    /// Returns an empty object when the baseline file is missing, unreadable, or parses to
    /// something that is not a JSON object, so callers never get null.
    /// </summary>
    private JsonObject LoadOtaBaseline()
    {
        try
        {
            var path = OtaBaselinePath();
            if (File.Exists(path))
            {
                return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
            }
        }
        catch
        {
        }
        return new JsonObject();
    }

    /// <summary>
    /// Writes the baseline to a uniquely named temporary file and then moves it over the target.
    /// Readers therefore see either the old file or the complete new one. Errors are swallowed,
    /// which leaves the previous baseline in place.
    /// </summary>
    private void SaveOtaBaseline(JsonObject baseline)
    {
        try
        {
            var path = OtaBaselinePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(tmp, baseline.ToJsonString(), new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Counts jobs in the session whose status, trimmed and lowercased, is one of five in-progress
    /// values. A status of "Running " counts, while "done" or a missing status does not.
    /// </summary>
    private int CountActiveLocalJobs()
    {
        int count = 0;
        // Reading the jobs array under sessionLock keeps it from being enumerated while other code
        // changes the session.
        lock (sessionLock)
        {
            if (session["jobs"] is JsonArray jobs)
            {
                foreach (var job in jobs.OfType<JsonObject>())
                {
                    var status = NodeString(job["status"]).Trim().ToLowerInvariant();
                    if (status is "running" or "pending" or "queued" or "starting" or "in_progress")
                    {
                        count++;
                    }
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Builds the status snapshot from cached session data only, without any network call. A
    /// bootstrap passed in replaces the session's cached one.
    /// </summary>
    private JsonObject BuildLocalOtaSnapshot(JsonObject? bootstrapOverride = null)
    {
        var bootstrap = bootstrapOverride ?? SessionObject("bootstrap") ?? new JsonObject();
        var otaProjection = bootstrap["version"] as JsonObject ?? new JsonObject();
        var localVersion = InstalledReleaseVersion();
        // When the bootstrap gives no current_version, the installed version is used. The
        // comparison below then sees equal versions, and no client update is reported.
        var currentVersion = FirstNonEmpty(NodeString(otaProjection["current_version"]).Trim(), localVersion);
        var artifacts = otaProjection["artifacts"] as JsonArray;
        var componentArtifact = artifacts?.OfType<JsonObject>().FirstOrDefault(item => NodeString(item["code"]).Equals("desktop_components", StringComparison.OrdinalIgnoreCase));
        var webArtifact = artifacts?.OfType<JsonObject>().FirstOrDefault(item => NodeString(item["code"]).Equals("web_shell", StringComparison.OrdinalIgnoreCase));
        // Example: local "1.2.0", current "1.3.0" and a desktop_components artifact present give
        // true. If the artifact is missing, the result is false even when the versions differ.
        bool cloudComponentAvailable = componentArtifact is not null && CompareReleaseVersions(localVersion, currentVersion) < 0;
        var installedWebVersion = InstalledWebShellBundleVersion();
        var targetWebVersion = FirstNonEmpty(NodeString(webArtifact?["bundle_version"]).Trim(), NodeString(webArtifact?["version"]).Trim());
        // This is a plain case-insensitive inequality, not an ordering, so a target older than the
        // installed bundle still counts as an update. An empty installed version against target
        // "7" also counts.
        bool webShellUpdateAvailable = webArtifact is not null && targetWebVersion.Length > 0 && !string.Equals(installedWebVersion, targetWebVersion, StringComparison.OrdinalIgnoreCase);
        var liveCatalog = CurrentApplicationCatalogProjection();
        var (appUpdates, installedApps) = InspectApplicationOtaState(liveCatalog);
        // Passing null means no cloud skill list is compared, so skill_updates is always empty
        // here. Only OtaCheckInternalAsync fills it.
        var (skillUpdates, syncedSkillCount, coreSyncReady) = InspectSkillOtaState(null);

        int busyCount = CountActiveLocalJobs();
        // The client component is left out of the hot count because it is not hot-applied. It is
        // added only to the total. Example: 2 app updates, 1 skill update and a web shell update
        // give hot 4, and total 5 if the client update is also available.
        int hotCount = appUpdates.Count + skillUpdates.Count + (webShellUpdateAvailable ? 1 : 0);
        int totalCount = hotCount + (cloudComponentAvailable ? 1 : 0);

        return new JsonObject
        {
            ["schema"] = "wincrabshell.ota_status.v1",
            ["checked_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["local_version"] = localVersion,
            ["current_version"] = currentVersion,
            ["web_bundle_version"] = FirstNonEmpty(installedWebVersion, "builtin"),
            ["target_web_bundle_version"] = targetWebVersion,
            ["release_notes"] = NodeString(otaProjection["release_notes"]),
            ["force_update"] = JsonBool(otaProjection["force_update"], false),
            ["client_update_available"] = cloudComponentAvailable,
            ["component_available"] = componentArtifact is not null,
            ["component_bytes"] = componentArtifact?["bytes"]?.DeepClone(),
            ["web_shell_update_available"] = webShellUpdateAvailable,
            ["hot_update_available"] = hotCount > 0,
            ["hot_update_count"] = hotCount,
            ["total_update_count"] = totalCount,
            ["busy_job_count"] = busyCount,
            ["can_restart_safely"] = busyCount == 0,
            ["core_sync_ready"] = coreSyncReady,
            ["synced_skill_count"] = syncedSkillCount,
            ["installed_application_count"] = installedApps.Count,
            ["application_updates"] = appUpdates,
            ["installed_applications"] = installedApps,
            ["skill_updates"] = skillUpdates
        };
    }

    /// <summary>
    /// Returns the enabled installed applications and the subset needing attention. Both arrays are
    /// empty when there is no catalog or the session lacks an enterprise code or an instance code.
    /// </summary>
    private (JsonArray Pending, JsonArray Installed) InspectApplicationOtaState(JsonObject? catalog)
    {
        var pending = new JsonArray();
        var installed = new JsonArray();
        if (catalog == null) return (pending, installed);

        var enterpriseCode = SessionString("enterprise_code");
        var instanceCode = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        if (enterpriseCode.Length == 0 || instanceCode.Length == 0) return (pending, installed);

        var baseline = LoadOtaBaseline();
        var appsBaseline = baseline["applications"] as JsonObject ?? new JsonObject();

        var installations = (catalog["installations"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();
        foreach (var inst in installations)
        {
            var appId = ApplicationUIAssets.Text(inst["application_id"]);
            // Only installations whose enabled value is exactly true are inspected.
            if (appId.Length == 0 || inst["enabled"]?.GetValue<bool>() != true)
            {
                continue;
            }

            try
            {
                var manifest = ApplicationUIAssets.ResolveInstalledManifest(catalog, appId, enterpriseCode, instanceCode);
                var targetVersion = ApplicationUIAssets.Text(manifest["version"]);
                var appName = FirstNonEmpty(ApplicationUIAssets.Text(manifest["name"]), ApplicationUIAssets.Text(manifest["title"]), appId);
                var bundle = manifest["entry"]?["asset_bundle"] as JsonObject;
                var targetBundleVersion = bundle != null ? ApplicationUIAssets.Text(bundle["bundle_version"]) : "";

                // Applications without an asset bundle count as ready.
                var assetReady = bundle == null || AreApplicationUIAssetsInstalled(appId, targetVersion, bundle);

                var currentStateBaseline = NodeString(appsBaseline[appId]);
                // Both sides use the "version@bundle_version" form written by
                // RecordCurrentStateAsOtaBaseline. An app without a bundle gives e.g. "2.0.0@".
                var currentExactState = $"{targetVersion}@{targetBundleVersion}";

                installed.Add(new JsonObject
                {
                    ["application_id"] = appId,
                    ["title"] = appName,
                    ["version"] = targetVersion,
                    ["bundle_version"] = targetBundleVersion,
                    ["locally_ready"] = assetReady
                });
                // A missing UI bundle takes precedence and is reported whatever the baseline says.
                // With no baseline entry its current_version is an empty string.
                if (!assetReady)
                {
                    pending.Add(new JsonObject
                    {
                        ["application_id"] = appId,
                        ["title"] = appName,
                        ["current_version"] = currentStateBaseline.Split('@')[0],
                        ["target_version"] = targetVersion,
                        ["bundle_version"] = targetBundleVersion,
                        ["status"] = "ui_bundle_pending",
                        ["summary"] = "云端已发布新界面资源包，可免重启直接热更新"
                    });
                }
                else if (currentStateBaseline.Length > 0 && !string.Equals(currentStateBaseline, currentExactState, StringComparison.OrdinalIgnoreCase))
                {
                    pending.Add(new JsonObject
                    {
                        ["application_id"] = appId,
                        ["title"] = appName,
                        ["current_version"] = currentStateBaseline.Split('@')[0],
                        ["target_version"] = targetVersion,
                        ["bundle_version"] = targetBundleVersion,
                        ["status"] = "version_updated",
                        ["summary"] = $"已从 {currentStateBaseline.Split('@')[0]} 升级至 {targetVersion}"
                    });
                }
            }
            catch
            {
            }
        }
        return (pending, installed);
    }

    /// <summary>
    /// Compares skills reported by the local core sync scan with the cloud skill list. CoreReady is
    /// true when the adapter status is "ok" or at least one skill has synced.
    /// </summary>
    private (JsonArray Pending, int SyncedCount, bool CoreReady) InspectSkillOtaState(JsonArray? liveCloudSkills)
    {
        var pending = new JsonArray();
        var scan = SessionObject("core_sync");
        var syncedSkills = ((scan?["skills"]?["skills"]) as JsonArray)?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();
        var adapterStatus = NodeString(scan?["adapter"]?["status"]);
        bool coreReady = string.Equals(adapterStatus, "ok", StringComparison.OrdinalIgnoreCase) || syncedSkills.Length > 0;

        // Keys are case-insensitive, and a later entry with the same code overwrites an earlier
        // one.
        var currentLocalSkills = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var skill in syncedSkills)
        {
            var code = FirstNonEmpty(NodeString(skill["skill_code"]), NodeString(skill["code"]));
            if (code.Length == 0) continue;
            // Skills without a version are treated as "1.0.0" on both sides. An unversioned local
            // skill therefore matches an unversioned cloud skill.
            var version = FirstNonEmpty(NodeString(skill["version"]), NodeString(skill["release_version"]), "1.0.0");
            currentLocalSkills[code] = version;
        }

        // Only cloud skills are walked, so local skills that no longer exist in the cloud are not
        // reported.
        if (liveCloudSkills != null)
        {
            foreach (var cloudSkill in liveCloudSkills.OfType<JsonObject>())
            {
                var code = FirstNonEmpty(NodeString(cloudSkill["skill_code"]), NodeString(cloudSkill["code"]));
                if (code.Length == 0) continue;
                var title = FirstNonEmpty(NodeString(cloudSkill["name"]), NodeString(cloudSkill["title"]), code);
                var targetVersion = FirstNonEmpty(NodeString(cloudSkill["version"]), NodeString(cloudSkill["release_version"]), "1.0.0");
                var domain = FirstNonEmpty(NodeString(cloudSkill["domain_code"]), NodeString(cloudSkill["domain"]), "desktop.local");

                if (!currentLocalSkills.TryGetValue(code, out var currentVersion))
                {
                    pending.Add(new JsonObject
                    {
                        ["skill_code"] = code,
                        ["title"] = title,
                        ["domain"] = domain,
                        ["current_version"] = "-",
                        ["target_version"] = targetVersion,
                        ["status"] = "new_skill",
                        ["summary"] = "云端新发布技能，一键同步即可在本地使用"
                    });
                }
                else if (!string.Equals(currentVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
                {
                    pending.Add(new JsonObject
                    {
                        ["skill_code"] = code,
                        ["title"] = title,
                        ["domain"] = domain,
                        ["current_version"] = currentVersion,
                        ["target_version"] = targetVersion,
                        ["status"] = "version_updated",
                        ["summary"] = $"技能版本更新：{currentVersion} → {targetVersion}"
                    });
                }
            }
        }

        return (pending, syncedSkills.Length, coreReady);
    }

    /// <summary>
    /// Replaces the whole baseline file with the current version@bundle string of each enabled
    /// application. Apps whose manifest cannot be resolved are omitted, and nothing is written
    /// without a catalog, enterprise code and instance code.
    /// </summary>
    private void RecordCurrentStateAsOtaBaseline(JsonObject? catalog)
    {
        if (catalog == null) return;
        string enterpriseCode = SessionString("enterprise_code");
        string instanceCode = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        if (enterpriseCode.Length == 0 || instanceCode.Length == 0) return;

        var appsBaseline = new JsonObject();
        var installations = (catalog["installations"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? Array.Empty<JsonObject>();
        foreach (var inst in installations)
        {
            var appId = ApplicationUIAssets.Text(inst["application_id"]);
            if (appId.Length == 0 || inst["enabled"]?.GetValue<bool>() != true)
            {
                continue;
            }
            try
            {
                var manifest = ApplicationUIAssets.ResolveInstalledManifest(catalog, appId, enterpriseCode, instanceCode);
                var targetVersion = ApplicationUIAssets.Text(manifest["version"]);
                var bundle = manifest["entry"]?["asset_bundle"] as JsonObject;
                var targetBundleVersion = bundle != null ? ApplicationUIAssets.Text(bundle["bundle_version"]) : "";
                appsBaseline[appId] = $"{targetVersion}@{targetBundleVersion}";
            }
            catch
            {
            }
        }

        SaveOtaBaseline(new JsonObject
        {
            ["updated_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["release_version"] = InstalledReleaseVersion(),
            ["applications"] = appsBaseline
        });
    }

    /// <summary>
    /// Serves the cached snapshot unless the query has refresh=true, in which case it runs the same
    /// full cloud check as a POST to the check endpoint.
    /// </summary>
    private async Task OtaStatusAsync(HttpListenerContext context)
    {
        RequireMethod(context, "GET");
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }

        bool refresh = string.Equals(context.Request.QueryString["refresh"], "true", StringComparison.OrdinalIgnoreCase);
        if (refresh)
        {
            await OtaCheckInternalAsync(context);
        }
        else
        {
            await JsonOkAsync(context.Response, BuildLocalOtaSnapshot());
        }
    }

    /// <summary>
    /// POST entry point that always contacts the cloud. It requires a logged-in session, as the
    /// status endpoint does.
    /// </summary>
    private async Task OtaCheckAsync(HttpListenerContext context)
    {
        RequireMethod(context, "POST");
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }

        await OtaCheckInternalAsync(context);
    }

    /// <summary>
    /// Refreshes the bootstrap first, then tries to fetch the catalog and skills. It builds the
    /// snapshot from the refreshed bootstrap, overlays the fresher application and skill results,
    /// and recomputes the counts. A failure in the bootstrap refresh or later steps outside the
    /// inner try blocks becomes a 502 with the exception message.
    /// </summary>
    private async Task OtaCheckInternalAsync(HttpListenerContext context)
    {
        try
        {
            string? channel = context.Request.QueryString["channel"];
            var bootstrap = await RefreshBootstrapProjectionAsync(channel);
            
            var binding = SessionObject("binding");
            string instance = NodeString(binding?["instance"]?["instance_code"]);
            string enterprise = SessionString("enterprise_code");
            string token = SessionString("session_token");

            // The cached catalog is the fallback when the instance code or token is missing, or
            // the fetch fails or returns null.
            var catalog = CurrentApplicationCatalogProjection();

            if (instance.Length > 0 && token.Length > 0)
            {
                try
                {
                    var freshCatalog = await CloudGetEnvelopeAsync(
                        "/api/v1/applications/catalog?instance_code=" + Uri.EscapeDataString(instance),
                        token);
                    if (freshCatalog != null)
                    {
                        // The fresh catalog is stored so later status calls without refresh see it
                        // too.
                        StoreApplicationCatalogProjection(freshCatalog);
                        catalog = freshCatalog;
                    }
                }
                catch
                {
                }
            }

            // Staying null means the skill fields from BuildLocalOtaSnapshot are kept as they are.
            JsonArray? liveCloudSkills = null;
            if (enterprise.Length > 0)
            {
                try
                {
                    var workspace = await SkillWorkspaceEnvelopeAsync(enterprise);
                    liveCloudSkills = workspace?["skills"] as JsonArray;
                }
                catch
                {
                }
            }

            // Built from the refreshed bootstrap so client and web shell availability reflect the
            // latest cloud data.
            var snapshot = BuildLocalOtaSnapshot(bootstrap);

            if (catalog != null)
            {
                var (appUpdates, installedApps) = InspectApplicationOtaState(catalog);
                snapshot["application_updates"] = appUpdates;
                snapshot["installed_applications"] = installedApps;
                snapshot["installed_application_count"] = installedApps.Count;
                
                // The baseline is seeded only when it has no applications section. Inspection runs
                // before seeding, so the first check reports no version_updated entries, and later
                // checks compare against this first recorded state.
                if (LoadOtaBaseline()["applications"] == null)
                {
                    RecordCurrentStateAsOtaBaseline(catalog);
                }
            }

            if (liveCloudSkills != null)
            {
                var (skillUpdates, syncedCount, coreReady) = InspectSkillOtaState(liveCloudSkills);
                snapshot["skill_updates"] = skillUpdates;
                snapshot["synced_skill_count"] = syncedCount;
                snapshot["core_sync_ready"] = coreReady;
            }

            // Recalculate hot update count
            int appCount = (snapshot["application_updates"] as JsonArray)?.Count ?? 0;
            // The counts must be rebuilt because the application and skill arrays may have been
            // replaced above. The snapshot's own web shell and client flags are reused, and the
            // total adds the client update on top of the hot count.
            int skillCount = (snapshot["skill_updates"] as JsonArray)?.Count ?? 0;
            bool webShellPending = JsonBool(snapshot["web_shell_update_available"], false);
            bool clientPending = JsonBool(snapshot["client_update_available"], false);

            int hotCount = appCount + skillCount + (webShellPending ? 1 : 0);
            snapshot["hot_update_count"] = hotCount;
            snapshot["hot_update_available"] = hotCount > 0;
            snapshot["total_update_count"] = hotCount + (clientPending ? 1 : 0);

            await JsonOkAsync(context.Response, snapshot);
        }
        catch (Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }
}
