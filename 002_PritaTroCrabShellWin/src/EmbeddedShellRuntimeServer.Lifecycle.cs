/*
 * Starts and runs the local HTTP runtime that the Shell's embedded UI talks to, and serves
 * installed application UI manifests and asset files from it. The constructor only builds the
 * listener, HTTP clients, locks and gates. StartAsync restores the stored session, binds the
 * listener, starts the background loops on the shared stop token, and then waits until a direct
 * probe of /api/health succeeds. Each accepted request goes to HandleAsync on its own task. A
 * restored signed-in session is refreshed in the background under the account transition gate,
 * which moves restore_status from refreshing to ready or failed. The application UI paths re-check
 * the session identity after their awaits, so a session change during a request becomes a 403.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Resolves an installed application's manifest for the signed-in session and its bound
    /// instance. When requireFresh is false and a cached catalog projection exists, that projection
    /// is used. Otherwise the catalog is fetched from the cloud, stored as the new projection, and
    /// then resolved. Every refusal throws InvalidOperationException with a code as its message.
    /// </summary>
    private async Task<JsonObject> AuthorizedInstalledApplicationManifestAsync(string applicationID, bool requireFresh = false)
    {
        JsonObject? projected = null;
        // Fails unless the session is logged in, expires_at parses, and the expiry is still in the
        // future. Because of short-circuiting, expiry is compared only after it has been parsed.
        if (!(SessionBool("logged_in") && DateTimeOffset.TryParse(SessionString("expires_at"), out var expiry)) || expiry <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("session_required");
        // Captured before any await, so the check after the cloud call can tell whether the
        // session identity changed while the request was in flight.
        var identity = ApplicationUIIdentity();
        var instance = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        if (instance.Length == 0) throw new InvalidOperationException("application_ui_instance_required");
        if (!requireFresh && (projected = CurrentApplicationCatalogProjection()) != null) return ApplicationUIAssets.ResolveInstalledManifest(projected, applicationID, SessionString("enterprise_code"), instance);
        // A null envelope means the cloud gave no usable catalog, and that is reported as the
        // authority being unavailable.
        var catalog = await CloudGetEnvelopeAsync("/api/v1/applications/catalog?instance_code=" + Uri.EscapeDataString(instance), SessionString("session_token")) ?? throw new InvalidOperationException("application_ui_authority_unavailable");
        // A sign-out or identity change during the fetch must not let the catalog fetched for the
        // old session be stored or returned.
        if (!SessionBool("logged_in") || identity != ApplicationUIIdentity()) throw new InvalidOperationException("application_ui_session_changed");
        StoreApplicationCatalogProjection(catalog);
        return ApplicationUIAssets.ResolveInstalledManifest(catalog, applicationID, SessionString("enterprise_code"), instance);
    }

    /// <summary>
    /// Answers with the authorized application UI description plus an asset_base path. If a listed
    /// bundle file is missing on disk, it installs the UI for the current session and authorizes
    /// again. It continues only if the new answer is deeply equal to the first one. A RequireMethod
    /// failure happens outside the try; everything inside the try becomes a 403 with the exception
    /// message.
    /// </summary>
    private async Task ApplicationUIAsync(HttpListenerContext context)
    {
        RequireMethod(context, "GET");
        try
        {
            var value = await AuthorizedApplicationUIAsync(context.Request.QueryString["application_id"] ?? "");
            var bundle = (JsonObject)value["bundle"]!;
            var app = ApplicationUIAssets.Text(value["application_id"]);
            var version = ApplicationUIAssets.Text(value["application_version"]);
            try
            {
                // The returned paths are discarded. A missing file surfaces as
                // application_ui_asset_missing, and any other rejection falls through to the outer
                // 403.
                foreach (var file in ApplicationUIAssets.Strings(bundle["files"]))
                    ApplicationUIAssets.FilePath(Path.Combine(options.RuntimeStateDir, "applications"), app, version, bundle, file);
            }
            catch (InvalidOperationException exception) when (exception.Message == "application_ui_asset_missing")
            {
                await InstallApplicationUIForCurrentSessionAsync(app, true);
                var current = await AuthorizedApplicationUIAsync(app, false);
                if (!JsonNode.DeepEquals(current, value)) throw new InvalidOperationException("application_ui_install_authority_changed");
            }
            // For example, app notes, version 1.2.0 and bundle_version 7 give
            // /application-assets/notes/1.2.0/7/. ApplicationUIAssetAsync splits that prefix back
            // into its segments.
            value["asset_base"] = "/application-assets/" + app + "/" + version + "/" + ApplicationUIAssets.Text(bundle["bundle_version"]) + "/";
            // no-store keeps clients from reusing an answer after the session or catalog has
            // changed.
            context.Response.Headers["Cache-Control"] = "no-store";
            await JsonOkAsync(context.Response, value);
        }
        catch (Exception exception) { await JsonErrorAsync(context.Response, 403, ExceptionMessage(exception)); }
    }

    /// <summary>
    /// Serves one asset file for the currently authorized version of an application. The URL must
    /// name the same application version and bundle version as the current authorization, so a
    /// stale asset URL is refused rather than served.
    /// </summary>
    private async Task ApplicationUIAssetAsync(HttpListenerContext context, string path)
    {
        RequireMethod(context, "GET");
        try
        {
            // Splits into at most four parts so the file part keeps its own slashes. For example,
            // notes/1.2.0/7/js/app.js yields notes, 1.2.0, 7 and js/app.js; fewer parts are
            // rejected.
            var segments = path["/application-assets/".Length..].Split('/', 4);
            if (segments.Length != 4) throw new InvalidOperationException("application_ui_path_invalid");
            // Taken before authorization and the file read, so the check after the read catches a
            // session change during either await.
            var identity = ApplicationUIIdentity();
            var value = await AuthorizedApplicationUIAsync(segments[0]);
            var bundle = (JsonObject)value["bundle"]!;
            if (segments[1] != ApplicationUIAssets.Text(value["application_version"]) || segments[2] != ApplicationUIAssets.Text(bundle["bundle_version"]))
                throw new InvalidOperationException("application_ui_version_not_current");
            var file = ApplicationUIAssets.FilePath(Path.Combine(options.RuntimeStateDir, "applications"), segments[0], segments[1], bundle, segments[3]);
            var bytes = await File.ReadAllBytesAsync(file);
            // Bytes read for a session that has since signed out or changed identity are dropped,
            // and the request gets a 403 instead.
            if (!SessionBool("logged_in") || identity != ApplicationUIIdentity()) throw new InvalidOperationException("application_ui_session_changed");
            context.Response.ContentType = ContentTypeFor(file);
            context.Response.Headers["Cache-Control"] = "no-store";
            // nosniff makes the browser keep the Content-Type that ContentTypeFor chose for the
            // file.
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // The whole file is buffered in memory, so the exact length is known before the body
            // is written.
            context.Response.ContentLength64 = bytes.LongLength;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch (Exception exception) { await JsonErrorAsync(context.Response, 403, ExceptionMessage(exception)); }
    }

    /// <summary>
    /// Only builds state. Nothing listens or writes to disk until StartAsync, and the optional
    /// delegates are stored as given, including null.
    /// </summary>
    public EmbeddedShellRuntimeServer(ShellHostOptions options, Func<CancellationToken, Task>? ensureCoreAsync = null, Func<string, string, string, string, CancellationToken, Task>? configureCoreIdentityAsync = null, Func<CancellationToken, Task>? restartLocalExecutionAsync = null)
    {
        this.options = options;
        this.ensureCoreAsync = ensureCoreAsync;
        this.configureCoreIdentityAsync = configureCoreIdentityAsync;
        this.restartLocalExecutionAsync = restartLocalExecutionAsync;
        webRoot = Path.Combine(AppContext.BaseDirectory, "web");
        sessionStorePath = Path.Combine(options.RuntimeStateDir, "account_session.json");
        applicationCatalogSnapshotPath = Path.Combine(options.RuntimeStateDir, "application_catalog_snapshots.json");
        listener = new HttpListener();
        stop = new CancellationTokenSource();
        // Cloud clients may go through the system proxy; their timeouts must exceed the per-call
        // deadlines of the callers. Core is on loopback and the artifact transfers carry their own
        // deadlines, so those two clients never time out by themselves.
        http = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };
        governanceHttp = new HttpClient(new HttpClientHandler()) { Timeout = TimeSpan.FromMinutes(10) };
        adapterHttp = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        artifactHttp = new HttpClient(new HttpClientHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        startedAt = DateTimeOffset.UtcNow;
        sessionLock = new object();
        applicationCatalogSnapshotLock = new object();
        voiceProfileLock = new object();
        materialLibraryLock = new object();
        mediaAuthLock = new object();
        // Each gate is a SemaphoreSlim with one slot, so it admits a single holder at a time and
        // can be held across awaits, which a lock statement cannot.
        workerRecoveryGate = new SemaphoreSlim(1, 1);
        sessionRenewalGate = new SemaphoreSlim(1, 1);
        accountSessionTransitionGate = new SemaphoreSlim(1, 1);
        managedLocalServiceGate = new SemaphoreSlim(1, 1);
        runtimeProjectionSyncGate = new SemaphoreSlim(1, 1);
        clientUpdateGate = new SemaphoreSlim(1, 1);
        otaOperationGate = new SemaphoreSlim(1, 1);
        // Process entries are looked up by key without regard to letter case.
        mediaAuthProcesses = new Dictionary<string, Process>(StringComparer.OrdinalIgnoreCase);
        eventClients = new ConcurrentDictionary<Guid, HttpListenerResponse>();
        session = new JsonObject();
        // Trailing slashes on RuntimeAddr are trimmed so the prefix ends in exactly one slash,
        // which HttpListener requires.
        listener.Prefixes.Add($"http://{options.RuntimeAddr.TrimEnd('/')}/");
    }

    /// <summary>
    /// The caller's token only bounds the readiness wait. The loops started here run on the
    /// object's own stop token.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        TraceLifecycle("runtime_start_begin", "addr=" + options.RuntimeAddr);
        // Every host start must own a live accept loop. A previous Shell host
        // may have disposed this object during takeover while the Edge window
        // remained alive; reusing that object left a closed HttpListener bound
        // to the well-known port even though the native window was still open.
        // Only a live accept loop on a listening listener returns at once; after
        // one that ended, faulted or was disposed, the start runs again and binds
        // or reports its failure.
        if (listener.IsListening && loopTask is { IsCompleted: false })
        {
            return;
        }
        // The state directory must exist before the credential file is prepared and the session is
        // read from it.
        Directory.CreateDirectory(options.RuntimeStateDir);
        PrivateCredentialFiles.Prepare(sessionStorePath);
        RestoreSession();
        TraceLifecycle("session_read_complete", "logged_in=" + SessionBool("logged_in").ToString());
        if (SessionBool("logged_in"))
        {
            lock (sessionLock)
            {
                // Core sync is part of unattributed session restore.  Keep
                // that state from the first listener response instead of
                // asking the installed UI to infer it from missing fields.
                session["restore_status"] = "refreshing";
                session["core_sync_status"] = "refreshing";
                session.Remove("core_sync");
                // Starts as initializing, stamped with a UTC round-trip timestamp.
                session["managed_local_services"] = new JsonObject
                {
                    ["status"] = "initializing",
                    ["checked_at"] = DateTimeOffset.UtcNow.ToString("O"),
                };
                // In this class every SaveSessionUnsafe call shown runs inside lock (sessionLock).
                SaveSessionUnsafe();
            }
        }
        TraceLifecycle("listener_start_begin");
        try
        {
            // A bind failure is logged and rethrown, so none of the loops below start and the
            // caller sees the error.
            listener.Start();
        }
        catch (Exception exception)
        {
            TraceLifecycle("listener_start_failed", error: exception);
            throw;
        }
        TraceLifecycle("listener_start_ok");
        // These loops use stop.Token rather than the start token, so cancelling a start does not
        // stop a runtime that has already bound.
        loopTask = Task.Run(() => ServeLoopAsync(stop.Token));
        workerRecoveryTask = Task.Run(() => WorkerRecoveryLoopAsync(stop.Token));
        sessionRenewalTask = Task.Run(() => SessionRenewalLoopAsync(stop.Token));
        managedLocalServiceTask = Task.Run(() => ManagedLocalServiceLoopAsync(stop.Token));
        runtimeProjectionSyncTask = Task.Run(() => RuntimeProjectionSyncRecoveryLoopAsync(stop.Token));
        if (SessionBool("logged_in"))
        {
            // The restore is not awaited, so a slow cloud or core does not delay readiness. Its
            // progress shows up in restore_status.
            _ = Task.Run(() => RefreshRestoredSessionAsync(stop.Token));
        }
        await WaitForReadyAsync(cancellationToken);
        TraceLifecycle("runtime_start_complete");
    }

    private void TraceLifecycle(string step, string? details = null, Exception? error = null)
        => ShellLifecycleLog.Write(options.RuntimeStateDir, step, details, error);

    /// <summary>
    /// Holds accountSessionTransitionGate for the whole refresh so it cannot interleave with other
    /// holders of that gate. A cancelled wait throws before the gate is acquired, and Release runs
    /// only in the finally after acquiring it, so the count stays balanced.
    /// </summary>
    private async Task RefreshRestoredSessionAsync(CancellationToken cancellationToken)
    {
        TraceLifecycle("restore_gate_wait");
        await accountSessionTransitionGate.WaitAsync(cancellationToken);
        TraceLifecycle("restore_gate_acquired");
        try
        {
            await RefreshSessionRuntimeAsync(true, cancellationToken);
        }
        finally
        {
            accountSessionTransitionGate.Release();
        }
    }

    /// <summary>
    /// The steps after sign-in and after a restore, run with the transition gate held. A restore
    /// re-binds the stored session first; a sign-in has just bound it.
    /// </summary>
    private async Task RefreshSessionRuntimeAsync(bool rebind, CancellationToken cancellationToken)
    {
        try
        {
            lock (sessionLock)
            {
                session["restore_status"] = "refreshing";
                SaveSessionUnsafe();
            }
            // The steps run in a fixed order: rebind (restore only), core identity, bootstrap, a
            // forced core sync probe, then worker presence. A cancellation check between steps
            // stops the chain early.
            cancellationToken.ThrowIfCancellationRequested();
            if (rebind)
            {
                await RefreshRestoredCoreBindingAsync(cancellationToken);
                TraceLifecycle("restore_cloud_bind_complete");
                cancellationToken.ThrowIfCancellationRequested();
            }
            await ConfigureRestoredCoreIdentityAsync(cancellationToken);
            TraceLifecycle("restore_core_complete");
            cancellationToken.ThrowIfCancellationRequested();
            var bootstrap = await RefreshBootstrapProjectionAsync();
            TraceLifecycle("restore_bootstrap_complete");
            cancellationToken.ThrowIfCancellationRequested();
            var sync = await BuildCoreSyncProjectionAsync(forceProbe: true);
            TraceLifecycle("restore_sync_complete");
            var presence = await ProjectCoreWorkerPresenceAsync(sync);
            // Presence is cloned into both the sync projection and the session, because a JsonNode
            // can belong to only one parent.
            sync["worker_presence"] = presence.DeepClone();
            lock (sessionLock)
            {
                session["bootstrap"] = bootstrap.DeepClone();
                StoreCoreSyncSuccessUnsafe(sync);
                // The catalog projection is first restored from the on-disk snapshot. A background
                // synchronization is then started and not awaited.
                RestoreApplicationCatalogProjectionFromSnapshotUnsafe();
                _ = Task.Run(() => SynchronizeApplicationCatalogProjectionAsync());
                session["worker_presence"] = presence.DeepClone();
                session["restore_status"] = "ready";
                session.Remove("restore_error");
                session["restore_refreshed_at"] = DateTimeOffset.UtcNow.ToString("O");
                SaveSessionUnsafe();
            }
            // Local service recovery starts only after a successful refresh. It uses stop.Token,
            // so it outlives the caller's token.
            _ = Task.Run(() => RecoverManagedLocalServicesAsync(stop.Token));
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            lock (sessionLock)
            {
                session["restore_status"] = "failed";
                session["restore_error"] = ExceptionMessage(exception);
                TraceLifecycle("restore_failed", error: exception);
                session["restore_refreshed_at"] = DateTimeOffset.UtcNow.ToString("O");
                SaveSessionUnsafe();
            }
        }
    }

    /// <summary>
    /// Probes /api/health on the just-bound listener, pausing 200 ms between attempts, until it
    /// gets a success status or about ten seconds pass. Each attempt is capped at two seconds, so
    /// one starting just before the deadline can run up to two seconds past it. On timeout it
    /// throws with the last failure, either an HTTP status or an exception message.
    /// </summary>
    private async Task WaitForReadyAsync(CancellationToken cancellationToken)
    {
        // Startup readiness is a diagnostic transport probe only. It must not
        // reuse global HttpClient, HttpMessageInvoker, or runtime handler
        // state, and it must bypass ambient proxy/schannel initialization.
        using var client = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            // Startup readiness must bypass the global HttpClient lifetime
            // and handler. It is a TCP-to-HTTP proof for this just-bound
            // listener, not a request through the Runtime's reusable client.
            ConnectCallback = ConnectStartupProbeAsync,
        }) { Timeout = TimeSpan.FromSeconds(2) };
        var healthUri = new Uri("http://" + options.RuntimeAddr + "/api/health");
        var deadline = DateTimeOffset.UtcNow.AddSeconds(10);
        var lastFailure = "no response";
        var attempt = 0;
        while (DateTimeOffset.UtcNow < deadline)
        {
            attempt++;
            var watch = Stopwatch.StartNew();
            TraceLifecycle("health_probe_begin",
                $"attempt={attempt} transport=direct endpoint={healthUri.Host}:{healthUri.Port}");
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, healthUri);
                // The attempt number lets ServeLoopAsync log which probe it accepted, tying client
                // and server traces together.
                request.Headers.Add("X-Shell-Startup-Probe", attempt.ToString());
                // Linked to the caller's token so cancellation still applies, and capped at two
                // seconds covering both headers and body.
                using var bodyDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                bodyDeadline.CancelAfter(TimeSpan.FromSeconds(2));
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                    bodyDeadline.Token);
                TraceLifecycle("health_probe_headers",
                    $"attempt={attempt} status={(int)response.StatusCode} duration_ms={watch.ElapsedMilliseconds}");
                // The body is drained so an attempt counts only once the whole response has
                // arrived.
                await response.Content.CopyToAsync(Stream.Null, bodyDeadline.Token);
                TraceLifecycle("health_probe_response",
                    $"attempt={attempt} status={(int)response.StatusCode} duration_ms={watch.ElapsedMilliseconds}");
                // A non-success status is kept as the last failure and the probe tries again.
                if (response.IsSuccessStatusCode) return;
                lastFailure = "HTTP " + (int)response.StatusCode;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                lastFailure = exception.Message;
                TraceLifecycle("health_probe_failed",
                    $"attempt={attempt} duration_ms={watch.ElapsedMilliseconds}", exception);
                TraceStartupState("probe_failed");
            }
            // The pause honours the caller's token, so a cancelled start can also end here.
            await Task.Delay(200, cancellationToken);
        }
        TraceLifecycle("health_probe_timeout",
            $"attempts={attempt} listener={listener.IsListening} accept_loop={loopTask?.Status}");
        throw new TimeoutException("Local Shell Runtime health timed out: " + healthUri + "; " + lastFailure);
    }

    /// <summary>
    /// Accepts requests until the stop token fires or the listener stops listening. Each context
    /// goes to HandleAsync on its own task and is not awaited, so a slow request never holds up
    /// accepting the next one.
    /// </summary>
    private async Task ServeLoopAsync(CancellationToken cancellationToken)
    {
        TraceLifecycle("accept_loop_begin");
        while (!cancellationToken.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch when (cancellationToken.IsCancellationRequested || !listener.IsListening)
            {
                TraceLifecycle("accept_loop_stopped");
                break;
            }
            catch (Exception exception)
            {
                TraceLifecycle("accept_loop_failed", error: exception);
                // Rethrowing faults loopTask, which StartAsync's guard then sees as completed.
                throw;
            }
            if (int.TryParse(context.Request.Headers["X-Shell-Startup-Probe"], out var probe))
                TraceLifecycle("health_probe_accepted", $"attempt={probe} local={context.Request.LocalEndPoint} remote={context.Request.RemoteEndPoint}");
            _ = Task.Run(() => HandleAsync(context));
        }
    }
}
