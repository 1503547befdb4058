/*
 * Routes every HTTP request on the embedded shell server and handles two session and upload tasks.
 * HandleAsync matches the request's absolute path to a handler. Many paths are passed on with a
 * fixed target path: "/api/v1" targets go to WorkflowV1ProxyAsync and "/pritatro/v1" targets go to
 * WorkflowV1CoreProxyAsync. ConfigureRestoredCoreIdentityAsync and RefreshRestoredCoreBindingAsync
 * both work from the "binding" entry of the shared session; the refresh writes that entry under
 * sessionLock and the configure step reads it. WorkflowArtifactImportAsync streams an uploaded
 * body into a temporary file under the runtime directory while hashing it. It then uploads that
 * file to the cloud or stores it as a local artifact and returns a JSON description.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Every request gets CORS headers, and OPTIONS is answered before routing. The switch matches
    /// the path exactly and case-sensitively, and the query string is not part of the match. An
    /// HttpMethodException from any handler becomes a 405, and any other exception becomes a 500
    /// carrying the exception message.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            // The headers are added before any branch, so preflight answers, 404s and error
            // replies all carry them.
            AddCorsHeaders(context.Response);
            // A preflight for any path, including one that matches no route, gets an empty 204 and
            // the response is closed without reaching a handler.
            if (context.Request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 204;
                context.Response.Close();
                return;
            }
            // When the request has no Url, the path becomes "/", which the default branch
            // redirects to "/web/".
            var path = context.Request.Url?.AbsolutePath ?? "/";
            switch (path)
            {
                case "/api/health":
                    // Routes that call RequireMethod check the HTTP verb before the handler runs.
                    // Routes without that call, such as the proxy and OTA entries, leave method
                    // handling to their handler.
                    RequireMethod(context, "GET");
                    await HealthAsync(context);
                    // The probe trace is written only after the health reply has been produced,
                    // and only when the header parses as an integer. For example, "3" logs
                    // "attempt=3", while a missing or non-numeric header logs nothing.
                    if (int.TryParse(context.Request.Headers["X-Shell-Startup-Probe"], out var completedProbe))
                        TraceLifecycle("health_handler_complete", "attempt=" + completedProbe.ToString(), null);
                    break;
                case "/api/session":
                    RequireMethod(context, "GET");
                    // An expired session token, if one is reported, is logged out before the
                    // session is read. That way the projection returned below already reflects the
                    // logout.
                    var expiredSessionToken = ExpiredSessionToken();
                    if (expiredSessionToken != null)
                    {
                        // CancellationToken.None is used because this request has no token of its
                        // own to pass.
                        await LogoutCurrentSessionAsync(CancellationToken.None, expiredSessionToken, false);
                    }

                    await JsonOkAsync(context.Response, PublicSessionProjection(CloneSession()));
                    break;
                case "/api/session/rebind-device":
                    RequireMethod(context, "POST");
                    await RebindDeviceAsync(context);
                    break;
                case "/api/session/renew":
                    RequireMethod(context, "POST");
                    await RenewSessionAsync(context);
                    break;
                // Each of these cases only pairs a local path with its upstream path. The HTTP
                // verb, the body and the reply are all left to WorkflowV1ProxyAsync.
                case "/api/personal-initialization":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/shell/personal-initialization");
                    break;
                case "/api/work-context":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/shell/work-context");
                    break;
                case "/api/enterprise-initialization":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/admin/enterprise-initialization");
                    break;
                case "/api/enterprise-roles":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/admin/enterprise-roles");
                    break;
                case "/api/enterprise-users":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/admin/users");
                    break;
                case "/api/enterprise-user-roles":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/admin/user-roles");
                    break;
                case "/api/login":
                    RequireMethod(context, "POST");
                    await LoginAsync(context);
                    break;
                case "/api/logout":
                    RequireMethod(context, "POST");
                    await LogoutAsync(context);
                    break;
                case "/api/bootstrap":
                    RequireMethod(context, "GET");
                    await BootstrapAsync(context);
                    break;
                // The OTA, client-update and external-tools routes have no method guard here, so
                // their handlers receive every verb.
                case "/api/ota/status":
                    await OtaStatusAsync(context);
                    break;
                case "/api/ota/check":
                    await OtaCheckAsync(context);
                    break;
                case "/api/ota/apply":
                    await OtaApplyAsync(context);
                    break;
                case "/api/client-update":
                    await ClientUpdateAsync(context);
                    break;
                case "/api/runtime/external-tools":
                    await ExternalToolsAsync(context);
                    break;
                case "/api/core/health":
                    RequireMethod(context, "GET");
                    await CoreHealthAsync(context);
                    break;
                case "/api/core/sync":
                    RequireMethod(context, "POST");
                    await CoreSyncAsync(context);
                    break;
                case "/api/core/events":
                    RequireMethod(context, "POST");
                    await CoreEventsAsync(context);
                    break;
                case "/api/events":
                    RequireMethod(context, "GET");
                    await EventsAsync(context);
                    break;
                case "/api/core/heartbeat":
                    RequireMethod(context, "POST");
                    await CorePresenceProjectionAsync(context);
                    break;
                case "/api/core/invoke":
                    RequireMethod(context, "POST");
                    await CoreInvokeAsync(context);
                    break;
                case "/api/shared-compute/provider/enroll":
                    RequireMethod(context, "POST");
                    await SharedComputeProviderEnrollAsync(context);
                    break;
                case "/api/shared-compute/provider":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/shared-compute/provider");
                    break;
                case "/api/shared-compute/nodes":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/shared-compute/nodes");
                    break;
                case "/api/shared-compute/tasks":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/shared-compute/tasks");
                    break;
                case "/api/shared-compute/tasks/action":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/shared-compute/tasks/action");
                    break;
                case "/api/core/job":
                    RequireMethod(context, "GET");
                    await CoreJobAsync(context);
                    break;
                case "/api/cloud/skill-task":
                    RequireMethod(context, "GET");
                    await CloudSkillTaskAsync(context);
                    break;
                case "/api/voice-profiles":
                    await VoiceProfilesAsync(context);
                    break;
                case "/api/materials":
                    await MaterialsAsync(context);
                    break;
                case "/api/proxy/relay-key":
                    RequireMethod(context, "POST");
                    await ProxyRelayKeyAsync(context);
                    break;
                case "/api/assistant/message":
                    RequireMethod(context, "POST");
                    await AssistantMessageAsync(context);
                    break;
                case "/api/assistant/action":
                    RequireMethod(context, "POST");
                    await AssistantActionAsync(context);
                    break;
                case "/api/assistant/avatar":
                    RequireMethod(context, "POST");
                    await AssistantAvatarUpdateAsync(context);
                    break;
                case "/api/assistant/avatars":
                    RequireMethod(context, "GET");
                    await AssistantAvatarsAsync(context);
                    break;
                case "/api/workflows/auth-callback":
                    RequireMethod(context, "POST");
                    await WorkflowAuthCallbackAsync(context);
                    break;
                case "/api/skills":
                    RequireMethod(context, "GET");
                    await SkillsAsync(context);
                    break;
                case "/api/installed-skills":
                    RequireMethod(context, "GET");
                    await InstalledSkillsAsync(context);
                    break;
                case "/api/skill-store":
                    RequireMethod(context, "GET");
                    await SkillStoreAsync(context);
                    break;
                case "/api/skills/acquire":
                    RequireMethod(context, "POST");
                    await SkillAcquireAsync(context);
                    break;
                case "/api/skills/uninstall":
                    RequireMethod(context, "POST");
                    await SkillUninstallAsync(context);
                    break;
                case "/api/skills/init":
                    RequireMethod(context, "POST");
                    await SkillInitAsync(context);
                    break;
                case "/api/skills/execute-enabled":
                    RequireMethod(context, "POST");
                    await SkillExecuteEnabledAsync(context);
                    break;
                case "/api/workflows":
                    RequireMethod(context, "GET");
                    await WorkflowsAsync(context);
                    break;
                case "/api/workflows/detail":
                    await WorkflowDetailAsync(context);
                    break;
                case "/api/workflows/run":
                    RequireMethod(context, "POST");
                    await WorkflowRunAsync(context);
                    break;
                case "/api/workflows/schedule":
                    RequireMethod(context, "POST");
                    await WorkflowScheduleAsync(context);
                    break;
                case "/api/workflows/publish":
                    RequireMethod(context, "POST");
                    await WorkflowPublishAsync(context);
                    break;
                case "/api/workflows/control":
                    RequireMethod(context, "POST");
                    await WorkflowControlAsync(context);
                    break;
                case "/api/workflows/published":
                    RequireMethod(context, "GET");
                    await PublishedWorkflowsAsync(context);
                    break;
                case "/api/workflows/published/delete":
                    RequireMethod(context, "POST");
                    await PublishedWorkflowDeleteAsync(context);
                    break;
                case "/api/workflows/templates":
                    await WorkflowTemplatesAsync(context);
                    break;
                case "/api/workflows/draft":
                    await WorkflowDraftAsync(context);
                    break;
                case "/api/workflows/templates/delete":
                    RequireMethod(context, "POST");
                    await WorkflowTemplateDeleteAsync(context);
                    break;
                case "/api/workflow-v1/definitions":
                    await WorkflowV1ProxyAsync(context, "/api/v1/workflows");
                    break;
                case "/api/workflow-v1/definitions/detail":
                    await WorkflowV1ProxyAsync(context, "/api/v1/workflows/detail");
                    break;
                case "/api/workflow-v1/definitions/validate":
                    await WorkflowV1ProxyAsync(context, "/api/v1/workflows/validate");
                    break;
                case "/api/workflow-v1/definitions/publish":
                    await WorkflowV1ProxyAsync(context, "/api/v1/workflows/publish");
                    break;
                case "/api/workflow-v1/definitions/version":
                    await WorkflowV1ProxyAsync(context, "/api/v1/workflows/version");
                    break;
                case "/api/workflow-v1/templates":
                    // Only a GET without refresh=true (compared case-insensitively) is served
                    // local-first. For example, GET "?refresh=TRUE" goes upstream, while GET
                    // "?refresh=1" and a GET with no query are served locally. Every non-GET
                    // request is always proxied.
                    if (string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(
                            context.Request.QueryString["refresh"],
                            "true",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        await WorkflowV1TemplatesLocalFirstAsync(context);
                    }
                    else
                    {
                        await WorkflowV1ProxyAsync(context, "/api/v1/workflow-templates");
                    }
                    break;
                case "/api/personal-workflows/plan/generate":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/personal-workflows/plan/generate");
                    break;
                case "/api/personal-workflows/plan/save":
                    await WorkflowV1ProxyAsync(
                        context,
                        "/api/v1/personal-workflows/plan/save");
                    break;
                case "/api/video-production/shot-sequence/start":
                    await VideoShotSequenceStartAsync(context);
                    break;
                // The workflow instance, local-revision and interaction routes use the core proxy
                // with "/pritatro/v1" targets rather than the "/api/v1" targets used above.
                case "/api/workflow-v1/instances":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/instances");
                    break;
                case "/api/workflow-v1/instances/detail":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/instances/detail");
                    break;
                case "/api/workflow-v1/instances/runtime":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/instances/runtime");
                    break;
                case "/api/workflow-v1/instances/events":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/instances/events");
                    break;
                case "/api/workflow-v1/instances/control":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/instances/control");
                    break;
                case "/api/workflow-v1/local-revisions/readiness":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/local-revisions/readiness");
                    break;
                case "/api/workflow-v1/local-revisions":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/local-revisions");
                    break;
                case "/api/workflow-v1/local-revisions/preflight":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/local-revisions/preflight");
                    break;
                case "/api/workflow-v1/local-revisions/start-candidate":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/local-revisions/start-candidate");
                    break;
                case "/api/workflow-v1/local-revisions/decision":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/local-revisions/decision");
                    break;
                case "/api/workflow-v1/interactions/complete":
                    await WorkflowV1CoreProxyAsync(
                        context,
                        "/pritatro/v1/workflow/interactions/complete");
                    break;
                case "/api/applications/catalog":
                    await ApplicationCatalogAsync(context);
                    break;
                case "/api/applications/ui":
                    await ApplicationUIAsync(context);
                    break;
                case "/api/applications/launch":
                    await ApplicationLaunchAsync(context);
                    break;
                case "/api/applications/launch/receipt":
                    await ApplicationLaunchReceiptAsync(context);
                    break;
                case "/api/applications/actions/invoke":
                    await ApplicationActionAsync(context);
                    break;
                case "/api/artifacts/ensure-cloud":
                    await EnsureOwnedArtifactInCloudAsync(context);
                    break;
                case "/api/applications/ui/install":
                    await ApplicationUIInstallAsync(context);
                    break;
                case "/api/applications/install":
                    await WorkflowV1ProxyAsync(context, "/api/v1/applications/install");
                    break;
                case "/api/applications/deployment":
                    await WorkflowV1ProxyAsync(context, "/api/v1/applications/deployment");
                    break;
                // The neutral path is the Shell ingress for runtime-local artifact registration.
                case "/api/workflow-v1/artifacts/import":
                case "/api/artifacts/import":
                    RequireMethod(context, "POST");
                    await WorkflowArtifactImportAsync(context);
                    break;
                case "/api/workflow-v1/artifacts/content":
                case "/api/artifacts/content":
                    RequireMethod(context, "GET");
                    await WorkflowArtifactContentAsync(context);
                    break;
                case "/api/artifacts/reveal":
                    RequireMethod(context, "POST");
                    await RevealArtifactAsync(context);
                    break;
                case "/api/media-auth/open-login":
                    RequireMethod(context, "POST");
                    await OpenMediaLoginAsync(context);
                    break;
                case "/api/media-auth/close-browser":
                    RequireMethod(context, "POST");
                    await CloseMediaBrowserAsync(context);
                    break;
                case "/api/history":
                    RequireMethod(context, "GET");
                    await HistoryAsync(context);
                    break;
                case "/api/runtime/jobs":
                    RequireMethod(context, "GET");
                    await RuntimeJobsAsync(context);
                    break;
                case "/api/runtime/snapshot":
                    RequireMethod(context, "GET");
                    await RuntimeSnapshotAsync(context);
                    break;
                case "/api/runtime/jobs/rerun":
                    RequireMethod(context, "POST");
                    await RuntimeJobRerunAsync(context);
                    break;
                case "/api/runtime/jobs/control":
                    RequireMethod(context, "POST");
                    await RuntimeJobControlAsync(context);
                    break;
                case "/api/diagnostics/events":
                    // This path dispatches on the verb itself instead of using RequireMethod. POST
                    // creates an event, GET lists events, and anything else throws, which the
                    // catch below turns into a 405.
                    if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
                    {
                        await DiagnosticEventCreateAsync(context);
                    }
                    else if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
                    {
                        await DiagnosticEventsAsync(context);
                    }
                    else
                    {
                        throw new HttpMethodException("method_not_allowed");
                    }
                    break;
                default:
                    // The order of the fallbacks matters. The application proxy is offered every
                    // unmatched path first, including ones under "/application-assets/" and
                    // "/web/". Asset, redirect and static handling run only when it returns false.
                    if (await TryApplicationProxyAsync(context, path))
                    {
                    }
                    else if (path.StartsWith("/application-assets/", StringComparison.Ordinal))
                    {
                        await ApplicationUIAssetAsync(context, path);
                    }
                    else if (path.Equals("/", StringComparison.OrdinalIgnoreCase) || path.Equals("/web", StringComparison.OrdinalIgnoreCase))
                    {
                        // "/" and "/web" (in any case) are sent to "/web/", the trailing-slash
                        // form that the static branch below serves.
                        Redirect(context.Response, "/web/");
                    }
                    else if (path.StartsWith("/web/", StringComparison.OrdinalIgnoreCase))
                    {
                        await ServeStaticAsync(context, path);
                    }
                    else
                    {
                        // Anything still unmatched, such as "/API/health" in upper case, ends here
                        // as a JSON 404.
                        await JsonErrorAsync(context.Response, 404, "not_found");
                    }
                    break;
            }
        }
        catch (HttpMethodException ex)
        {
            // The exception message becomes the error code in the 405 body, for example
            // "method_not_allowed" from the diagnostics route.
            await JsonErrorAsync(context.Response, 405, ex.Message);
        }
        catch (Exception ex)
        {
            // The 500 reply is written only while the output stream can still be written. If a
            // handler has already closed the response, the exception is dropped.
            if (context.Response.OutputStream.CanWrite)
            {
                await JsonErrorAsync(context.Response, 500, ex.Message);
            }
        }
    }

    /// <summary>
    /// Passes the credentials held in the restored session to the optional
    /// configureCoreIdentityAsync callback; when no callback is set this does nothing. The
    /// arguments are the core credential token, the enterprise code, the instance code and the user
    /// id. Because the token is read from the "binding" session entry, calling this after
    /// RefreshRestoredCoreBindingAsync passes the token that the refresh stored.
    /// </summary>
    private async Task ConfigureRestoredCoreIdentityAsync(CancellationToken cancellationToken)
    {
        if (configureCoreIdentityAsync == null)
        {
            return;
        }
        var binding = SessionObject("binding");
        await configureCoreIdentityAsync(
            NodeString(binding?["core_credential"]?["token"]),
            SessionString("enterprise_code"),
            NodeString(binding?["instance"]?["instance_code"]),
            SessionString("user_id"),
            cancellationToken);
    }

    /// <summary>
    /// Re-registers the restored instance with the cloud bind endpoint and replaces the session
    /// binding with the reply. It needs both a session token and an instance code, and throws
    /// "restored_session_binding_incomplete" if either is empty.
    /// </summary>
    private async Task RefreshRestoredCoreBindingAsync(CancellationToken cancellationToken)
    {
        var token = SessionString("session_token");
        var binding = SessionObject("binding");
        var instance = binding?["instance"] as JsonObject;
        var instanceCode = NodeString(instance?["instance_code"]);
        if (token.Length == 0 || instanceCode.Length == 0)
        {
            throw new InvalidOperationException("restored_session_binding_incomplete");
        }
        // The capabilities array is cloned because a System.Text.Json node can have only one
        // parent. Attaching the array from the stored binding to the new request object would
        // throw. When the binding has no capabilities, an empty array is sent.
        var capabilities = instance?["capabilities"]?.DeepClone() as JsonArray ?? [];
        // Missing fields fall back in turn. machine_id falls back to the instance code, host_name
        // to the current machine name, and version to "0.1.0". For example, an instance with only
        // instance_code "A1" sends machine_id "A1".
        var refreshed = await CloudPostEnvelopeAsync(
            "/api/v1/shell/instances/bind",
            token,
            new JsonObject
            {
                ["instance_code"] = instanceCode,
                ["machine_id"] = FirstNonEmpty(
                    NodeString(instance?["machine_id"]),
                    instanceCode),
                ["host_name"] = FirstNonEmpty(
                    NodeString(instance?["host_name"]),
                    Environment.MachineName),
                ["version"] = FirstNonEmpty(
                    NodeString(instance?["version"]),
                    "0.1.0"),
                ["capabilities"] = capabilities,
            });
        // A reply without a core credential token throws before the session is touched, so the
        // previous binding stays in place.
        if (NodeString(refreshed?["core_credential"]?["token"]).Length == 0)
        {
            throw new InvalidOperationException("restored_core_credential_missing");
        }
        // The binding is replaced and saved inside one lock, so no other holder of sessionLock
        // sees the new binding before it is written.
        lock (sessionLock)
        {
            session["binding"] = refreshed?.DeepClone();
            SaveSessionUnsafe();
        }
        // Cancellation is checked only after the new binding is saved. A cancelled caller
        // therefore still leaves the refreshed binding in place.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Accepts a raw request body as one file for the logged-in user. The request is refused with
    /// 401 when not logged in, 400 when the declared length is not positive, and 413 when it
    /// exceeds MaxImportedWorkflowArtifactBytes. The body is streamed into a uniquely named
    /// temporary file while SHA-256 is computed. Then scope=cloud uploads the file, and any other
    /// scope stores it as a local desktop artifact. Either way the reply is the artifact JSON with
    /// local_artifact_ref and sha256 added.
    /// </summary>
    private async Task WorkflowArtifactImportAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "not_logged_in");
            return;
        }
        var contentLength = context.Request.ContentLength64;
        // Any non-positive ContentLength64 counts as empty, including the negative value
        // HttpListener gives when no length is declared.
        if (contentLength <= 0)
        {
            await JsonErrorAsync(context.Response, 400, "artifact_file_empty");
            return;
        }
        if (contentLength > MaxImportedWorkflowArtifactBytes)
        {
            await JsonErrorAsync(context.Response, 413, "artifact_file_too_large");
            return;
        }
        // Only the last path segment of the requested name is kept, and invalid file-name
        // characters become '_'. For example, "..\\clips\\a.mp4" becomes "a.mp4". A name that is
        // empty after trimming falls back to "reference-video.mp4".
        var requestedName = context.Request.QueryString["filename"] ?? "reference-video.mp4";
        var safeName = Path.GetFileName(requestedName).Trim();
        if (string.IsNullOrEmpty(safeName))
        {
            safeName = "reference-video.mp4";
        }
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safeName = safeName.Replace(invalid, '_');
        }
        // A relative CoreRuntimeDir is resolved against the application base directory, so the
        // import location does not depend on the current working directory.
        var configuredRuntimeDir = options.CoreRuntimeDir.Trim();
        var runtimeDir = Path.GetFullPath(
            Path.IsPathFullyQualified(configuredRuntimeDir)
                ? configuredRuntimeDir
                : Path.Combine(AppContext.BaseDirectory, configuredRuntimeDir));
        var ownerKey = CurrentMaterialOwnerKey();
        // Imports are grouped per material owner key, under artifacts/imports inside the runtime
        // directory.
        var importDir = Path.Combine(runtimeDir, "artifacts", "imports", ownerKey);
        Directory.CreateDirectory(importDir);
        // The stored name is a 17-digit UTC timestamp, a 32-hex-digit GUID and the cleaned name,
        // joined by hyphens. This keeps two uploads of the same file from colliding.
        var storedName = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff") +
                         "-" + Guid.NewGuid().ToString("N") + "-" + safeName;
        var targetPath = Path.GetFullPath(Path.Combine(importDir, storedName));
        // This containment check rejects any target that normalizes outside the owner's import
        // directory, for example when the owner key contains ".." segments. The comparison ignores
        // case.
        if (!targetPath.StartsWith(importDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            await JsonErrorAsync(context.Response, 400, "artifact_filename_invalid");
            return;
        }
        // The byte count is taken from what actually arrives, so the size limit is enforced on the
        // stream as well as on the declared header.
        long written = 0;
        var digest = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        try
        {
            try
            {
                // CreateNew fails rather than overwriting an existing file, and FileShare.None
                // keeps other readers out until the file is complete.
                using (var output = new FileStream(
                             targetPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             1024 * 1024,
                             useAsync: true))
                {
                    var buffer = new byte[1024 * 1024];
                    while (true)
                    {
                        var read = await context.Request.InputStream.ReadAsync(buffer.AsMemory(0, buffer.Length));
                        if (read == 0)
                        {
                            break;
                        }
                        written += read;
                        if (written > MaxImportedWorkflowArtifactBytes)
                        {
                            // Going over the limit mid-stream aborts the copy. The catch below
                            // deletes the partial file, and HandleAsync's general catch answers
                            // with a 500 carrying this message.
                            throw new InvalidDataException("artifact_file_too_large");
                        }
                        // Each chunk is hashed before it is written, so the digest covers exactly
                        // the bytes saved to disk.
                        digest.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read));
                    }
                    await output.FlushAsync();
                }
            }
            catch
            {
                // Any failure during the copy, such as a dropped connection, removes the partial
                // file before the exception is rethrown.
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
                throw;
            }
            // A positive declared length followed by no body bytes is treated as an empty upload,
            // and the file is deleted.
            if (written <= 0)
            {
                File.Delete(targetPath);
                await JsonErrorAsync(context.Response, 400, "artifact_file_empty");
                return;
            }
            // A blank Content-Type is recorded as application/octet-stream.
            var contentType = string.IsNullOrWhiteSpace(context.Request.ContentType)
                ? "application/octet-stream"
                : context.Request.ContentType!;
            // The digest is returned as lowercase hex, always 64 characters for SHA-256.
            var sha256 = Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
            // The scope is trimmed and lowercased, so " Cloud " selects the cloud upload. Any
            // other value, or none, selects local storage.
            var storageScope = (context.Request.QueryString["scope"] ?? "local").Trim().ToLowerInvariant();
            JsonObject artifact;
            if (storageScope == "cloud")
            {
                // Selecting Cloud uploads only this explicit source.
                artifact = await UploadCloudArtifactAsync(
                    targetPath,
                    safeName,
                    contentType,
                    stop.Token,
                    "");
                artifact["storage_scope"] = "cloud";
            }
            else
            {
                string durableArtifactRef;
                try
                {
                    // The temporary file is deleted only after the durable local copy has been
                    // made. On failure it is deleted before the exception is rethrown.
                    durableArtifactRef = PersistPersonalMaterialArtifact(targetPath, safeName);
                    File.Delete(targetPath);
                }
                catch
                {
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                    throw;
                }
                // An empty artifact reference means no local artifact was stored. The temporary
                // file is already gone, and the caller gets 409.
                if (durableArtifactRef.Length == 0)
                {
                    await JsonErrorAsync(context.Response, 409, "desktop_artifact_instance_required");
                    return;
                }
                artifact = new JsonObject
                {
                    ["schema"] = "wincrabshell.desktop_artifact.v1",
                    ["artifact_ref"] = durableArtifactRef,
                    ["storage_scope"] = "desktop.local",
                    ["file_name"] = safeName,
                    ["content_type"] = contentType,
                    ["size_bytes"] = written,
                };
            }
            // local_artifact_ref repeats artifact_ref in both branches and is null when the
            // artifact has no reference. The value is cloned because that node already belongs to
            // the artifact object.
            artifact["local_artifact_ref"] = artifact["artifact_ref"]?.DeepClone();
            artifact["sha256"] = sha256;
            await JsonOkAsync(context.Response, artifact);
        }
        finally
        {
            // The hash object is released on every path, including the early error returns inside
            // the try.
            digest.Dispose();
        }
    }
}
