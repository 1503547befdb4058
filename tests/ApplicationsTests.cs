/*
 * Drives a started ShellHost over HTTP, covering application catalog, UI, launch and deployment
 * routes, artifact import, content, upload and reveal, materials with observation profiles, voice
 * profiles, media sign-in browser windows, and the refusal of artifact refs outside the signed-in
 * owner's folders. Every test starts its own host and signs in before calling routes. Shared
 * helpers build launch requests, hash bytes as lowercase hex SHA-256, import raw bytes as
 * artifacts, read content back, and finish an observation workflow on the core. Cloud replies are
 * bent per test through host.CloudAnswer and host.Answer, which are set back to null afterwards so
 * later requests see normal replies.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin.Tests;

// The reveal and media sign-in tests put the host-program stand-ins on PATH and under
// XDG_DATA_HOME (Mono's LocalApplicationData), both process-wide, so this class never runs beside
// another one.
[CollectionDefinition(nameof(ApplicationsTests), DisableParallelization = true)]
public class ApplicationsTestsCollection { }

/// <summary>
/// Membership in the collection above is what keeps xUnit from running this class beside the others
/// while PATH and XDG_DATA_HOME are changed.
/// </summary>
[Collection(nameof(ApplicationsTests))]
public class ApplicationsTests
{
    [Fact]
    public async Task ApplicationUIIsInstalledAndServedForTheCurrentVersionOnly()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // This first catalog reply is kept as the baseline that the failed refresh below must
        // leave untouched.
        var (_, catalog) = await host.GetAsync("/api/applications/catalog");
        // Single() also asserts that the catalog holds exactly one installation.
        var installation = catalog["data"]!["installations"]!.AsArray().Single()!;
        Assert.Equal("demo_studio", installation["application_id"]!.GetValue<string>());
        // A catalog reply with no envelope fails and leaves the stored catalog in place.
        host.CloudAnswer = (path, envelope) => { if (path == "/api/v1/applications/catalog") envelope.Clear(); };
        // refresh=true makes the shell fetch the catalog from the cloud again; the hook empties
        // that reply, so the route answers 502 instead of serving it.
        Assert.Equal(502, (await host.GetAsync("/api/applications/catalog?refresh=true")).Status);
        host.CloudAnswer = null;
        // The whole JSON text is compared, so any change to the stored catalog caused by the
        // failed refresh would fail here.
        Assert.Equal(catalog.ToJsonString(), (await host.GetAsync("/api/applications/catalog")).Body.ToJsonString());

        var (status, installed) = await host.PostAsync("/api/applications/ui/install", new JsonObject { ["application_id"] = "demo_studio" });
        Assert.True(status == 200, installed.ToJsonString());
        // The installed UI is laid out as applications/<application
        // id>/<version>/ui/<n>/index.html under RuntimeStateDir; the "1" folder is the same
        // segment that ends asset_base below.
        var file = Path.Combine(host.Options.RuntimeStateDir, "applications", "demo_studio", "1.0.0", "ui", "1", "index.html");
        Assert.True(File.Exists(file));

        var (_, ui) = await host.GetAsync("/api/applications/ui?application_id=demo_studio");
        var assetBase = ui["data"]!["asset_base"]!.GetValue<string>();
        // asset_base is built from application id, version 1.0.0 and that same "1" segment, so
        // appending "index.html" addresses the installed file.
        Assert.Equal("/application-assets/demo_studio/1.0.0/1/", assetBase);
        // The served bytes must equal the bytes on disk, which shows the asset route reads the
        // installed file itself.
        Assert.Equal(File.ReadAllBytes(file), await host.Http.GetByteArrayAsync(host.Url + assetBase + "index.html"));
        // The path is well formed but names version 0.9.0; it is refused with 403 because only the
        // current version's UI is served.
        using var stale = await host.Http.GetAsync(host.Url + "/application-assets/demo_studio/0.9.0/1/index.html");
        Assert.Equal(403, (int)stale.StatusCode);
    }

    [Fact]
    public async Task ApplicationRoutesAreAnsweredAndLaunchIsRefusedWithoutLicence()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // This host was started without a licence, so launch is refused before any workflow
        // starts.
        var (status, launch) = await host.PostAsync("/api/applications/launch", LaunchRequest("s1"));
        Assert.Equal(403, status);
        Assert.Equal("license_inactive", launch["msg"]!.GetValue<string>());

        // The action route still answers without a licence; the echo operation hands back the
        // request id and the arguments it was given.
        var (actionStatus, action) = await host.PostAsync("/api/applications/actions/invoke", new JsonObject
        {
            ["application_id"] = "demo_studio", ["request_id"] = "r1", ["operation"] = "echo", ["arguments"] = new JsonObject { ["x"] = 1 },
        });
        Assert.True(actionStatus == 200, action.ToJsonString());
        Assert.Equal("r1", action["data"]!["request_id"]!.GetValue<string>());
        Assert.Equal(1, action["data"]!["result"]!["arguments"]!["x"]!.GetValue<int>());

        // Install and deployment are also open to an unlicensed host; the reply reports the
        // application as enabled.
        var (installStatus, install) = await host.PostAsync("/api/applications/install", new JsonObject { ["application_id"] = "demo_studio" });
        Assert.True(installStatus == 200, install.ToJsonString());
        Assert.True(install["data"]!["enabled"]!.GetValue<bool>());
        var (deployStatus, deployment) = await host.PostAsync("/api/applications/deployment", new JsonObject { ["application_id"] = "demo_studio" });
        Assert.True(deployStatus == 200, deployment.ToJsonString());
        var (_, deployments) = await host.GetAsync("/api/applications/deployment?application_id=demo_studio");
        // Only one deployment has been created, so the first listed item must be it.
        Assert.Equal(deployment["data"]!["deployment_id"]!.GetValue<string>(), deployments["data"]!["items"]![0]!["deployment_id"]!.GetValue<string>());
    }

    [Fact]
    public async Task LicensedLaunchIsPreparedByTheCloudStartedOnTheCoreAndFoundByItsReceipt()
    {
        // licensed: true lets the launch pass the licence check that refuses it in the test above.
        using var host = await ShellHost.StartAsync(licensed: true);
        await host.LoginAsync();
        var (status, launch) = await host.PostAsync("/api/applications/launch", LaunchRequest("s1"));
        Assert.True(status == 200, launch.ToJsonString());
        var instanceId = launch["data"]!["result"]!["instance_id"]!.GetValue<string>();
        Assert.Equal("crabcore_local", launch["data"]!["result"]!["execution_ingress"]!.GetValue<string>());

        // A receipt is looked up by application id, workflow id and submission_attempt_key
        // together.
        var (receiptStatus, receipt) = await host.GetAsync("/api/applications/launch/receipt?application_id=demo_studio&workflow_id=wf_local_text_stats&submission_attempt_key=s1");
        Assert.True(receiptStatus == 200, receipt.ToJsonString());
        Assert.Equal(instanceId, receipt["data"]!["workflow_instance_id"]!.GetValue<string>());
        // The core start request id is derived from the submission key: key "s1" gives "start-s1".
        Assert.Equal("start-s1", receipt["data"]!["start_request_id"]!.GetValue<string>());
        // A retried launch with the same submission key maps to the same core start.
        var (_, again) = await host.PostAsync("/api/applications/launch", LaunchRequest("s1"));
        Assert.Equal(instanceId, again["data"]!["result"]!["instance_id"]!.GetValue<string>());
        // No launch ever used key "s2", so no receipt exists for it.
        var (missing, _) = await host.GetAsync("/api/applications/launch/receipt?application_id=demo_studio&workflow_id=wf_local_text_stats&submission_attempt_key=s2");
        Assert.Equal(404, missing);
    }

    [Fact]
    public async Task ArtifactsAreImportedServedUploadedAndRevealed()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // A fixed seed of 7 gives the same 3000 bytes on every run, which keeps the expected hash
        // stable.
        var bytes = new byte[3000];
        new Random(7).NextBytes(bytes);
        var sha = Sha256(bytes);

        var local = await ImportAsync(host, "a.png", bytes);
        var localRef = local["artifact_ref"]!.GetValue<string>();
        Assert.StartsWith("artifact://desktop/", localRef);
        Assert.Equal(sha, local["sha256"]!.GetValue<string>());
        Assert.Equal(bytes, await ContentAsync(host, localRef));

        // The appended "&scope=cloud" sends the same bytes to cloud storage; the hash must match
        // the local copy.
        var cloud = await ImportAsync(host, "a.png", bytes, "&scope=cloud");
        Assert.StartsWith("artifact://cloud/", cloud["artifact_ref"]!.GetValue<string>());
        Assert.Equal(sha, cloud["sha256"]!.GetValue<string>());
        Assert.Equal(bytes, await ContentAsync(host, cloud["artifact_ref"]!.GetValue<string>()));
        // A download cut off by the cloud ends the local response with a 502.
        host.Answer = path => path == "/api/v1/artifacts/download" ? (200, null) : null;
        // The host.Answer hook returns status 200 with null for the cloud download path, and the
        // local content route is expected to end with 502.
        using (var cut = await host.Http.GetAsync(host.Url + "/api/artifacts/content?ref=" + Uri.EscapeDataString(cloud["artifact_ref"]!.GetValue<string>())))
            Assert.Equal(502, (int)cut.StatusCode);
        // Resetting the hook keeps the following requests on normal cloud replies.
        host.Answer = null;

        // An import with an empty body is refused with 400 before anything is stored.
        var (emptyStatus, empty) = await host.SendAsync(new HttpRequestMessage(HttpMethod.Post, host.Url + "/api/artifacts/import?filename=a.png") { Content = new ByteArrayContent([]) });
        Assert.Equal(400, emptyStatus);
        Assert.Equal("artifact_file_empty", empty["msg"]!.GetValue<string>());

        // ensure-cloud uploads the local artifact and returns a cloud ref that carries the same
        // SHA-256.
        var (uploadStatus, uploaded) = await host.PostAsync("/api/artifacts/ensure-cloud", new JsonObject { ["artifact_ref"] = localRef, ["upload_request_id"] = "u1" });
        Assert.True(uploadStatus == 200, uploaded.ToJsonString());
        Assert.StartsWith("artifact://cloud/", uploaded["data"]!["artifact_ref"]!.GetValue<string>());
        Assert.Equal(sha, uploaded["data"]!["sha256"]!.GetValue<string>());

        // This is the same log path that WithHostProgramsAsync exports as EXPLORER_STANDIN_LOG.
        var log = Path.Combine(host.Root, "explorer.log");
        // Reveal runs inside WithHostProgramsAsync so the shell finds the explorer program placed
        // on PATH.
        var (revealStatus, revealed) = await WithHostProgramsAsync(host.Root, () => host.PostAsync("/api/artifacts/reveal", new JsonObject { ["artifact_ref"] = localRef }));
        Assert.True(revealStatus == 200, revealed.ToJsonString());
        // The reveal reply puts a filesystem path in artifact_ref, and that file holds the
        // imported bytes.
        var path = revealed["data"]!["artifact_ref"]!.GetValue<string>();
        Assert.Equal(bytes, File.ReadAllBytes(path));
        // The explorer program logs its arguments; the shell is expected to pass "/select,"
        // followed by the file path.
        Assert.Equal("/select," + path, await WaitFileAsync(log));
    }

    [Fact]
    public async Task MaterialsAreListedGivenAnObservationProfileAndDeleted()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        var bytes = new byte[] { 1, 2, 3, 4 };
        // Importing an image also creates a material, which is why the list below holds exactly
        // one entry.
        var artifact = await ImportAsync(host, "m.png", bytes);
        var (_, list) = await host.GetAsync("/api/materials");
        var material = list["data"]!["materials"]!.AsArray().Single()!;
        var materialId = material["material_id"]!.GetValue<string>();
        var artifactRef = artifact["artifact_ref"]!.GetValue<string>();
        Assert.Equal(artifactRef, material["artifact_ref"]!.GetValue<string>());
        Assert.Equal(Sha256(bytes), material["sha256"]!.GetValue<string>());

        // Both observations carry the material's hash, formatted as "sha256:" plus the lowercase
        // hex digest.
        var bound = await FinishedObservationAsync(host, "o1", artifactRef, "sha256:" + Sha256(bytes));
        // This one names the artifact ref with "-other" appended, so its evidence is not bound to
        // the material even though the hash matches.
        var unbound = await FinishedObservationAsync(host, "o2", artifactRef + "-other", "sha256:" + Sha256(bytes));
        // attach_observation links a finished workflow instance to the material and returns the
        // resulting observation profile.
        var (status, attached) = await host.PostAsync("/api/materials", new JsonObject { ["action"] = "attach_observation", ["material_id"] = materialId, ["workflow_instance_id"] = bound });
        Assert.True(status == 200, attached.ToJsonString());
        var profile = attached["data"]!["observation_profile"]!;
        Assert.Equal("ready", profile["status"]!.GetValue<string>());
        Assert.Equal(bound, profile["workflow_instance_id"]!.GetValue<string>());
        // The first entity ref of the ready profile comes from the observation's subject.
        Assert.Equal("material.entity.subject.001", profile["entities"]![0]!["entity_ref"]!.GetValue<string>());
        var (_, listed) = await host.GetAsync("/api/materials");
        // The profile is stored with the material, since a fresh listing carries it as well.
        Assert.NotNull(listed["data"]!["materials"]![0]!["observation_profile"]);
        // Evidence naming another artifact is refused.
        var (unboundStatus, refused) = await host.PostAsync("/api/materials", new JsonObject { ["action"] = "attach_observation", ["material_id"] = materialId, ["workflow_instance_id"] = unbound });
        Assert.Equal((409, "material_observation_source_unbound"), (unboundStatus, refused["msg"]!.GetValue<string>()));

        // The material's stored file is found before deletion; Single() asserts it is the only
        // file under artifacts/materials.
        var path = Directory.GetFiles(Path.Combine(host.Options.CoreRuntimeDir, "artifacts", "materials"), "*", SearchOption.AllDirectories).Single();
        var (deleteStatus, _) = await host.SendAsync(new HttpRequestMessage(HttpMethod.Delete, host.Url + "/api/materials?material_id=" + materialId));
        Assert.Equal(200, deleteStatus);
        // Deleting the material also removes its file from the core runtime folder.
        Assert.False(File.Exists(path));
        Assert.Empty((await host.GetAsync("/api/materials")).Body["data"]!["materials"]!.AsArray());
        // A second delete of the same id answers 404.
        var (goneStatus, _) = await host.SendAsync(new HttpRequestMessage(HttpMethod.Delete, host.Url + "/api/materials?material_id=" + materialId));
        Assert.Equal(404, goneStatus);
    }

    [Fact]
    public async Task VoiceProfileIsCreatedFromAnImportedAudioListedAndDeleted()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // Any imported artifact can serve as reference audio; the import does not check its
        // content here.
        var audio = await ImportAsync(host, "v.wav", [9, 8, 7]);
        var (status, created) = await host.PostAsync("/api/voice-profiles", new JsonObject
        {
            ["name"] = "Me", ["reference_audio_artifact_ref"] = audio["artifact_ref"]!.DeepClone(), ["authorization_record_ref"] = "auth-1", ["voice_prompt_text"] = "hello",
        });
        Assert.True(status == 200, created.ToJsonString());
        var profileId = created["data"]!["profile_id"]!.GetValue<string>();
        // The sample's audio hash is the SHA-256 of the imported bytes 9, 8, 7.
        Assert.Equal(Sha256([9, 8, 7]), created["data"]!["samples"]![0]!["audio_sha256"]!.GetValue<string>());
        var (_, list) = await host.GetAsync("/api/voice-profiles");
        Assert.Equal(profileId, list["data"]!["profiles"]!.AsArray().Single()!["profile_id"]!.GetValue<string>());
        // The profile id from the create reply is passed as a query parameter to delete the
        // profile.
        var (deleteStatus, _) = await host.SendAsync(new HttpRequestMessage(HttpMethod.Delete, host.Url + "/api/voice-profiles?profile_id=" + profileId));
        Assert.Equal(200, deleteStatus);
        Assert.Empty((await host.GetAsync("/api/voice-profiles")).Body["data"]!["profiles"]!.AsArray());
    }

    [Fact]
    public async Task MediaLoginOpensTheBrowserWithItsOwnProfileAndClosesIt()
    {
        // withCore: false starts the host without a core; the media sign-in routes are expected to
        // answer without one.
        using var host = await ShellHost.StartAsync(withCore: false);
        await host.LoginAsync();
        // Only supported platforms are accepted; "weibo" is refused with 400 before any browser is
        // sought.
        var (platformStatus, platform) = await host.PostAsync("/api/media-auth/open-login", new JsonObject { ["platform"] = "weibo", ["browser"] = "shell_chrome" });
        Assert.Equal((400, "media_login_platform_invalid"), (platformStatus, platform["msg"]!.GetValue<string>()));
        // Only the shell_chrome program is placed for these tests, so shell_edge is reported as
        // not found.
        var (edgeStatus, edge) = await host.PostAsync("/api/media-auth/open-login", new JsonObject { ["platform"] = "douyin", ["browser"] = "shell_edge" });
        Assert.Equal((404, "media_auth_browser_not_found"), (edgeStatus, edge["msg"]!.GetValue<string>()));

        // Each browser id gets its own profile folder under RuntimeStateDir/media-auth, which is
        // passed as --user-data-dir.
        var profile = Path.Combine(host.Options.RuntimeStateDir, "media-auth", "shell_chrome");
        // The placed browser program leaves its launch arguments in this file inside the profile
        // folder, which the test reads.
        var args = Path.Combine(profile, "launch-args.txt");
        await WithHostProgramsAsync(host.Root, async () =>
        {
            var (status, opened) = await host.PostAsync("/api/media-auth/open-login", new JsonObject { ["platform"] = "douyin", ["browser"] = "shell_chrome" });
            Assert.True(status == 200, opened.ToJsonString());
            var first = await WaitFileAsync(args);
            Assert.Contains("--user-data-dir=" + profile, first);
            // Without source_url the platform's default sign-in page is the last argument.
            Assert.EndsWith("https://www.douyin.com/", first);
            // Deleting the file makes the next wait see only the second launch's arguments.
            File.Delete(args);
            // A given source_url replaces the default page as the last argument.
            var (againStatus, _) = await host.PostAsync("/api/media-auth/open-login", new JsonObject { ["platform"] = "douyin", ["browser"] = "shell_chrome", ["source_url"] = "https://creator.douyin.com/login" });
            Assert.Equal(200, againStatus);
            var second = await WaitFileAsync(args);
            Assert.Contains("--user-data-dir=" + profile, second);
            Assert.EndsWith("https://creator.douyin.com/login", second);
            // The helper is generic over its result, so this lambda returns a value it does not
            // use.
            return 0;
        });
        // The second window replaced the first, so one browser is closed and then none.
        var (_, closed) = await host.PostAsync("/api/media-auth/close-browser", new JsonObject { ["browser"] = "shell_chrome" });
        Assert.Equal(1, closed["data"]!["closed_count"]!.GetValue<int>());
        var (_, none) = await host.PostAsync("/api/media-auth/close-browser", new JsonObject { ["browser"] = "shell_chrome" });
        Assert.Equal(0, none["data"]!["closed_count"]!.GetValue<int>());
    }

    [Fact]
    public async Task ArtifactRefsOutsideTheArtifactFoldersAreRefused()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // The full path is the base for the crafted refs below, which must compare against the
        // resolved runtime folder.
        var runtime = Path.GetFullPath(host.Options.CoreRuntimeDir);
        Directory.CreateDirectory(runtime);
        // This sibling file's path begins with the runtime folder's path text but is not inside
        // that folder, and it must still be refused.
        File.WriteAllText(runtime + "2.txt", "sibling");
        // Splitting a desktop ref on '/' gives "artifact:", "", "desktop", the instance, "users",
        // the owner key and the file name, so index 3 is the instance and index 5 the owner key.
        var own = (await ImportAsync(host, "a.png", [1]))["artifact_ref"]!.GetValue<string>().Split('/');
        var (instance, ownerKey) = (own[3], own[5]);
        // The traversal path is encoded as URL-safe base64 without padding, so it arrives as an
        // encoded segment after "/runtime/".
        var escape = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("../../../etc/passwd")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Each case pairs a ref with the status and error code expected: absolute paths outside
        // the runtime, a climb out through "..", the sibling file, a relative path, an encoded
        // escape, another instance, an owner key that is not the signed-in user's, and an escaped
        // traversal in the file name.
        foreach (var (reference, status, code) in new[]
        {
            ("/etc/passwd", 403, "artifact_path_outside_runtime"),
            (runtime + "/../state/shell_session.json", 403, "artifact_path_outside_runtime"),
            (runtime + "2.txt", 403, "artifact_path_outside_runtime"),
            ("relative/file.png", 400, "artifact_ref_invalid"),
            ("artifact://desktop/" + instance + "/runtime/" + escape, 403, "desktop_artifact_path_outside_runtime"),
            ("artifact://desktop/other-instance/imports.png", 403, "desktop_artifact_instance_mismatch"),
            ("artifact://desktop/" + instance + "/users/" + new string('0', 32) + "/a.png", 403, "desktop_artifact_owner_mismatch"),
            ("artifact://desktop/" + instance + "/users/" + ownerKey + "/..%2F..%2F..%2Fshell_session.json", 400, "desktop_artifact_ref_invalid"),
        })
        {
            var (actual, body) = await host.GetAsync("/api/artifacts/content?ref=" + Uri.EscapeDataString(reference));
            // The null-conditional on msg turns a reply without a message into a failed comparison
            // rather than an exception, and the failure message names the ref and body.
            Assert.True((status, code) == (actual, body["msg"]?.GetValue<string>()), reference + " -> " + body.ToJsonString());
        }
        // Reveal answers 404 for the sibling file, not the 403 the content route gives.
        var (revealStatus, _) = await host.PostAsync("/api/artifacts/reveal", new JsonObject { ["artifact_ref"] = runtime + "2.txt" });
        Assert.Equal(404, revealStatus);
    }

    [Fact]
    public async Task OwnerKeysKeepTwoUsersMaterialsApart()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // The default sign-in is the first user; their artifact ref and material id are kept for
        // the checks made as the second user.
        var aliceRef = (await ImportAsync(host, "a.png", [1]))["artifact_ref"]!.GetValue<string>();
        var aliceMaterial = (await host.GetAsync("/api/materials")).Body["data"]!["materials"]![0]!["material_id"]!.GetValue<string>();

        // The second user signs in to the same enterprise, "demo", on the same host.
        await host.LoginAsync("demo", "bob", "bob-pass");
        Assert.Empty((await host.GetAsync("/api/materials")).Body["data"]!["materials"]!.AsArray());
        // The owner key inside the first user's ref does not match the second user's key, so
        // content is refused.
        var (contentStatus, content) = await host.GetAsync("/api/artifacts/content?ref=" + Uri.EscapeDataString(aliceRef));
        Assert.Equal((403, "desktop_artifact_owner_mismatch"), (contentStatus, content["msg"]!.GetValue<string>()));
        // Another user's material is reported as missing, not as forbidden.
        var (deleteStatus, _) = await host.SendAsync(new HttpRequestMessage(HttpMethod.Delete, host.Url + "/api/materials?material_id=" + aliceMaterial));
        Assert.Equal(404, deleteStatus);
        // Another user's artifact cannot be used as reference audio either.
        var (voiceStatus, voice) = await host.PostAsync("/api/voice-profiles", new JsonObject { ["name"] = "x", ["reference_audio_artifact_ref"] = aliceRef, ["authorization_record_ref"] = "a" });
        Assert.Equal((400, "voice_profile_audio_invalid"), (voiceStatus, voice["msg"]!.GetValue<string>()));
        var bobRef = (await ImportAsync(host, "b.png", [2]))["artifact_ref"]!.GetValue<string>();
        // Index 5 is the owner key segment; the two users' refs must differ there.
        Assert.NotEqual(aliceRef.Split('/')[5], bobRef.Split('/')[5]);

        // Signing back in as the first user shows their material and content were kept through the
        // other session.
        await host.LoginAsync();
        var materials = (await host.GetAsync("/api/materials")).Body["data"]!["materials"]!.AsArray();
        Assert.Equal(aliceMaterial, materials.Single()!["material_id"]!.GetValue<string>());
        Assert.Equal(new byte[] { 1 }, await ContentAsync(host, aliceRef));
    }

    /// <summary>
    /// The submission key feeds both the draft correlation key, "d-s1" for "s1", and
    /// submission_attempt_key, which identifies the launch for retries and receipts.
    /// </summary>
    private static JsonObject LaunchRequest(string submissionKey) => new()
    {
        ["application_id"] = "demo_studio", ["workflow_id"] = "wf_local_text_stats", ["draft"] = new JsonObject { ["text"] = "hi" },
        ["draft_correlation_key"] = "d-" + submissionKey, ["submission_attempt_key"] = submissionKey,
    };

    /// <summary>
    /// BitConverter writes bytes as dash-separated uppercase pairs, so removing dashes and
    /// lowercasing gives 64 lowercase hex characters; bytes 0x0A, 0xFF become "0A-FF" and then
    /// "0aff".
    /// </summary>
    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The file name and the optional query are appended as given, so query must begin with
    /// "&amp;"; the reply's data object holds artifact_ref and sha256.
    /// </summary>
    private static async Task<JsonObject> ImportAsync(ShellHost host, string name, byte[] bytes, string query = "")
    {
        var (status, body) = await host.SendAsync(new HttpRequestMessage(HttpMethod.Post, host.Url + "/api/artifacts/import?filename=" + name + query) { Content = new ByteArrayContent(bytes) });
        Assert.True(status == 200, body.ToJsonString());
        return body["data"]!.AsObject();
    }

    /// <summary>
    /// GetByteArrayAsync throws on a non-success status, so callers only use this for refs that
    /// must be readable.
    /// </summary>
    private static Task<byte[]> ContentAsync(ShellHost host, string reference) =>
        host.Http.GetByteArrayAsync(host.Url + "/api/artifacts/content?ref=" + Uri.EscapeDataString(reference));

    /// <summary>Starts a workflow instance on the core and finishes it with an observation output for the given source.</summary>
    private static async Task<string> FinishedObservationAsync(ShellHost host, string key, string artifactRef, string hash)
    {
        // The start ids are derived from key: "o1" gives start-o1, prep-o1 and cred-o1, so each
        // call starts a distinct instance.
        var (status, started) = await host.PostAsync("/api/workflow-v1/instances", new JsonObject
        {
            ["start_request_id"] = "start-" + key, ["prepare_id"] = "prep-" + key, ["start_credential"] = "cred-" + key, ["workflow_id"] = "personal_material_image_observation",
        });
        Assert.True(status == 200, started.ToJsonString());
        var id = started["data"]!["workflow_instance_id"]!.GetValue<string>();
        // The request source, the semantic observation and the geometry evidence all name the same
        // artifact ref and hash, which is what the material attach checks against.
        var output = new JsonObject
        {
            ["request"] = new JsonObject { ["sources"] = new JsonArray(new JsonObject { ["artifact_ref"] = artifactRef, ["content_hash"] = hash, ["media_type"] = "image" }) },
            ["semantic_proposal"] = new JsonObject
            {
                ["observations"] = new JsonArray(new JsonObject
                {
                    ["artifact_ref"] = artifactRef, ["content_hash"] = hash,
                    ["visual_analysis"] = new JsonObject { ["subject"] = new JsonObject { ["kind"] = "person", ["description"] = "a runner", ["confidence"] = 0.9 } },
                }),
            },
            ["geometry_evidence"] = new JsonObject { ["source_artifact_ref"] = artifactRef, ["source_content_hash"] = hash, ["regions"] = new JsonArray() },
            ["semantic_execution_receipt"] = new JsonObject { ["model"] = "m" },
            ["geometry_execution_receipt"] = new JsonObject { ["model"] = "g" },
        };
        // Completing the interaction with this output finishes the instance, whose id is returned
        // for attach_observation.
        var (completed, body) = await host.PostAsync("/api/workflow-v1/interactions/complete", new JsonObject { ["workflow_instance_id"] = id, ["output"] = output });
        Assert.True(completed == 200, body.ToJsonString());
        return id;
    }

    /// <summary>
    /// Runs a call with the host-program stand-ins placed as the README's start places them:
    /// explorer.exe on PATH (logging to root/explorer.log) and chrome.exe under XDG_DATA_HOME.
    /// </summary>
    private static async Task<T> WithHostProgramsAsync<T>(string root, Func<Task<T>> call)
    {
        // Walks up from the test output folder until a stubs/HostPrograms folder is found beside
        // it.
        var programs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(programs, "stubs", "HostPrograms"))) programs = Path.GetDirectoryName(programs.TrimEnd('/'))!;
        programs = Path.Combine(programs, "stubs", "HostPrograms");
        // The browser copy is placed under root/xdg, the same folder exported as XDG_DATA_HOME
        // below, so the shell looks for it there.
        var chrome = Path.Combine(root, "xdg", "Google", "Chrome", "Application", "chrome.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(chrome)!);
        File.Copy(Path.Combine(programs, "chrome.exe"), chrome);
        // chmod 755 makes the copied program executable so the shell can start it.
        Process.Start("chmod", "755 \"" + chrome + "\"")!.WaitForExit();
        // The current values, null for unset ones, are saved so the finally block can put the
        // environment back.
        var saved = new[] { "PATH", "XDG_DATA_HOME", "EXPLORER_STANDIN_LOG" }.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        // Prepending the programs folder makes its explorer program win over any other on PATH.
        Environment.SetEnvironmentVariable("PATH", programs + Path.PathSeparator + saved["PATH"]);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "xdg"));
        Environment.SetEnvironmentVariable("EXPLORER_STANDIN_LOG", Path.Combine(root, "explorer.log"));
        // The finally block restores all three variables even when the call throws; setting a
        // saved null removes a variable that was unset before.
        try { return await call(); }
        finally { foreach (var pair in saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value); }
    }

    private static async Task<string> WaitFileAsync(string path)
    {
        // Polls at most 100 times at 50 ms, about 5 s, until the file exists and is not empty; a
        // file that never appears makes ReadAllText throw.
        for (var i = 0; i < 100 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++) await Task.Delay(50);
        // The extra 50 ms gives a writer that has begun the file time to finish before it is read.
        await Task.Delay(50);
        return File.ReadAllText(path).Trim();
    }
}
