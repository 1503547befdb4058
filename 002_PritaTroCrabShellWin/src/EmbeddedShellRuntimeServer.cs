/*
 * Serves the local HTTP endpoints that let the desktop shell invoke application actions, upload
 * desktop artifacts, launch workflows and install application UI bundles. Most handlers capture an
 * identity string from the current session before awaiting cloud or core calls, and compare it
 * again afterwards. A result is then only returned if the same login, enterprise, user, instance
 * and session generation are still in place. Launching has two steps: the cloud returns a
 * prepare_id and start_credential, then the local core starts the workflow instance. UI installs
 * are serialized by a single semaphore and re-authorized after the download.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;
sealed partial class EmbeddedShellRuntimeServer:IDisposable
{
    /// <summary>
    /// Capacity of one, so only one application UI install runs at a time across the handler and
    /// the prewarm loop.
    /// </summary>
    readonly SemaphoreSlim applicationUIInstallLock=new(1,1);
    const byte DefaultPacketType=128;
    const byte LegacyResponsePacketType=95;
    const byte AuthCallbackPacketType=84;
    const int MaxFrameBody=33554432;
    const int MaxUploadedImageBytes=15728640;
    const long MaxImportedWorkflowArtifactBytes=4294967296L;
    const string DesktopArtifactPrefix="artifact://desktop/";
    readonly ShellHostOptions options;
    readonly HttpListener listener;
    readonly CancellationTokenSource stop;
    readonly HttpClient http;
    readonly HttpClient governanceHttp;
    readonly HttpClient adapterHttp;
    readonly HttpClient artifactHttp;
    readonly string webRoot;
    readonly string sessionStorePath;
    readonly string applicationCatalogSnapshotPath;
    readonly DateTimeOffset startedAt;
    readonly object sessionLock;
    readonly object applicationCatalogSnapshotLock;
    readonly object voiceProfileLock;
    readonly object materialLibraryLock;
    readonly object mediaAuthLock;
    readonly SemaphoreSlim workerRecoveryGate;
    readonly SemaphoreSlim sessionRenewalGate;
    readonly SemaphoreSlim accountSessionTransitionGate;
    readonly SemaphoreSlim managedLocalServiceGate;
    readonly SemaphoreSlim runtimeProjectionSyncGate;
    readonly SemaphoreSlim clientUpdateGate;
    readonly Dictionary<string,Process> mediaAuthProcesses;
    readonly ConcurrentDictionary<Guid,HttpListenerResponse> eventClients;
    /// <summary>
    /// May be null; launch paths check for null before awaiting it.
    /// </summary>
    readonly Func<CancellationToken,Task> ensureCoreAsync;
    readonly Func<string,string,string,string,CancellationToken,Task> configureCoreIdentityAsync;
    readonly Func<CancellationToken,Task> restartLocalExecutionAsync;
    JsonObject session;
    bool sessionPersistenceStopped;
    Task loopTask;
    Task workerRecoveryTask;
    Task sessionRenewalTask;
    Task managedLocalServiceTask;
    Task runtimeProjectionSyncTask;
    readonly SemaphoreSlim otaOperationGate;
/// <summary>
/// Identity is captured before the cloud invoke and compared after it, so a logout or account
/// switch during the call turns the reply into a 502 instead of returning another session's result.
/// </summary>
async Task ApplicationActionAsync(HttpListenerContext context){RequireMethod(context,"POST");if(!SessionBool("logged_in")){await JsonErrorAsync(context.Response,401,"session_required");return;}try{string identity=ApplicationUIIdentity();JsonObject input=await ReadJsonObjectAsync(context.Request);JsonObject request=ApplicationActionTransport.Request(input,NodeString(SessionObject("binding")?["instance"]?["instance_code"]));JsonObject result=await CloudPostEnvelopeAsync("/api/v1/applications/actions/invoke",SessionString("session_token"),request)??throw new InvalidOperationException("application_action_response_invalid");if(!SessionBool("logged_in")||identity!=ApplicationUIIdentity())throw new InvalidOperationException("application_action_session_changed");await JsonOkAsync(context.Response,ApplicationActionTransport.Result(request,result));}catch(Exception ex){await JsonErrorAsync(context.Response,502,ExceptionMessage(ex));}}
/// <summary>
/// Uploads a desktop artifact to the cloud on behalf of the current session, and answers 403 for
/// any failure, including a session change during the upload.
/// </summary>
async Task EnsureOwnedArtifactInCloudAsync(HttpListenerContext context)
{RequireMethod(context,"POST");if(!SessionBool("logged_in")){await JsonErrorAsync(context.Response,401,"session_required");return;}
// Both artifact_ref and upload_request_id must be non-empty; the request id is passed to the
// upload as its correlation value.
try{JsonObject input=await ReadJsonObjectAsync(context.Request);ApplicationActionTransport.OwnedArtifact(input,CurrentInstanceCode(),CurrentMaterialOwnerKey());string reference=ApplicationUIAssets.Text(input["artifact_ref"]);string correlation=ApplicationUIAssets.Text(input["upload_request_id"]);if(reference.Length==0||correlation.Length==0)throw new InvalidOperationException("artifact_upload_identity_required");string identity=ApplicationUIIdentity();string localPath=ResolveDesktopArtifactRef(reference);JsonObject uploaded=await UploadCloudArtifactAsync(localPath,Path.GetFileName(localPath),ContentTypeFor(localPath),stop.Token,correlation);if(!SessionBool("logged_in")||identity!=ApplicationUIIdentity())throw new InvalidOperationException("artifact_upload_session_changed");await JsonOkAsync(context.Response,uploaded);}catch(Exception ex){await JsonErrorAsync(context.Response,403,ExceptionMessage(ex));}}
async Task ApplicationLaunchAsync(HttpListenerContext context)
{RequireMethod(context,"POST");
if(!SessionBool("logged_in")){await JsonErrorAsync(context.Response,401,"session_required");return;}
// Captured before the try block, so header checks and every later RequireApplicationLaunchIdentity
// call compare against the session as it was when the request arrived.
string identity=ApplicationUIIdentity();
// When RequireFeatureAsync returns false, the handler returns without writing a response of its
// own.
try{ValidateExpectedLaunchIdentity(context);if(!await RequireFeatureAsync(context,"workflow"))return;
RequireApplicationLaunchIdentity(identity);
JsonObject input=await ReadJsonObjectAsync(context.Request);
// Rechecked after each await, because the session can change while the body is being read.
RequireApplicationLaunchIdentity(identity);
JsonObject draft=ApplicationLaunchCompilation.LaunchDraft(input);
string app=NodeString(input["application_id"]);string workflow=NodeString(input["workflow_id"]);
string requestKey=RequireOpaqueClientKey(input["draft_correlation_key"],"draft_correlation_key_invalid");
// The same submission key later becomes start_request_id; for example, key "abc" yields
// submission_id "submission-abc" and start_request_id "start-abc", which is the value
// ApplicationLaunchReceiptAsync looks up.
string submissionKey=RequireOpaqueClientKey(input["submission_attempt_key"],"submission_attempt_key_invalid");
string instance=NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
// An empty instance code means no desktop binding exists, so the request is rejected before
// anything is sent to the cloud.
if(instance.Length==0)throw new InvalidOperationException("desktop_instance_required");
var request=new JsonObject{
    ["schema"]="wincrabshell.application_launch_request.v1",
    ["application_id"]=app,
    ["workflow_id"]=workflow,
    ["request_id"]="request-"+requestKey,
    ["submission_id"]="submission-"+submissionKey,
    ["desktop_instance_code"]=instance,
    ["draft"]=draft
};
RequireApplicationLaunchIdentity(identity);
JsonObject result=await StartPreparedApplicationAsync(request,submissionKey,identity);
// A session change is answered with 409 so the client can tell it apart from upstream failures,
// which are answered with 502.
RequireApplicationLaunchIdentity(identity);await JsonOkAsync(context.Response,result);}catch(InvalidOperationException ex) when(ex.Message=="application_launch_session_changed")
{await JsonErrorAsync(context.Response,409,ex.Message);}catch(Exception ex){await JsonErrorAsync(context.Response,502,ExceptionMessage(ex));}}
/// <summary>
/// Stricter than the login checks in the other handlers: it also fails when ExpiredSessionToken
/// returns non-null. It throws the same message for every mismatch, so callers map all of them to
/// 409.
/// </summary>
void RequireApplicationLaunchIdentity(string expected)
{if(!(SessionBool("logged_in")&&ExpiredSessionToken()==null)||expected!=ApplicationUIIdentity())throw new InvalidOperationException("application_launch_session_changed");}
/// <summary>
/// Each header is optional; a missing or blank header is skipped. A non-blank value must equal the
/// session field ordinally, so "ACME" against "acme" fails.
/// </summary>
void ValidateExpectedLaunchIdentity(HttpListenerContext context)
{foreach((string header,string value)in new[]{("X-WinCrab-Expected-Enterprise","enterprise_code"),("X-WinCrab-Expected-User","user_id")}){string expected=(context.Request.Headers[header]??"").Trim();if(expected.Length>0&&!string.Equals(expected,SessionString(value),StringComparison.Ordinal))throw new InvalidOperationException("application_launch_session_changed");}}
/// <summary>
/// Looks up, on the local core, the start receipt for a launch attempt, so a client can learn
/// whether an earlier submission already started an instance.
/// </summary>
async Task ApplicationLaunchReceiptAsync(HttpListenerContext context)
{RequireMethod(context,"GET");
if(!SessionBool("logged_in")){await JsonErrorAsync(context.Response,401,"session_required");return;}
string identity=ApplicationUIIdentity();
try{ValidateExpectedLaunchIdentity(context);RequireApplicationLaunchIdentity(identity);
string app=(context.Request.QueryString["application_id"]??"").Trim();
string workflow=(context.Request.QueryString["workflow_id"]??"").Trim();
string key=RequireOpaqueClientKey(JsonValue.Create(context.Request.QueryString["submission_attempt_key"]),"submission_attempt_key_invalid");
// Both ids are required; the submission key has already been validated by RequireOpaqueClientKey.
if(app.Length==0||workflow.Length==0)throw new InvalidOperationException("application_launch_identity_required");
// Every query value is URI-escaped. The start_request_id uses the same "start-" prefix that the
// launch path sends to the core.
string path="/pritatro/v1/workflow/instances/start-receipt?application_id="+Uri.EscapeDataString(app)+
"&workflow_id="+Uri.EscapeDataString(workflow)+
"&start_request_id="+Uri.EscapeDataString("start-"+key);
using HttpRequestMessage request=new(HttpMethod.Get,new Uri(options.CrabCoreUrl.TrimEnd('/')+path));
request.Headers.ConnectionClose=true;
// The desktop token from the environment is attached only when it is present and not blank, and it
// is trimmed first.
string token=Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
if(!string.IsNullOrWhiteSpace(token))request.Headers.TryAddWithoutValidation("X-Crab-Token",token.Trim());
using HttpResponseMessage response=await adapterHttp.SendAsync(request);
string raw=await response.Content.ReadAsStringAsync();
// The session is rechecked after the body is read and before any data is relayed to the client.
RequireApplicationLaunchIdentity(identity);
// A body that is not JSON is tolerated here, so a non-success status can still be reported, with
// an empty message.
JsonObject? envelope;try{envelope=JsonNode.Parse(raw) as JsonObject;}catch(System.Text.Json.JsonException){envelope=null;}
// Upstream HTTP failures keep their status code and msg, and are relayed by the matching catch
// below.
if(!response.IsSuccessStatusCode)throw new WorkflowV1ProxyException((int)response.StatusCode,NodeString(envelope?["msg"]));
// Success requires an envelope whose code reads "0" and whose data is an object; anything else
// becomes a 502.
if(envelope==null||NodeString(envelope["code"])!="0"||envelope["data"] is not JsonObject result)throw new InvalidDataException("application_launch_receipt_response_invalid");
await JsonOkAsync(context.Response,result.DeepClone());}catch(InvalidOperationException ex) when(ex.Message=="application_launch_session_changed")
{await JsonErrorAsync(context.Response,409,ex.Message);}catch(WorkflowV1ProxyException ex){await JsonErrorAsync(context.Response,ex.StatusCode,ex.ErrorCode);}catch(Exception ex){await JsonErrorAsync(context.Response,502,ExceptionMessage(ex));}}
/// <summary>
/// Prepares through the cloud workflow-instances endpoint, then starts the instance on the local
/// core, reusing the submission key as the start idempotency id.
/// </summary>
async Task<JsonObject>StartCompiledApplicationAsync(JsonObject arguments,string workflowID,string submissionAttemptKey)
{string instanceCode=NodeString(SessionObject("binding")?["instance"]?["instance_code"]);if(instanceCode.Length==0)throw new InvalidOperationException("desktop_instance_required");
JsonObject prepared=await CloudPostEnvelopeAsync(
    "/api/v1/workflow-instances/prepare",SessionString("session_token"),
    ApplicationLaunchCompilation.BindPrepare(arguments,workflowID,instanceCode,submissionAttemptKey))??throw new InvalidDataException("prepared_start_response_invalid");
string prepareID=NodeString(prepared["prepare_id"]),startCredential=NodeString(prepared["start_credential"]);
// Both values are needed for the core start call; a partial cloud reply is rejected before the
// core is touched.
if(prepareID.Length==0||startCredential.Length==0)throw new InvalidDataException("prepared_start_response_invalid");
// The request cancellation token is not passed here, so starting the core is not cut short by the
// request.
if(ensureCoreAsync!=null)await ensureCoreAsync(CancellationToken.None);
JsonObject started=await CorePostEnvelopeAsync("/pritatro/v1/workflow/instances",new JsonObject{["start_request_id"]="start-"+submissionAttemptKey,["prepare_id"]=prepareID,["start_credential"]=startCredential});
// Renames workflow_instance_id to instance_id; absent fields become JSON null, and
// execution_ingress is fixed.
return new JsonObject{["schema"]="pritatro.ai_task_tool_result.v1",["status"]=NodeString(started["status"]),["result"]=new JsonObject{["instance_id"]=started["workflow_instance_id"]?.DeepClone(),["workflow_id"]=started["workflow_id"]?.DeepClone(),["application_design_closure_ref"]=started["application_design_closure_ref"]?.DeepClone(),["current_node_ids"]=started["current_node_ids"]?.DeepClone(),["runtime_cursor"]=started["runtime_cursor"]?.DeepClone(),["execution_ingress"]="crabcore_local"}};}
/// <summary>
/// Returns null when the installed manifest declares no launch_compiler; otherwise it compiles the
/// draft through the cloud and turns the result into prepare arguments.
/// </summary>
async Task<JsonObject?>CompileApplicationLaunchAsync(string applicationID,string workflowID,JsonObject draft,string requestKey,string submissionKey)
{string identity=ApplicationUIIdentity();JsonObject manifest=await AuthorizedInstalledApplicationManifestAsync(applicationID,false);if(manifest["launch_compiler"]==null)return null;
// A declared compiler must be an object with a non-empty code and version.
if(manifest["launch_compiler"]is not JsonObject compiler||NodeString(compiler["code"]).Length==0||NodeString(compiler["version"]).Length==0)throw new InvalidOperationException("application_launch_compiler_invalid");
// The requested workflow must appear by code in the manifest's workflow_refs.
if(manifest["workflow_refs"]is not JsonArray refs||!refs.OfType<JsonObject>().Any(r=>NodeString(r["code"])==workflowID))throw new InvalidOperationException("application_launch_workflow_not_declared");
string instance=NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
JsonObject request=new()
{
    ["schema"]="wincrabshell.application_launch_compile_request.v1",
    ["application_id"]=applicationID,
    ["workflow_id"]=workflowID,
    ["request_id"]="request-"+requestKey,
    ["submission_id"]="submission-"+submissionKey,
    ["desktop_instance_code"]=instance,
    ["draft"]=draft.DeepClone()
};
JsonObject result=await CloudPostEnvelopeAsync("/api/v1/applications/launch/compile",SessionString("session_token"),request)??throw new InvalidOperationException("application_launch_compiler_response_invalid");
// The session is checked after the cloud call, so a compile result is never paired with a
// different login.
if(!SessionBool("logged_in")||identity!=ApplicationUIIdentity())throw new InvalidOperationException("application_launch_session_changed");return ApplicationLaunchCompilation.PrepareArguments(request,result);}
/// <summary>
/// Shared second half of ApplicationLaunchAsync. The identity is checked before and after each
/// remote step: cloud launch, core startup, and core instance start.
/// </summary>
async Task<JsonObject>StartPreparedApplicationAsync(JsonObject request,string submissionAttemptKey,string identity)
{RequireApplicationLaunchIdentity(identity);
JsonObject prepared=await CloudPostEnvelopeAsync("/api/v1/applications/launch",SessionString("session_token"),request)??throw new InvalidDataException("prepared_start_response_invalid");
RequireApplicationLaunchIdentity(identity);
string prepareID=NodeString(prepared["prepare_id"]),startCredential=NodeString(prepared["start_credential"]);
if(prepareID.Length==0||startCredential.Length==0)throw new InvalidDataException("prepared_start_response_invalid");
// Core startup is awaited between the cloud prepare and the core start, because the start call
// goes to the local core.
if(ensureCoreAsync!=null)await ensureCoreAsync(CancellationToken.None);
RequireApplicationLaunchIdentity(identity);
JsonObject started=await CorePostEnvelopeAsync(
    "/pritatro/v1/workflow/instances",
    new JsonObject{
        ["start_request_id"]="start-"+submissionAttemptKey,
        ["prepare_id"]=prepareID,
        ["start_credential"]=startCredential
    });
RequireApplicationLaunchIdentity(identity);
return new JsonObject{
    ["schema"]="pritatro.ai_task_tool_result.v1",
    ["status"]=NodeString(started["status"]),
    ["result"]=new JsonObject{
        ["instance_id"]=started["workflow_instance_id"]?.DeepClone(),
        ["workflow_id"]=started["workflow_id"]?.DeepClone(),
        ["application_design_closure_ref"]=started["application_design_closure_ref"]?.DeepClone(),
        ["current_node_ids"]=started["current_node_ids"]?.DeepClone(),
        ["runtime_cursor"]=started["runtime_cursor"]?.DeepClone(),
        ["execution_ingress"]="crabcore_local"
    }
};}
/// <summary>
/// Returns the single launch context that core sync has published for this application, or null
/// when the manifest has no compiler or names no context collection.
/// </summary>
async Task<JsonObject?>ApplicationLaunchAuthorityContextAsync(string applicationID,string workflowID)
{string identity=ApplicationUIIdentity();JsonObject manifest=await AuthorizedInstalledApplicationManifestAsync(applicationID,false);if(manifest["launch_compiler"]==null)return null;
if(manifest["launch_compiler"]is not JsonObject compiler||NodeString(compiler["code"]).Length==0||NodeString(compiler["version"]).Length==0)throw new InvalidOperationException("application_launch_compiler_invalid");
if(manifest["workflow_refs"]is not JsonArray refs||!refs.OfType<JsonObject>().Any(r=>NodeString(r["code"])==workflowID))throw new InvalidOperationException("application_launch_workflow_not_declared");
// The collection name may contain only the characters a to z and underscore: "launch_ctx" passes,
// while "Launch" or "ctx-1" throws.
string collection=NodeString(compiler["context_collection"]);if(collection.Length==0)return null;if(collection.Any(c=>c is(<'a' or>'z')and not'_'))throw new InvalidOperationException("application_launch_context_collection_invalid");
string instance=NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
// Contexts are filtered by application_id, and exactly one must remain; zero or duplicates both
// throw.
var contexts=SessionObject("core_sync")?["applications"]?[collection] is JsonArray values?values.OfType<JsonObject>().Where(c=>NodeString(c["application_id"])==applicationID).ToArray():[];
if(contexts.Length!=1)throw new InvalidOperationException("application_launch_context_unavailable");JsonObject context=contexts[0];
// The context must match the session's enterprise, user, instance and session generation, carry an
// authorization_epoch, and have a parseable expires_at that is still in the future.
if(NodeString(context["enterprise_code"])!=SessionString("enterprise_code")||NodeString(context["user_id"])!=SessionString("user_id")
    ||NodeString(context["desktop_instance_code"])!=instance||NodeString(context["session_generation"])!=NodeString(SessionObject("binding")?["core_credential"]?["session_generation"])
    ||NodeString(context["authorization_epoch"]).Length==0||!DateTimeOffset.TryParse(NodeString(context["expires_at"]),out DateTimeOffset expiry)||expiry<=DateTimeOffset.UtcNow)throw new InvalidOperationException("application_launch_context_identity_invalid");
// A detached copy is returned, so callers cannot change the session's core_sync data.
if(!SessionBool("logged_in")||identity!=ApplicationUIIdentity())throw new InvalidOperationException("application_launch_session_changed");return context.DeepClone().AsObject();}
/// <summary>
/// Cloud routes are tried first, then the QuadeLix core routes, then the BlueCrab core routes. It
/// returns false when no table maps the path, so the caller can go on routing.
/// </summary>
async Task<bool>TryApplicationProxyAsync(HttpListenerContext context,string path)
{if(PritaTro.QuadeLix.Shell.ApplicationRoutes.CloudRoutes.TryGetValue(path,out string? cloudPath)){await WorkflowV1ProxyAsync(context,cloudPath);return true;}if(PritaTro.QuadeLix.Shell.ApplicationRoutes.CoreRoutes.TryGetValue(path,out string? corePath)||PritaTro.BlueCrab.Shell.ApplicationRoutes.CoreRoutes.TryGetValue(path,out corePath)){await WorkflowV1CoreProxyAsync(context,corePath);return true;}return false;}
/// <summary>
/// FilePath throws "application_ui_asset_missing" for an absent file, and that case alone maps to
/// false; other exceptions propagate. A bundle with no files counts as installed.
/// </summary>
bool AreApplicationUIAssetsInstalled(string applicationID,string applicationVersion,JsonObject bundle)
{string applicationsDirectory=Path.Combine(options.RuntimeStateDir,"applications");try{foreach(string relativePath in ApplicationUIAssets.Strings(bundle["files"]))ApplicationUIAssets.FilePath(applicationsDirectory,applicationID,applicationVersion,bundle,relativePath);return true;}catch(InvalidOperationException error)when(error.Message=="application_ui_asset_missing"){return false;}}
/// <summary>
/// Installs missing UI bundles for enabled applications in the current catalog projection. It does
/// nothing when logged out or when the enterprise or instance code is empty.
/// </summary>
async Task PrewarmAuthorizedApplicationUIAssetsAsync()
{JsonObject? projected=SessionBool("logged_in")?CurrentApplicationCatalogProjection():null;if(projected==null)return;
string enterprise=SessionString("enterprise_code");string instance=NodeString(SessionObject("binding")?["instance"]?["instance_code"]);if(enterprise.Length==0||instance.Length==0)return;
if(projected["installations"]is not JsonArray installations)return;
foreach(JsonNode? node in installations)
{string app=ApplicationUIAssets.Text(node?["application_id"]);if(app.Length==0||node?["enabled"]?.GetValue<bool>()!=true)continue;
try
{JsonObject manifest=ApplicationUIAssets.ResolveInstalledManifest(projected,app,enterprise,instance);if(manifest["entry"]?["asset_bundle"] is not JsonObject bundle)continue;ApplicationUIAssets.Validate(bundle);
string version=ApplicationUIAssets.Text(manifest["version"]);if(AreApplicationUIAssetsInstalled(app,version,bundle))continue;
// requireFresh is false here, and errors are swallowed per application, so one failing install
// does not stop the rest of the loop.
await InstallApplicationUIForCurrentSessionAsync(app,false);}catch{}}}
async Task InstallApplicationUIForCurrentSessionAsync(string applicationID,bool requireFresh=true){await applicationUIInstallLock.WaitAsync();
try
{string identity=ApplicationUIIdentity();JsonObject authorized=await AuthorizedApplicationUIAsync(applicationID,requireFresh);JsonObject bundle=authorized["bundle"]!.AsObject();
string query="?application_id="+Uri.EscapeDataString(applicationID)+"&application_version="+Uri.EscapeDataString(ApplicationUIAssets.Text(authorized["application_version"]))+
    "&bundle_version="+Uri.EscapeDataString(ApplicationUIAssets.Text(bundle["bundle_version"]))+
    "&instance_code="+Uri.EscapeDataString(NodeString(SessionObject("binding")?["instance"]?["instance_code"]));
JsonObject delivery=await CloudGetEnvelopeAsync("/api/v1/applications/ui-assets"+query,SessionString("session_token"))??throw new InvalidOperationException("application_ui_delivery_unavailable");
// Authorizing again after the download catches a catalog or session change that happened while the
// assets were in flight.
JsonObject current=await AuthorizedApplicationUIAsync(applicationID,requireFresh);
// Nothing is written unless the identity and the full authorization object are unchanged.
if(identity!=ApplicationUIIdentity()||!JsonNode.DeepEquals(current,authorized))throw new InvalidOperationException("application_ui_install_authority_changed");
ApplicationUIInstaller.Install(Path.Combine(options.RuntimeStateDir,"applications"),authorized,delivery);
}finally{applicationUIInstallLock.Release();}}
async Task ApplicationUIInstallAsync(HttpListenerContext context)
{RequireMethod(context,"POST");try{JsonObject input=await ReadJsonObjectAsync(context.Request);
// The body must contain exactly one key, application_id; any extra key is rejected.
if(input.Count!=1||input["application_id"]==null)throw new InvalidOperationException("application_ui_install_arguments_invalid");
string app=ApplicationUIAssets.Text(input["application_id"]);
// requireFresh is true, unlike prewarming. Any failure, including an authority change, is answered
// with 409.
await InstallApplicationUIForCurrentSessionAsync(app,true);
await JsonOkAsync(context.Response,new JsonObject{["application_id"]=app,["locally_ready"]=true});}
catch(Exception ex){await JsonErrorAsync(context.Response,409,ExceptionMessage(ex));}}
/// <summary>
/// Joins token, enterprise, user, instance code and session generation; for example "t", "e", "u",
/// "i", "g" gives "t|e|u|i|g". A token renewal therefore changes the identity too.
/// </summary>
string ApplicationUIIdentity()=>string.Join("|",SessionString("session_token"),SessionString("enterprise_code"),SessionString("user_id"),NodeString(SessionObject("binding")?["instance"]?["instance_code"]),NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]));
/// <summary>
/// Resolves the authorized manifest and returns its id, version and a validated copy of its asset
/// bundle. It throws when the manifest declares no asset bundle.
/// </summary>
async Task<JsonObject>AuthorizedApplicationUIAsync(string applicationID,bool requireFresh=false)
{JsonObject manifest=await AuthorizedInstalledApplicationManifestAsync(applicationID,requireFresh);
JsonObject bundle=manifest["entry"]?["asset_bundle"] as JsonObject??throw new InvalidOperationException("application_ui_not_declared");
ApplicationUIAssets.Validate(bundle);
return new JsonObject{["application_id"]=applicationID,["application_version"]=manifest["version"]?.DeepClone(),["bundle"]=bundle.DeepClone()};}
}
