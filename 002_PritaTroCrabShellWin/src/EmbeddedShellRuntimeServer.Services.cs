/*
 * Handles the over-the-air update request and the helpers it relies on. OtaApplyAsync checks the
 * session and takes a non-blocking gate so only one update runs at a time. Depending on scope, it
 * either hands off to the client components path (prepare an updater, answer, then launch it) or
 * reinstalls application UI assets from the cloud catalog or its stored projection, resyncs skills
 * and replaces the web shell bundle. Downloaded archives must meet an HTTPS and sha256 contract,
 * are hashed as written to disk, and are extracted only if no entry escapes the target folder. The
 * rest loads skill availability with a short timeout, traces startup connections and transport
 * state, and defines exception types that carry an HTTP status and error code.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin
{
    internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
    {
        private static readonly TimeSpan SessionRenewalMargin = TimeSpan.FromHours(2);
        private static readonly TimeSpan SessionRenewalPollInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ManagedLocalServicePollInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan RuntimeProjectionSyncRetryInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Application assets are checked for every scope except client_components, so scope only
        /// decides whether the skills and web shell steps run. For example, scope "skills" still
        /// reinstalls stale applications and syncs skills, but leaves the web shell alone.
        /// </summary>
        private async Task OtaApplyAsync(HttpListenerContext context)
        {
            RequireMethod(context, "POST");
            if (!SessionBool("logged_in"))
            {
                await JsonErrorAsync(context.Response, 401, "session_required");
                return;
            }
            // WaitAsync(0) does not queue: a second request gets 409 at once. The gate is taken
            // before the try, so the Release in the finally only ever pairs with a successful
            // wait.
            if (!await otaOperationGate.WaitAsync(0))
            {
                await JsonErrorAsync(context.Response, 409, "ota_update_already_running");
                return;
            }
            try
            {
                var input = await ReadJsonObjectAsync(context.Request);
                // The scope is trimmed and lower-cased, so " Skills " matches "skills". An empty
                // value falls back to "hot" through FirstNonEmpty.
                string scope = FirstNonEmpty(NodeString(input["scope"]).Trim().ToLowerInvariant(), "hot");
                string targetAppId = NodeString(input["application_id"]).Trim();
                if (scope == "client_components")
                {
                    // The client components path returns early but still inside the try. Its
                    // exceptions therefore become 502 here, and the gate is released by the
                    // finally.
                    await ApplyClientComponentsUpdateAsync(context, input);
                    return;
                }
                var updatedApps = new JsonArray();
                string instance = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
                string enterprise = SessionString("enterprise_code");
                string token = SessionString("session_token");
                JsonObject catalog = null;
                // A fresh catalog is fetched only when the session has both a bound instance code
                // and a token. Only a non-empty result is stored as the projection.
                if (instance.Length > 0 && token.Length > 0)
                {
                    catalog = await CloudGetEnvelopeAsync($"/api/v1/applications/catalog?instance_code={Uri.EscapeDataString(instance)}", token);
                    if (catalog is { Count: > 0 })
                    {
                        StoreApplicationCatalogProjection(catalog);
                    }
                }
                // A null or empty cloud answer falls back to the last stored projection, so the
                // step can still run offline.
                if (catalog is null or { Count: 0 }) catalog = CurrentApplicationCatalogProjection();
                // Without an enterprise or instance code the application step is skipped entirely,
                // and updated_applications comes back empty.
                if (catalog != null && enterprise.Length > 0 && instance.Length > 0)
                {
                    var installations = (catalog["installations"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
                    foreach (var inst in installations)
                    {
                        string appId = ApplicationUIAssets.Text(inst["application_id"]);
                        // Installations without an id, or with "enabled" missing or false, are
                        // skipped.
                        if (appId.Length == 0 || !(inst["enabled"]?.GetValue<bool>() ?? false)) continue;
                        // When a target application is named, every other installation is ignored;
                        // the match ignores case.
                        if (targetAppId.Length > 0 && !appId.Equals(targetAppId, StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            var manifest = ApplicationUIAssets.ResolveInstalledManifest(catalog, appId, enterprise, instance);
                            var bundle = manifest["entry"]?["asset_bundle"] as JsonObject;
                            if (bundle == null) continue;
                            ApplicationUIAssets.Validate(bundle);
                            string ver = ApplicationUIAssets.Text(manifest["version"]);
                            // A named application is always reinstalled. Otherwise it is
                            // reinstalled only when the installed assets do not match this
                            // manifest version and bundle. So an app already at "2.1" with
                            // matching assets is left alone.
                            bool forceAppInstall = targetAppId.Length > 0 || !AreApplicationUIAssetsInstalled(appId, ver, bundle);
                            if (forceAppInstall)
                            {
                                await InstallApplicationUIForCurrentSessionAsync(appId, false);
                                updatedApps.Add(appId);
                            }
                        }
                        // In an update of every application a failed one is skipped; asked for by
                        // name, its failure is reported as 502 by the catch below.
                        catch when (targetAppId.Length == 0) { }
                    }
                }
                bool skillsSynced = false;
                // A failed skills sync is swallowed; skills_synced then stays false and the
                // response reports that.
                if (scope is "hot" or "skills" or "all")
                {
                    try
                    {
                        await RefreshCoreSyncProjectionAsync(force: true);
                        skillsSynced = true;
                    }
                    catch { }
                }
                bool webShellUpdated = false;
                if (scope is "hot" or "web_shell" or "all")
                {
                    try
                    {
                        // The bootstrap saved in the session is reused, and it is refreshed from
                        // the cloud only when none is stored.
                        var bootstrap = SessionObject("bootstrap") ?? await RefreshBootstrapProjectionAsync();
                        var version = bootstrap["version"] as JsonObject ?? new JsonObject();
                        var webShellArtifact = (version["artifacts"] as JsonArray)?.OfType<JsonObject>()
                            .FirstOrDefault(item => NodeString(item["code"]).Equals("web_shell", StringComparison.OrdinalIgnoreCase));
                        if (webShellArtifact != null)
                        {
                            // bundle_version takes precedence over version when both are present.
                            string targetWebVer = FirstNonEmpty(
                                NodeString(webShellArtifact["bundle_version"]).Trim(),
                                NodeString(webShellArtifact["version"]).Trim());
                            // The bundle is downloaded only when the target version differs from
                            // the installed one, ignoring case; an equal version means no network
                            // work.
                            if (targetWebVer.Length > 0 && !targetWebVer.Equals(InstalledWebShellBundleVersion(), StringComparison.OrdinalIgnoreCase))
                            {
                                // The server-wide stop token is used, so shutting the server down
                                // cancels the download, but a disconnecting client does not.
                                await DownloadAndInstallWebShellBundleAsync(webShellArtifact, InstalledReleaseVersion(), stop.Token);
                                webShellUpdated = true;
                            }
                        }
                    }
                    // Asked for on its own, a failed web shell update (such as a sha256 mismatch)
                    // is reported as 502 by the catch below.
                    catch when (scope != "web_shell") { }
                }
                // The baseline is recorded even when skills or web shell steps failed silently.
                // The catalog passed in may be null when no catalog was available.
                RecordCurrentStateAsOtaBaseline(catalog);
                var nextSnapshot = BuildLocalOtaSnapshot();
                // reload_recommended follows webShellUpdated, because only a new shell bundle
                // needs the interface to reload. The other message quotes counts taken from the
                // new snapshot.
                await JsonOkAsync(context.Response, new JsonObject
                {
                    ["status"] = "applied",
                    ["updated_applications"] = updatedApps,
                    ["skills_synced"] = skillsSynced,
                    ["web_shell_updated"] = webShellUpdated,
                    ["reload_recommended"] = webShellUpdated,
                    ["message"] = webShellUpdated ? "应用、技能与壳层界面热更新已完成，即将刷新界面生效。" : $"热更新完成：已同步最新应用（{nextSnapshot["installed_application_count"]} 个）与技能库（{nextSnapshot["synced_skill_count"]} 项），无需重启即可使用。",
                    ["ota"] = nextSnapshot
                });
            }
            catch (Exception ex)
            {
                await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
            }
            finally
            {
                otaOperationGate.Release();
            }
        }

        /// <summary>
        /// The client_components update shared by /api/ota/apply and /api/client-update; the caller
        /// holds its own gate and turns exceptions into 502.
        /// </summary>
        private async Task ApplyClientComponentsUpdateAsync(HttpListenerContext context, JsonObject input)
        {
            // force defaults to false, so running local jobs block the update with a 409 unless
            // the caller confirms a forced restart.
            bool forceRestart = JsonBool(input["force"], false);
            int activeJobs = CountActiveLocalJobs();
            if (activeJobs > 0 && !forceRestart)
            {
                await JsonErrorAsync(context.Response, 409, $"当前有 {activeJobs} 个任务正在运行，请等待任务完成或确认强制重启更新。");
                return;
            }
            // Unlike the web shell path, the bootstrap is always refreshed here, so the release
            // version and artifact list are current.
            var bootstrap = await RefreshBootstrapProjectionAsync();
            var version = bootstrap["version"] as JsonObject ?? new JsonObject();
            string releaseVersion = NodeString(version["current_version"]).Trim();
            var artifact = (version["artifacts"] as JsonArray)?.OfType<JsonObject>()
                .FirstOrDefault(item => NodeString(item["code"]).Equals("desktop_components", StringComparison.OrdinalIgnoreCase));
            if (artifact == null)
            {
                await JsonErrorAsync(context.Response, 409, "desktop_component_release_unavailable");
                return;
            }
            // Download and preparation finish before any success response. A failure propagates to
            // the caller's 502, and no restart is scheduled.
            var prepared = await DownloadAndPrepareComponentUpdateAsync(artifact, releaseVersion, stop.Token);
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["status"] = "restart_pending",
                ["release_version"] = releaseVersion,
                ["message"] = "更新包校验完成，WinCrabShell 即将重启并完成升级。"
            });
            // The updater is started in the background after a 1.2-second delay. This gives the
            // restart_pending response, already written above, time to reach the client before the
            // process is replaced.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1200);
                LaunchComponentUpdater(prepared.UpdaterPath, prepared.ScriptPath, releaseVersion);
            });
        }

        /// <summary>
        /// Contract: an absolute HTTPS url, a 64-character hex sha256, a positive byte count and a
        /// non-empty version. Any miss throws before anything is written to disk.
        /// </summary>
        private async Task DownloadAndInstallWebShellBundleAsync(JsonObject artifact, string baseReleaseVersion, CancellationToken cancellationToken)
        {
            string downloadURL = NodeString(artifact["url"]).Trim();
            // The hash is upper-cased here, and the later comparison also ignores case, so a
            // lower-case manifest hash matches.
            string expectedHash = NodeString(artifact["sha256"]).Trim().ToUpperInvariant();
            long expectedBytes = artifact["bytes"]?.GetValue<long>() ?? 0L;
            string bundleVersion = FirstNonEmpty(NodeString(artifact["bundle_version"]).Trim(), NodeString(artifact["version"]).Trim());
            if (!Uri.TryCreate(downloadURL, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("web_shell_update_https_url_required");
            }
            if (expectedHash.Length != 64 || expectedHash.Any(ch => !Uri.IsHexDigit(ch)) || expectedBytes <= 0 || bundleVersion.Length == 0)
            {
                throw new InvalidOperationException("web_shell_update_integrity_contract_invalid");
            }
            var webShellRoot = Path.Combine(OtaStateRoot(), "web-shell");
            // Each call downloads into its own fresh staging folder, so leftover files from an
            // earlier run cannot collide. The finally removes the folder on success and on
            // failure.
            var stagingRoot = Path.Combine(webShellRoot, "staging-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingRoot);
            string archivePath = Path.Combine(stagingRoot, "web-shell.zip");
            try
            {
                await DownloadCheckedArchiveAsync(uri, expectedHash, archivePath, "web_shell_update", cancellationToken);
                // Characters other than letters, digits, '-', '.' and '_' become '_'. So
                // "1.2.3+build/5" becomes "1.2.3_build_5", and the version cannot add path
                // segments.
                string safeVer = new string(bundleVersion.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_').ToArray());
                string targetDir = Path.Combine(webShellRoot, "bundles", safeVer);
                // An existing folder for the same sanitized version is deleted first, so
                // extraction starts from an empty folder instead of mixing in old files.
                if (Directory.Exists(targetDir))
                {
                    Directory.Delete(targetDir, true);
                }
                Directory.CreateDirectory(targetDir);
                ExtractCheckedArchive(archivePath, targetDir, "web_shell_update");
                // Without index.html the call throws before the state file is written, so the
                // recorded bundle stays the previous one.
                if (!File.Exists(Path.Combine(targetDir, "index.html")))
                {
                    throw new InvalidOperationException("web_shell_update_index_missing");
                }
                var state = new JsonObject
                {
                    ["schema"] = "wincrabshell.web_shell_bundle.v1",
                    ["bundle_version"] = bundleVersion,
                    ["base_release_version"] = baseReleaseVersion,
                    ["bundle_root"] = targetDir,
                    ["installed_at"] = DateTimeOffset.UtcNow.ToString("O")
                };
                string statePath = WebShellStatePath();
                Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
                // The state is written to a uniquely named temp file and then moved over the real
                // path. Readers therefore see either the old state or the complete new one, never
                // a partial file.
                string tempState = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                await File.WriteAllTextAsync(tempState, state.ToJsonString(), new UTF8Encoding(false), cancellationToken);
                File.Move(tempState, statePath, true);
            }
            finally
            {
                try { if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true); } catch { }
            }
        }

        /// <summary>
        /// Downloads an update archive and checks its hash on the file as written to disk; only a
        /// match lets extraction start, so a failed download never replaces what is installed.
        /// Errors are named after the kind of update.
        /// </summary>
        private async Task DownloadCheckedArchiveAsync(Uri uri, string expectedHash, string archivePath, string errorPrefix, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // ResponseHeadersRead streams the body straight to disk instead of buffering the
                // whole archive in memory.
                using var response = await artifactHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                // CreateNew throws if the file already exists; the staging folder is new for each
                // call, so this only happens on a reused path.
                using var destination = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await source.CopyToAsync(destination, cancellationToken);
            }
            // The hash is computed by reading the file back after the write streams are disposed,
            // so it covers exactly the bytes on disk.
            using (var archiveStream = File.OpenRead(archivePath))
            {
                string actualHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(archiveStream, cancellationToken));
                if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(errorPrefix + "_sha256_mismatch");
                }
            }
        }

        private static void ExtractCheckedArchive(string archivePath, string targetDir, string errorPrefix)
        {
            using (var archive = System.IO.Compression.ZipFile.OpenRead(archivePath))
            {
                // The prefix ends with a separator so that a sibling such as
                // "C:\data\bundles\v1-evil" does not pass as inside "C:\data\bundles\v1".
                string prefix = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var entry in archive.Entries)
                {
                    // Every entry is checked before anything is extracted, so an archive with
                    // a "../" or rooted entry fails without writing any file outside the
                    // target folder.
                    string target = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                    if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(errorPrefix + "_archive_path_invalid");
                    }
                }
                // Overwrite is enabled, so duplicate entry names in the archive replace each other
                // instead of failing the extraction.
                System.IO.Compression.ZipFileExtensions.ExtractToDirectory(archive, targetDir, true);
            }
        }

        /// <summary>
        /// The request is cancelled after 8 seconds, or earlier when the server stops, because the
        /// timeout source is linked to the stop token. A reply without a "states" object throws.
        /// </summary>
        private async Task<JsonObject> LoadSkillAvailabilityAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, CloudUri("/api/v1/crab/skills/workbench-availability"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionString("session_token"));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var response = await http.SendAsync(request, timeout.Token);
            var data = await DecodeEnvelopeAsync(response);
            return data?["states"] as JsonObject ?? throw new InvalidOperationException("skill_availability_invalid");
        }

        /// <summary>
        /// If loading fails, every skill gets empty status, reason and scope, with
        /// workbench_availability_error set to true. A skill missing from a successful load gets
        /// empty fields with the error flag false.
        /// </summary>
        private async Task ApplySkillAvailabilityAsync(JsonArray skills)
        {
            JsonObject? states = null;
            bool failed = false;
            try { states = await LoadSkillAvailabilityAsync(); }
            catch { failed = true; }
            foreach (var skill in skills.OfType<JsonObject>())
            {
                string code = NodeString(skill["skill_code"]);
                var assessment = states?[code] as JsonObject;
                skill["workbench_availability"] = NodeString(assessment?["status"]);
                skill["availability_reason"] = NodeString(assessment?["reason"]);
                skill["availability_scope"] = NodeString(assessment?["scope"]);
                skill["workbench_availability_error"] = failed;
            }
        }

        /// <summary>
        /// Returns null only when the skill's status is exactly "available". Otherwise it returns a
        /// refusal message built from the reason, or a fallback reason, plus the scope in
        /// parentheses when one is given. A load failure returns its own retry message instead of
        /// throwing.
        /// </summary>
        private async Task<string?> SkillDownloadFailureAsync(string skillCode)
        {
            JsonObject states;
            try { states = await LoadSkillAvailabilityAsync(); }
            catch { return "技能状态读取失败，请稍后重试"; }
            var assessment = states[skillCode] as JsonObject;
            if (NodeString(assessment?["status"]) == "available") return null;
            string reason = NodeString(assessment?["reason"]);
            if (string.IsNullOrWhiteSpace(reason)) reason = "该技能目前没有可用状态记录";
            string scope = NodeString(assessment?["scope"]);
            return "暂不能下载：" + reason + (string.IsNullOrWhiteSpace(scope) ? "" : "（适用范围：" + scope + "）");
        }

        /// <summary>
        /// Matches the SocketsHttpHandler ConnectCallback shape. The attempt label comes from the
        /// X-Shell-Startup-Probe header or is "unknown", and begin, complete or failed are traced
        /// with elapsed milliseconds.
        /// </summary>
        private async ValueTask<Stream> ConnectStartupProbeAsync(SocketsHttpConnectionContext context, CancellationToken token)
        {
            var attempt = context.InitialRequestMessage.Headers.TryGetValues("X-Shell-Startup-Probe", out var values) ? values.FirstOrDefault() : "unknown";
            var watch = Stopwatch.StartNew();
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            TraceLifecycle("health_connect_begin", $"attempt={attempt} destination={context.DnsEndPoint}");
            try
            {
                await socket.ConnectAsync(context.DnsEndPoint, token).ConfigureAwait(false);
                TraceLifecycle("health_connect_complete", $"attempt={attempt} local={socket.LocalEndPoint} remote={socket.RemoteEndPoint} duration_ms={watch.ElapsedMilliseconds}");
                // The stream owns the socket, so disposing the connection closes it. On failure
                // the socket is disposed here before the exception is rethrown.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                TraceLifecycle("health_connect_failed", $"attempt={attempt} duration_ms={watch.ElapsedMilliseconds} canceled={token.IsCancellationRequested} socket_error={(ex as SocketException)?.SocketErrorCode}", ex);
                socket.Dispose();
                throw;
            }
        }

        private void TraceStartupState(string reason)
        {
            try
            {
                int port = new Uri("http://" + options.RuntimeAddr).Port;
                var properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                // Listeners are capped at 16 and connections at 32 to keep the single trace line
                // bounded.
                var listeners = properties.GetActiveTcpListeners().Where(p => p.Port == port).Take(16);
                var connections = properties.GetActiveTcpConnections().Where(c => c.LocalEndPoint.Port == port || c.RemoteEndPoint.Port == port).Take(32)
                    .Select(c => $"{c.LocalEndPoint}>{c.RemoteEndPoint}:{c.State}");
                ThreadPool.GetAvailableThreads(out var workers, out var io);
                // The Status of each background loop task is logged; a loop that was never started
                // shows as empty.
                TraceLifecycle("startup_transport_state", $"reason={reason} accept_loop={loopTask?.Status} worker_loop={workerRecoveryTask?.Status} renewal_loop={sessionRenewalTask?.Status} service_loop={managedLocalServiceTask?.Status} projection_loop={runtimeProjectionSyncTask?.Status} available_workers={workers} available_io={io} pending_work={ThreadPool.PendingWorkItemCount} listeners=[{string.Join(",", listeners)}] tcp=[{string.Join(",", connections)}]");
            }
            catch (Exception ex) { TraceLifecycle("startup_transport_state_failed", null, ex); }
        }

        private sealed record PresentationDispatchStage(string StagedSourcePath, string StagedOutputPath, string RequestedOutputPath);

        /// <summary>
        /// The error code doubles as the exception message, and the status is kept for the HTTP
        /// reply.
        /// </summary>
        private sealed class VoiceProfileRequestException(int statusCode, string errorCode) : Exception(errorCode)
        {
            public int StatusCode { get; } = statusCode;
            public string ErrorCode { get; } = errorCode;
        }

        private sealed class WorkflowV1ProxyException(int statusCode, string errorCode) : Exception(errorCode)
        {
            /// <summary>
            /// A status outside 400–599 becomes 502; for example, 200 is reported as 502. A blank
            /// code becomes workflow_proxy_failed, and any other code is trimmed.
            /// </summary>
            public int StatusCode { get; } = statusCode is >= 400 and <= 599 ? statusCode : 502;
            public string ErrorCode { get; } = string.IsNullOrWhiteSpace(errorCode) ? "workflow_proxy_failed" : errorCode.Trim();
        }
    }
}
