/*
 * Each test starts a ShellHost, usually signs in through SignedInAsync, and then calls local
 * routes with GetAsync or PostAsync, asserting on the returned status and JSON envelope. Data,
 * Text and Obj unpack that envelope: the payload sits under "data", and Text turns a missing node
 * into an empty string so a missing field fails as a value mismatch. Some tests change upstream
 * answers partway through by adding to CloudAnswer or setting Answer, so only the assertions after
 * that point see the changed replies. Every host is disposed at the end of its test through a
 * using declaration or statement.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin.Tests;

/// <summary>
/// Issue 6: the legacy /api/workflows routes, the /api/workflow-v1 cloud and core proxies, personal
/// workflow plans, video production (001) and software-robot (003) routes, and the auth callback.
/// </summary>
public class WorkflowTests
{
    /// <summary>
    /// AsObject throws when the envelope has no "data" object, so a route that answers without a
    /// payload fails the test at this call.
    /// </summary>
    static JsonObject Data(JsonObject body) => body["data"]!.AsObject();
    /// <summary>
    /// GetValue&lt;string&gt; throws on a non-string node, so any field compared through Text must
    /// be a JSON string; for example, version "2" at the definitions detail is expected as text,
    /// not a number.
    /// </summary>
    static string Text(JsonNode? node) => node?.GetValue<string>() ?? "";
    /// <summary>
    /// Parses the raw JSON literals used as request bodies and throws if the root is not an object.
    /// </summary>
    static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>
    /// Asserts that restore_status is "ready" before returning, so a later route failure is not
    /// caused by an unfinished session restore. The licensed flag is passed straight to StartAsync;
    /// only the licensed workflow test sets it.
    /// </summary>
    static async Task<ShellHost> SignedInAsync(bool licensed = false)
    {
        var host = await ShellHost.StartAsync(licensed: licensed);
        var session = await host.LoginAsync();
        Assert.Equal("ready", Text(session["restore_status"]));
        return host;
    }

    [Fact]
    public async Task LocalTemplatesDraftsAndPublishedListAreSavedListedAndDeleted()
    {
        using var host = await SignedInAsync();
        var (status, saved) = await host.PostAsync("/api/workflows/templates", Obj("""{"name":"Weekly","payload":{"task_name":"weekly","trigger_type":"manual","workflow":{"workflow_id":"wf-weekly","tasks":[{"skill_code":"desktop.echo"}]}}}"""));
        Assert.Equal(200, status);
        // The saved template_id comes from payload.workflow.workflow_id, and the envelope command
        // is workflow_run because the trigger_type is manual.
        Assert.Equal("wf-weekly", Text(Data(saved)["saved"]!["template_id"]));
        Assert.Equal("workflow_run", Text(Data(saved)["saved"]!["envelope"]!["cmd"]));
        Assert.Equal("Weekly", Text(Data((await host.GetAsync("/api/workflows/templates")).Body)["items"]![0]!["name"]));
        // The id is sent in upper case yet removes "wf-weekly", so the test expects template ids
        // to match without regard to case. The reply also carries the remaining list, which is
        // empty here.
        var deleted = Data((await host.PostAsync("/api/workflows/templates/delete", new JsonObject { ["id"] = "WF-WEEKLY" })).Body);
        Assert.True(deleted["removed"]!.GetValue<bool>());
        Assert.Empty(deleted["items"]!.AsArray());

        // A draft without a manual trigger is a schedule; each save bumps the single draft's version.
        await host.PostAsync("/api/workflows/draft", Obj("""{"source_text":"every night","payload":{"task_name":"nightly","cron":"0 2 * * *"}}"""));
        var draft = Data((await host.PostAsync("/api/workflows/draft", Obj("""{"source_text":"every night at 3","payload":{"task_name":"nightly","cron":"0 3 * * *"}}"""))).Body)["draft"]!;
        Assert.Equal(2, draft["version"]!.GetValue<int>());
        Assert.Equal("schedule_upsert", Text(draft["envelope"]!["cmd"]));
        // Reading the draft back returns the second save's source_text, which shows that the later
        // save replaced the earlier one instead of adding a second draft.
        Assert.Equal("every night at 3", Text(Data((await host.GetAsync("/api/workflows/draft")).Body)["draft"]!["source_text"]));
        // The draft route accepts GET, POST and DELETE in this test; a PUT is answered with 405
        // rather than being treated as a save.
        Assert.Equal(405, (await host.PostAsync("/api/workflows/draft", new JsonObject(), "PUT")).Status);
        Assert.True(Data((await host.PostAsync("/api/workflows/draft", null, "DELETE")).Body)["removed"]!.GetValue<bool>());
        // A second DELETE reports removed=false rather than an error, so clearing an absent draft
        // is not a failure.
        Assert.False(Data((await host.PostAsync("/api/workflows/draft", null, "DELETE")).Body)["removed"]!.GetValue<bool>());
        Assert.False(Data((await host.GetAsync("/api/workflows/draft")).Body)["has_draft"]!.GetValue<bool>());

        // Nothing is published yet; deleting an id the cloud does not hold fails there first.
        Assert.Empty(Data((await host.GetAsync("/api/workflows/published")).Body)["items"]!.AsArray());
        var (deleteStatus, deleteBody) = await host.PostAsync("/api/workflows/published/delete", new JsonObject { ["id"] = "wf-unknown" });
        // The cloud's refusal comes back as HTTP 502 from the local route, with the cloud's
        // message carried in msg.
        Assert.Equal(502, deleteStatus);
        Assert.Equal("workflow_not_found", Text(deleteBody["msg"]));
    }

    [Fact]
    public async Task LegacyWorkflowRoutesAreRefusedByTheLicenceCheck()
    {
        using var host = await SignedInAsync();
        // Both the list and the detail GET fail the same way on an unlicensed host, even for
        // wf_local_text_stats, which the licensed test finds in the catalog.
        foreach (var path in new[] { "/api/workflows", "/api/workflows/detail?workflow_id=wf_local_text_stats" })
            Assert.Equal((403, "license_inactive"), await StatusAndMsg(host.GetAsync(path)));
        // All four POST actions share the same 403, so the workflow_id in the body makes no
        // difference without a licence.
        foreach (var path in new[] { "run", "schedule", "publish", "control" })
            Assert.Equal((403, "license_inactive"), await StatusAndMsg(host.PostAsync("/api/workflows/" + path, new JsonObject { ["workflow_id"] = "wf_local_text_stats" })));
    }

    /// <summary>
    /// Takes the call's task before it is awaited, so a request can be passed inline. Status and
    /// msg are returned together so one Assert.Equal checks both; a missing msg compares as "".
    /// </summary>
    static async Task<(int, string)> StatusAndMsg(Task<(int Status, JsonObject Body)> call)
    {
        var (status, body) = await call;
        return (status, Text(body["msg"]));
    }

    [Fact]
    public async Task LicensedWorkflowsAreListedRunScheduledPublishedAndPaused()
    {
        using var host = await SignedInAsync(licensed: true);
        var list = Data((await host.GetAsync("/api/workflows")).Body);
        // This sync_source appears while the cloud catalog answers normally; the end of this test
        // shows the value when it fails.
        Assert.Equal("crabcloud_workflow_catalog", Text(list["sync_source"]));
        Assert.Contains(list["items"]!.AsArray(), w => Text(w!["workflow_id"]) == "wf_local_text_stats");
        Assert.Equal("Text statistics", Text(Data((await host.GetAsync("/api/workflows/detail?workflow_id=wf_local_text_stats")).Body)["workflow_name"]));

        // Run: compiled by the cloud, prepared there, started on the core as a workflow instance.
        var (runStatus, run) = await host.PostAsync("/api/workflows/run", Obj("""{"workflow_id":"wf_local_text_stats","application_id":"demo_studio","draft_correlation_key":"draft-1","submission_attempt_key":"attempt-1","creation_draft":{"text":"hello"}}"""));
        // The response body serves as the assertion message, so a failed run prints the server's
        // error.
        Assert.True(runStatus == 200, run.ToJsonString());
        var instanceID = Text(Data(run)["result"]!["instance_id"]);
        Assert.Equal("running", Text(Data(run)["status"]));
        var instance = Data((await host.GetAsync("/api/workflow-v1/instances/detail?workflow_instance_id=" + instanceID)).Body);
        // The start_request_id is the submission_attempt_key with a "start-" prefix: "attempt-1"
        // becomes "start-attempt-1".
        Assert.Equal("start-attempt-1", Text(instance["start_request_id"]));

        // Schedule: a source skill makes it a pipeline with the source defaults filled in.
        var schedule = Data((await host.PostAsync("/api/workflows/schedule", Obj("""{"job_id":"nightly","task_name":"Nightly","cron":"0 2 * * *","source":{"skill_code":"local_text_stats"}}"""))).Body)["core_result"]!;
        Assert.Equal("accepted", Text(schedule["status"]));
        Assert.Equal("skill_pipeline", Text(schedule["payload"]!["task_type"]));
        // The source job id is derived from the schedule's job_id: "nightly" plus "_source" gives
        // "nightly_source".
        Assert.Equal("nightly_source", Text(schedule["payload"]!["source"]!["job_id"]));

        // Publish a scheduled and a manual workflow: core step, cloud record, core refresh, local list.
        var (pubStatus, scheduled) = await host.PostAsync("/api/workflows/publish", Obj("""{"payload":{"job_id":"wf-nightly","task_name":"Nightly","task_type":"skill_trigger","cron":"0 3 * * *","workflow":{"workflow_id":"wf-nightly","tasks":[]}}}"""));
        Assert.True(pubStatus == 200, scheduled.ToJsonString());
        // A payload with a cron and no manual trigger is published through schedule_upsert and
        // gives an active cloud record.
        Assert.Equal("schedule_upsert", Text(Data(scheduled)["operation"]));
        Assert.Equal("active", Text(Data(scheduled)["cloud_workflow"]!["status"]));
        var manual = Data((await host.PostAsync("/api/workflows/publish", Obj("""{"payload":{"task_name":"Once","trigger_type":"manual","workflow":{"workflow_id":"wf-once","tasks":[{"skill_code":"local_text_stats"}]}}}"""))).Body);
        // A manual payload is published as a workflow_run. The reply then also holds the core
        // refresh answer.
        Assert.Equal("workflow_run", Text(manual["operation"]));
        Assert.Equal("success", Text(manual["core_result"]!["status"]));
        Assert.Equal("refresh_workflows_resp", Text(manual["refresh_result"]!["cmd"]));
        var published = Data((await host.GetAsync("/api/workflows/published")).Body)["items"]!.AsArray();
        // The list puts wf-once before wf-nightly although wf-nightly was published first, so the
        // test expects the most recent publish first.
        Assert.Equal(new[] { "wf-once", "wf-nightly" }, published.Select(p => Text(p!["id"])));

        // Pause (disable) the scheduled one: the core schedule and the cloud record both change.
        var paused = Data((await host.PostAsync("/api/workflows/control", new JsonObject { ["workflow_id"] = "wf-nightly", ["action"] = "disable" })).Body);
        Assert.Equal("disabled", Text(paused["core_result"]!["schedule_status"]));
        Assert.Equal("disabled", Text(paused["cloud_status"]!["status"]));
        // This route accepts "disable" but not "pause". The refusal is a 502 whose msg ends with
        // the rejected action after the colon, unlike the workflow-v1 instance control, which does
        // accept pause.
        Assert.Equal((502, "unsupported_workflow_control_action:pause"), await StatusAndMsg(host.PostAsync("/api/workflows/control", new JsonObject { ["workflow_id"] = "wf-nightly", ["action"] = "pause" })));

        var removed = Data((await host.PostAsync("/api/workflows/published/delete", new JsonObject { ["id"] = "wf-once" })).Body);
        Assert.True(removed["removed"]!.GetValue<bool>());
        // Deleting the published wf-once also removes it from the licensed catalog list.
        Assert.DoesNotContain(Data((await host.GetAsync("/api/workflows")).Body)["items"]!.AsArray(), w => Text(w!["workflow_id"]) == "wf-once");

        // With the cloud catalog failing, the core's cached catalog is listed only for its own user.
        host.CloudAnswer += (path, envelope) => { if (path == "/api/v1/crab/workflow/catalog") envelope["code"] = 500; };
        // The cached catalog is read from CoreRuntimeDir/workflow/catalog.json. The directory is
        // created first because File.WriteAllText does not create missing folders.
        var cached = Path.Combine(host.Options.CoreRuntimeDir, "workflow", "catalog.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        // The file is overwritten on each pass, so each GET sees only that pass's owner. A cache
        // written for a different user id gives "unknown", meaning the cache was not used, while
        // the id the test expects the login to use gives "core_runtime_cache".
        foreach (var (user, source) in new[] { ("u-bob", "unknown"), ("u-alice", "core_runtime_cache") })
        {
            File.WriteAllText(cached, new JsonObject { ["enterprise"] = "demo", ["user_id"] = user, ["items"] = new JsonArray(new JsonObject { ["workflow_id"] = "wf-cached" }) }.ToJsonString());
            Assert.Equal(source, Text(Data((await host.GetAsync("/api/workflows")).Body)["sync_source"]));
        }
    }

    [Fact]
    public async Task WorkflowV1RoutesRelayTheCloudAndCoreAnswers()
    {
        using var host = await SignedInAsync();
        Assert.Equal(200, (await host.PostAsync("/api/workflow-v1/definitions", new JsonObject { ["workflow_id"] = "wf-v1", ["name"] = "V1" })).Status);
        Assert.Contains(Data((await host.GetAsync("/api/workflow-v1/definitions")).Body)["items"]!.AsArray(), d => Text(d!["workflow_id"]) == "wf-v1");
        Assert.Equal("validate", Text(Data((await host.PostAsync("/api/workflow-v1/definitions/validate", new JsonObject { ["workflow_id"] = "wf-v1" })).Body)["last_action"]));
        Assert.Equal("published", Text(Data((await host.PostAsync("/api/workflow-v1/definitions/publish", new JsonObject { ["workflow_id"] = "wf-v1" })).Body)["status"]));
        // Setting version "2" on the published definition leaves its status as published, as the
        // detail read after it checks.
        await host.PostAsync("/api/workflow-v1/definitions/version", new JsonObject { ["workflow_id"] = "wf-v1", ["version"] = "2" });
        var detail = Data((await host.GetAsync("/api/workflow-v1/definitions/detail?workflow_id=wf-v1")).Body);
        Assert.Equal(("published", "2"), (Text(detail["status"]), Text(detail["version"])));
        // The cloud's error is relayed as it is.
        var (missingStatus, missing) = await host.GetAsync("/api/workflow-v1/definitions/detail?workflow_id=nope");
        // The cloud's 404 is relayed both as the HTTP status and as the body's code, with its
        // message unchanged.
        Assert.Equal((404, 404, "workflow_not_found"), (missingStatus, missing["code"]!.GetValue<int>(), Text(missing["msg"])));
        // With no local snapshot the template list comes from the cloud.
        await host.PostAsync("/api/workflow-v1/templates", new JsonObject { ["template_id"] = "tpl-1" });
        Assert.Contains(Data((await host.GetAsync("/api/workflow-v1/templates")).Body)["items"]!.AsArray(), t => Text(t!["template_id"]) == "tpl-1");

        // Starting an instance takes a start_request_id, prepare_id, start_credential and
        // workflow_id. The returned workflow_instance_id is then used for control, runtime,
        // interaction and event calls.
        var started = Data((await host.PostAsync("/api/workflow-v1/instances", new JsonObject { ["start_request_id"] = "start-v1", ["prepare_id"] = "prep-v1", ["start_credential"] = "cred-v1", ["workflow_id"] = "wf-v1" })).Body);
        var id = Text(started["workflow_instance_id"]);
        Assert.Contains(Data((await host.GetAsync("/api/workflow-v1/instances")).Body)["items"]!.AsArray(), i => Text(i!["workflow_instance_id"]) == id);
        Assert.Equal("paused", Text(Data((await host.PostAsync("/api/workflow-v1/instances/control", new JsonObject { ["workflow_instance_id"] = id, ["action"] = "pause" })).Body)["status"]));
        // The runtime view already shows the pause applied by the control call just before.
        Assert.Equal("paused", Text(Data((await host.GetAsync("/api/workflow-v1/instances/runtime?workflow_instance_id=" + id)).Body)["status"]));
        await host.PostAsync("/api/workflow-v1/interactions/complete", new JsonObject { ["workflow_instance_id"] = id, ["interaction_id"] = "ask-1" });
        // Only events after sequence 1 are asked for. The test expects exactly the pause and the
        // completed interaction, in that order.
        var events = Data((await host.GetAsync("/api/workflow-v1/instances/events?after_sequence=1&workflow_instance_id=" + id)).Body)["items"]!.AsArray();
        Assert.Equal(new[] { "control_pause", "interaction_completed" }, events.Select(e => Text(e!["type"])));
        await host.PostAsync("/api/workflow-v1/instances/control", new JsonObject { ["workflow_instance_id"] = id, ["action"] = "cancel" });
        // The core's error keeps its status and code.
        Assert.Equal((409, "workflow_instance_not_active"), await StatusAndMsg(host.PostAsync("/api/workflow-v1/instances/control", new JsonObject { ["workflow_instance_id"] = id, ["action"] = "resume" })));
        Assert.Equal((404, "workflow_instance_not_found"), await StatusAndMsg(host.GetAsync("/api/workflow-v1/instances/detail?workflow_instance_id=nope")));

        // Each of the five sub-paths keeps its own stored requests. For example, "/readiness"
        // stores revision "r/readiness", and Assert.Single shows that the items stored under the
        // root path "" do not appear under any sub-path.
        foreach (var path in new[] { "", "/readiness", "/preflight", "/start-candidate", "/decision" })
        {
            await host.PostAsync("/api/workflow-v1/local-revisions" + path, new JsonObject { ["workflow_id"] = "wf-v1", ["revision"] = "r" + path });
            var stored = Data((await host.GetAsync("/api/workflow-v1/local-revisions" + path + "?workflow_id=wf-v1")).Body)["items"]!.AsArray();
            Assert.Equal("r" + path, Text(Assert.Single(stored)!["request"]!["revision"]));
        }
    }

    [Fact]
    public async Task ProxiesRefuseSignedOutStaleAndForeignCallers()
    {
        using var host = await ShellHost.StartAsync();
        // Before login, both the instance and the definition proxies answer 401 session_required.
        Assert.Equal((401, "session_required"), await StatusAndMsg(host.GetAsync("/api/workflow-v1/instances")));
        Assert.Equal((401, "session_required"), await StatusAndMsg(host.GetAsync("/api/workflow-v1/definitions")));
        var session = await host.LoginAsync();
        // A page that saw another account is refused before the core is asked.
        using (var stale = new HttpRequestMessage(HttpMethod.Get, host.Url + "/api/workflow-v1/instances"))
        {
            // The header names the user the page last saw. Because it differs from the signed-in
            // account, the call is refused with 409.
            stale.Headers.Add("X-WinCrab-Expected-User", "u-bob");
            Assert.Equal((409, "session_identity_changed"), await StatusAndMsg(host.SendAsync(stale)));
        }
        // Another owner's desktop material may not be sent to the cloud.
        Assert.Equal((403, "video_production_material_not_owned"), await StatusAndMsg(host.PostAsync("/api/video-production/requests", Obj("""{"materials":["artifact://desktop/someone-else/clip.mp4"]}"""))));
        // A cloud 401 on a proxied route relays the 401 and ends the local session.
        using (var logout = new HttpRequestMessage(HttpMethod.Post, host.Cloud.BaseUrl + "/api/v1/shell/logout"))
        {
            logout.Headers.Add("Authorization", "Bearer " + Text(session["session_token"]));
            // The logout is sent straight to the cloud with the session token, so the shell only
            // finds out when its next proxied call gets a 401.
            Assert.True((await host.Http.SendAsync(logout)).IsSuccessStatusCode);
        }
        Assert.Equal(401, (await host.GetAsync("/api/workflow-v1/definitions")).Status);
        // After the relayed 401, logged_in is missing or null, showing that the local session was
        // cleared as well.
        Assert.Null((await host.GetAsync("/api/session")).Body["data"]!["logged_in"]);
    }

    [Fact]
    public async Task PersonalWorkflowPlanIsGeneratedThenSaved()
    {
        using var host = await SignedInAsync();
        var plan = Data((await host.PostAsync("/api/personal-workflows/plan/generate", new JsonObject { ["goal"] = "weekly report" })).Body);
        var planID = Text(plan["plan_id"]);
        Assert.Equal("weekly report", Text(plan["goal"]));
        // The save request carries only plan_id and steps, yet the reply still holds the goal, so
        // the server takes the goal from the generated plan.
        var saved = Data((await host.PostAsync("/api/personal-workflows/plan/save", new JsonObject { ["plan_id"] = planID, ["steps"] = new JsonArray("draft", "send") })).Body);
        Assert.Equal((planID, "saved", "weekly report"), (Text(saved["plan_id"]), Text(saved["status"]), Text(saved["goal"])));
    }

    [Fact]
    public async Task ShotSequenceIsPreparedByTheCloudAndStartedOnTheCore()
    {
        using var host = await ShellHost.StartAsync(relayCore: true);
        await host.LoginAsync();
        var manifestID = Text(Data((await host.PostAsync("/api/video-production/manifests/plan", new JsonObject { ["title"] = "Trailer" })).Body)["manifest_id"]);
        // The cloud refuses an unapproved manifest: its status and message come back, the core gets nothing.
        Assert.Equal((409, "manifest_not_approved"), await StatusAndMsg(host.PostAsync("/api/video-production/shot-sequence/start", new JsonObject { ["manifest_id"] = manifestID })));
        // An empty shot-sequence ledger after the refusal shows that the core received no request.
        Assert.Empty(Data((await host.GetAsync("/api/video-production/shot-sequence")).Body)["items"]!.AsArray());
        await host.PostAsync("/api/video-production/manifests/approve", new JsonObject { ["manifest_id"] = manifestID });
        var (status, started) = await host.PostAsync("/api/video-production/shot-sequence/start", new JsonObject { ["manifest_id"] = manifestID });
        Assert.True(status == 200, started.ToJsonString());
        // The bootstrap sent to the core embeds the approved manifest's id and title, as the next
        // assertion checks.
        var bootstrap = Data(started)["request"]!["bootstrap"]!;
        // The reported path is the core path without its /pritatro/v1/ prefix.
        Assert.Equal(("video/production/shot-sequence", manifestID, "Trailer"), (Text(Data(started)["path"]), Text(bootstrap["manifest"]!["manifest_id"]), Text(bootstrap["manifest"]!["title"])));
        var ledger = Data((await host.GetAsync("/api/video-production/shot-sequence")).Body)["items"]!.AsArray();
        // The ledger holds one entry, the successful start, with the same sequence_id as the
        // bootstrap.
        Assert.Equal(Text(bootstrap["sequence_id"]), Text(Assert.Single(ledger)!["request"]!["bootstrap"]!["sequence_id"]));
        // A core refusal sent with HTTP success keeps its message and fails the start.
        host.Answer = path => path == "/pritatro/v1/video/production/shot-sequence" ? (200, """{"code":409,"msg":"sequence_refused"}""") : null;
        Assert.Equal((502, "sequence_refused"), await StatusAndMsg(host.PostAsync("/api/video-production/shot-sequence/start", new JsonObject { ["manifest_id"] = manifestID })));
    }

    [Fact]
    public async Task ApplicationRouteTablesReachTheirUpstreamPaths()
    {
        using var host = await SignedInAsync();
        var cloudPaths = new ConcurrentQueue<string>();
        var previous = host.CloudAnswer;
        // The earlier handler is chained so its envelope edits still apply, and then each cloud
        // path is recorded for the Contains check.
        host.CloudAnswer = (path, envelope) => { previous?.Invoke(path, envelope); cloudPaths.Enqueue(path); };
        foreach (var route in PritaTro.QuadeLix.Shell.ApplicationRoutes.CloudRoutes)
        {
            var (status, body) = await host.PostAsync(route.Key, new JsonObject { ["marker"] = route.Key });
            Assert.True(status == 200, route.Key + " " + body.ToJsonString());
            // Each route echoes the posted marker back in data, which shows the body reached the
            // cloud unchanged.
            Assert.Equal(route.Key, Text(Data(body)["marker"]));
            // Each cloud path is the local path with "v1" inserted after "/api".
            Assert.Equal("/api/v1/" + route.Key.Substring(5), route.Value);
            Assert.Contains(route.Value, cloudPaths);
        }
        foreach (var route in PritaTro.QuadeLix.Shell.ApplicationRoutes.CoreRoutes.Concat(PritaTro.BlueCrab.Shell.ApplicationRoutes.CoreRoutes))
        {
            var (status, body) = await host.PostAsync(route.Key, new JsonObject { ["marker"] = route.Key });
            Assert.True(status == 200, route.Key + " " + body.ToJsonString());
            // Each core path is the local path under /pritatro/v1/, with "video-production" split into "video/production".
            Assert.Equal("/pritatro/v1/" + route.Key.Substring(5).Replace("video-production/", "video/production/"), route.Value);
            Assert.Equal("/pritatro/v1/" + Text(Data(body)["path"]), route.Value);
            // The marker in the query selects stored requests, and exactly one must match, holding
            // the marker that was posted.
            var stored = Data((await host.GetAsync(route.Key + "?marker=" + Uri.EscapeDataString(route.Key))).Body)["items"]!.AsArray();
            Assert.Equal(route.Key, Text(Assert.Single(stored)!["request"]!["marker"]));
        }
        // These counts pin the table sizes, so adding or removing a route also means changing
        // these numbers. The size of the QuadeLix core table is not pinned.
        Assert.Equal(19, PritaTro.QuadeLix.Shell.ApplicationRoutes.CloudRoutes.Count);
        Assert.Equal(13, PritaTro.BlueCrab.Shell.ApplicationRoutes.CoreRoutes.Count);
    }

    [Fact]
    public async Task AuthCallbackReachesTheCoreAsATypeEightyFourFrame()
    {
        using var host = await SignedInAsync();
        // The request uses wf_id and params, while the core frame carries workflow_id and
        // injected_parameters, so fields are renamed on the way.
        var (status, accepted) = await host.PostAsync("/api/workflows/auth-callback", Obj("""{"wf_id":"wf-auth","step_id":"login","action":"confirm","params":{"code":"123"}}"""));
        Assert.Equal(200, status);
        Assert.Equal("accepted", Text(Data(accepted)["status"]));
        // Without wf_id the callback is refused with 400 and workflow_id_required.
        Assert.Equal((400, "workflow_id_required"), await StatusAndMsg(host.PostAsync("/api/workflows/auth-callback", new JsonObject { ["action"] = "approve" })));
        JsonObject? frame = null;
        // The frame is sent one way and may reach the core after the HTTP reply, so health is
        // polled up to 50 times, 50 ms apart, which is about 2.5 seconds in all.
        for (var i = 0; i < 50 && frame is null; i++)
        {
            var health = Data(Obj(await host.Http.GetStringAsync(host.Options.CrabCoreUrl + "/pritatro/v1/health")));
            frame = health["one_way_frames"]!.AsArray().OfType<JsonObject>().FirstOrDefault(f => f["packet_type"]!.GetValue<int>() == 84)?["frame"]?.AsObject();
            if (frame is null) await Task.Delay(50);
        }
        Assert.NotNull(frame);
        // Only the first request had wf-auth, yet the frame's action is "approve", so the test
        // expects the action "confirm" to be forwarded as "approve".
        Assert.Equal(("wf-auth", "login", "approve", "123"), (Text(frame!["workflow_id"]), Text(frame["step_id"]), Text(frame["action"]), Text(frame["injected_parameters"]!["code"])));
    }
}
