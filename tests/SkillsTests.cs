/*
 * Drives the shell's HTTP routes end to end: each test starts its own ShellHost, licensed or
 * without a core as the case needs, signs in as the seed user unless it checks signed-out
 * refusals, and asserts on the status, the msg error code or the data of each reply. Effects
 * beyond the shell are checked where they land: CoreHealthAsync reads the core's health data (its
 * supported tools and the one-way frames it received), and StartCoreBackgroundJobAsync talks to
 * the core's socket as another client would. PollAsync waits for results that arrive
 * asynchronously, and table-driven loops pair each bad input with the status and code it must
 * produce.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin.Tests;

/// <summary>
/// Skills, runtime jobs, history, diagnostics, assistant, external tools and the local proxy
/// relay key, through the shell's HTTP routes.
/// </summary>
public class SkillsTests
{
    /// <summary>
    /// Four levels above the test binary's directory; used to find the host program files kept in
    /// the repository.
    /// </summary>
    static string RepoRoot => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));

    /// <summary>
    /// A reply without data makes this throw, failing the test at that point.
    /// </summary>
    static JsonObject Data(JsonObject body) => body["data"]!.AsObject();

    /// <summary>
    /// Reads skill_code from each entry of the named array; field defaults to skills, the array the
    /// list routes return.
    /// </summary>
    static string[] Codes(JsonObject body, string field = "skills") =>
        Data(body)[field]!.AsArray().Select(skill => skill!["skill_code"]!.GetValue<string>()).ToArray();

    [Fact]
    public async Task SkillListsAnswerFromTheCloud()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // All three list routes must agree that the seed skill is present.
        foreach (var path in new[] { "/api/skills", "/api/installed-skills", "/api/skill-store" })
        {
            var (status, body) = await host.GetAsync(path);
            Assert.True(status == 200, path + ": " + body.ToJsonString());
            Assert.Contains("local_text_stats", Codes(body));
        }
        var installed = Data((await host.GetAsync("/api/installed-skills")).Body)["skills"]!.AsArray().First(s => s!["skill_code"]!.GetValue<string>() == "local_text_stats")!;
        Assert.Equal("available", installed["workbench_availability"]!.GetValue<string>());
        Assert.Equal("crabcloud_skill_store", Data((await host.GetAsync("/api/skill-store")).Body)["sync_source"]!.GetValue<string>());
    }

    [Fact]
    public async Task LicenceCheckRefusesSkillChangesAndRerun()
    {
        // Not licensed: the bootstrap reply carries no active licence, so every change below must
        // be refused.
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // A real job id from the core, so the rerun refusal can come only from the licence check
        // and not from an unknown id.
        var jobID = await StartCoreBackgroundJobAsync(host, "u-alice");
        foreach (var (path, input) in new[]
        {
            ("/api/skills/acquire", new JsonObject { ["skill_code"] = "local_text_stats" }),
            ("/api/skills/uninstall", new JsonObject { ["skill_code"] = "local_text_stats" }),
            ("/api/skills/init", new JsonObject { ["skill_code"] = "local_text_stats" }),
            ("/api/skills/execute-enabled", new JsonObject { ["skill_code"] = "local_text_stats", ["execute_enabled"] = false }),
            ("/api/runtime/jobs/rerun", new JsonObject { ["id"] = jobID }),
        })
        {
            var (status, body) = await host.PostAsync(path, input);
            Assert.True(status == 403, path + ": " + body.ToJsonString());
            Assert.Equal("license_inactive", body["msg"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task AcquiredSkillIsInstalledOnTheCoreAndListed()
    {
        using var host = await ShellHost.StartAsync(licensed: true);
        await host.LoginAsync();
        // Uninstalled first so the acquire below has something to add back; the skill list must
        // drop it in between.
        var (status, body) = await host.PostAsync("/api/skills/uninstall", new JsonObject { ["skill_code"] = "local_text_stats" });
        Assert.True(status == 200, body.ToJsonString());
        Assert.Equal("success", Data(body)["core_refresh"]!["status"]!.GetValue<string>());
        Assert.DoesNotContain("local_text_stats", Codes((await host.GetAsync("/api/skills")).Body));

        (status, body) = await host.PostAsync("/api/skills/acquire", new JsonObject { ["skill_code"] = "local_text_stats" });
        Assert.True(status == 200, body.ToJsonString());
        Assert.Equal("acquire_skill_resp", Data(body)["core_acquire"]!["cmd"]!.GetValue<string>());
        Assert.Contains("local_text_stats", Codes((await host.GetAsync("/api/skills")).Body));
        Assert.Contains("local_text_stats", Codes((await host.GetAsync("/api/installed-skills")).Body));
        // The core's own tool list is checked too, to show the acquire reached the core and not
        // only the cloud.
        Assert.Contains((await CoreHealthAsync(host))["supported_tools"]!.AsArray(), tool => tool!["skill_code"]!.GetValue<string>() == "local_text_stats");

        (status, body) = await host.PostAsync("/api/skills/execute-enabled", new JsonObject { ["skill_code"] = "local_text_stats", ["execute_enabled"] = false });
        Assert.True(status == 200, body.ToJsonString());
        Assert.False(Data(body)["result"]!["execute_enabled"]!.GetValue<bool>());

        (status, body) = await host.PostAsync("/api/skills/init", new JsonObject { ["skill_code"] = "local_text_stats", ["parameters"] = new JsonObject { ["action"] = "run" } });
        Assert.True(status == 200, body.ToJsonString());
        Assert.Equal("init", Data(body)["core_request"]!["parameters"]!["action"]!.GetValue<string>());
        // One-way frames reach the core asynchronously, so its health data is polled for the frame
        // whose packet_type is 128.
        var frame = await PollAsync(async () => (await CoreHealthAsync(host))["one_way_frames"]!.AsArray().FirstOrDefault(f => f!["packet_type"]!.GetValue<int>() == 128));
        Assert.Equal("local_text_stats", frame!["frame"]!["skill_code"]!.GetValue<string>());
    }

    [Fact]
    public async Task CloudSkillTaskIsReadFromTheCloud()
    {
        // No core is started: the task exists only in the cloud.
        using var host = await ShellHost.StartAsync(withCore: false);
        var session = await host.LoginAsync();
        // The task as the core would have created it in the cloud.
        using var create = new HttpRequestMessage(HttpMethod.Post, host.Cloud.BaseUrl + "/api/v1/crab/cloud/skills/tasks")
        {
            Content = new StringContent(new JsonObject { ["skill_code"] = "cloud_summary", ["input"] = new JsonObject { ["text"] = "crab" } }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // The login session token is sent as the bearer token, and the request goes to the cloud's
        // own address rather than through the relay.
        create.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session["session_token"]!.GetValue<string>());
        var (_, created) = await host.SendAsync(create);
        var taskID = Data(created)["task_id"]!.GetValue<string>();

        var (status, body) = await host.GetAsync("/api/cloud/skill-task?task_id=" + taskID);
        Assert.True(status == 200, body.ToJsonString());
        Assert.Equal("crab", Data(body)["input"]!["text"]!.GetValue<string>());
        // A missing task_id is a 400, while the next request's id parameter is carried on and the
        // cloud's not-found answer comes back as 502.
        Assert.Equal(400, (await host.GetAsync("/api/cloud/skill-task")).Status);
        (status, body) = await host.GetAsync("/api/cloud/skill-task?id=missing");
        Assert.Equal(502, status);
        Assert.Equal("cloud_skill_task_not_found", body["msg"]!.GetValue<string>());
    }

    [Fact]
    public async Task RuntimeJobsFollowAndControlTheCoresJobs()
    {
        using var host = await ShellHost.StartAsync(licensed: true);
        // A 30-second run keeps the job active through pause, rerun and cancel.
        host.Core!.BackgroundJobDuration = TimeSpan.FromSeconds(30);
        await host.LoginAsync();
        var (status, body) = await host.PostAsync("/api/core/invoke", new JsonObject { ["tool_name"] = "local_text_stats", ["background"] = true, ["arguments"] = new JsonObject { ["text"] = "a b c" } });
        Assert.True(status == 200, body.ToJsonString());
        var jobID = Data(body)["job_id"]!.GetValue<string>();

        // The invoke must appear as the session's single job, and the snapshot must count it as
        // active.
        var jobs = Data((await host.GetAsync("/api/runtime/jobs")).Body)["items"]!.AsArray();
        Assert.Equal(jobID, Assert.Single(jobs)!["id"]!.GetValue<string>());
        var snapshot = Data((await host.GetAsync("/api/runtime/snapshot")).Body);
        Assert.Equal(1, snapshot["active_count"]!.GetValue<int>());

        (status, body) = await host.PostAsync("/api/runtime/jobs/control", new JsonObject { ["id"] = jobID, ["action"] = "pause" });
        Assert.True(status == 200 && Data(body)["status"]!.GetValue<string>() == "success", body.ToJsonString());
        Assert.True(Data(body)["job"]!["paused"]!.GetValue<bool>());

        (status, body) = await host.PostAsync("/api/runtime/jobs/rerun", new JsonObject { ["id"] = jobID });
        Assert.True(status == 200, body.ToJsonString());
        Assert.Equal("success", Data(body)["status"]!.GetValue<string>());
        Assert.Equal("a b c", Data(body)["result"]!["parameters"]!["text"]!.GetValue<string>());

        (status, body) = await host.PostAsync("/api/runtime/jobs/control", new JsonObject { ["id"] = jobID, ["action"] = "cancel" });
        Assert.Equal("cancelled", Data(body)["job"]!["status"]!.GetValue<string>());
        Assert.Empty(Data((await host.GetAsync("/api/runtime/jobs")).Body)["items"]!.AsArray());
    }

    [Fact]
    public async Task HistoryAndDiagnosticEventsComeFromTheCloud()
    {
        using var host = await ShellHost.StartAsync(licensed: true);
        await host.LoginAsync();
        // A foreground run returns a task id instead of a job id.
        var (status, body) = await host.PostAsync("/api/core/invoke", new JsonObject { ["tool_name"] = "local_text_stats", ["background"] = false, ["arguments"] = new JsonObject { ["text"] = "x" } });
        Assert.True(status == 200, body.ToJsonString());
        var taskID = Data(body)["task_id"]!.GetValue<string>();
        // The history record reaches the cloud asynchronously, so the list is polled for this task
        // id.
        var record = await PollAsync(async () => Data((await host.GetAsync("/api/history")).Body)["items"]!.AsArray().FirstOrDefault(item => item!["task_id"]!.GetValue<string>() == taskID));
        Assert.Equal("local_text_stats", record!["standard_tool_code"]!.GetValue<string>());

        (status, body) = await host.PostAsync("/api/diagnostics/events", new JsonObject { ["event_code"] = "disk_low", ["severity"] = "warning", ["message"] = "1 GB left" });
        Assert.True(status == 200, body.ToJsonString());
        (status, body) = await host.GetAsync("/api/diagnostics/events?severity=warning");
        // The cloud keeps its data under this host's own directory, so the warning filter finds
        // just the event posted here.
        var listed = Assert.Single(Data(body)["items"]!.AsArray())!;
        Assert.Equal("disk_low", listed["event_code"]!.GetValue<string>());
        // reported_by is filled in by the shell; the request did not send it.
        Assert.Equal("CrabShellWin.exe", listed["payload"]!["reported_by"]!.GetValue<string>());
        // PUT is refused with 405, and an event without event_code with 400.
        Assert.Equal(405, (await host.PostAsync("/api/diagnostics/events", new JsonObject(), "PUT")).Status);
        Assert.Equal(400, (await host.PostAsync("/api/diagnostics/events", new JsonObject { ["message"] = "no code" })).Status);
    }

    [Fact]
    public async Task AssistantMessagesActionsAndAvatarsReachCloudAndCore()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        var (status, body) = await host.PostAsync("/api/assistant/message", new JsonObject { ["content"] = "hello crab", ["session"] = "conv-1" });
        Assert.True(status == 200, body.ToJsonString());
        Assert.Contains("hello crab", Data(body)["content"]!.GetValue<string>());
        (status, body) = await host.PostAsync("/api/assistant/message", new JsonObject { ["content"] = "again", ["session"] = "conv-1" });
        // Both messages name session conv-1, so the second reply counts as turn 2 of the same
        // conversation.
        Assert.Contains("turn 2", Data(body)["content"]!.GetValue<string>());
        // Whitespace-only content is refused.
        Assert.Equal(400, (await host.PostAsync("/api/assistant/message", new JsonObject { ["content"] = "  " })).Status);

        (status, body) = await host.PostAsync("/api/assistant/action", new JsonObject { ["workflow_id"] = "wf-9", ["action"] = "yes", ["params"] = new JsonObject { ["n"] = 1 } });
        Assert.True(status == 200, body.ToJsonString());
        // Action yes reaches the core as approve, inside a one-way frame whose packet_type is 84.
        var frame = await PollAsync(async () => (await CoreHealthAsync(host))["one_way_frames"]!.AsArray().FirstOrDefault(f => f!["packet_type"]!.GetValue<int>() == 84));
        Assert.Equal("approve", frame!["frame"]!["action"]!.GetValue<string>());
        // A missing workflow_id is refused.
        Assert.Equal(400, (await host.PostAsync("/api/assistant/action", new JsonObject { ["action"] = "yes" })).Status);

        (status, body) = await host.PostAsync("/api/assistant/avatar", new JsonObject { ["payload"] = new JsonObject { ["id"] = "crab-1", ["name"] = "Crab" } });
        Assert.True(status == 200, body.ToJsonString());
        // Avatar fields belong inside payload; a top-level name without an id is refused.
        Assert.Equal(400, (await host.PostAsync("/api/assistant/avatar", new JsonObject { ["name"] = "no id" })).Status);
        var avatar = Assert.Single(Data((await host.GetAsync("/api/assistant/avatars")).Body)["items"]!.AsArray())!;
        Assert.Equal("crab-1", avatar["avatar_id"]!.GetValue<string>());
        // The saved avatar lists * as its first allowed skill, though the request named no skills.
        Assert.Equal("*", avatar["allowed_skills"]![0]!.GetValue<string>());
    }

    [Fact]
    public async Task ExternalToolIsDetectedValidatedAndSaved()
    {
        var hostPrograms = Path.Combine(RepoRoot, "stubs", "HostPrograms");
        var chrome = Path.Combine(hostPrograms, "chrome.exe");
        // PATH is process-wide, so it is saved here and put back in the finally block.
        var path = Environment.GetEnvironmentVariable("PATH");
        using var host = await ShellHost.StartAsync(withCore: false);
        await host.LoginAsync();
        // A folder of its own holding only the browser, so nothing else on PATH changes.
        var onPath = Path.Combine(host.Root, "bin");
        Directory.CreateDirectory(onPath);
        File.Copy(chrome, Path.Combine(onPath, "chrome.exe"));
        // The new folder goes first, holding only the copied browser, so detection can find that
        // copy.
        Environment.SetEnvironmentVariable("PATH", onPath + Path.PathSeparator + path);
        try
        {
            var (status, body) = await host.GetAsync("/api/runtime/external-tools?dependency_code=software_robot_web_browser");
            Assert.True(status == 200, body.ToJsonString());
            Assert.Contains(Path.Combine(onPath, "chrome.exe"), Data(body)["detected_candidates"]!.AsArray().Select(c => c!.GetValue<string>()));
            // Detection alone saves nothing, so no path is configured yet.
            Assert.Equal("", Data(body)["configured_path"]!.GetValue<string>());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // An existing file whose name is not accepted for the browser dependency.
        var tool = new JsonObject { ["dependency_code"] = "software_robot_web_browser", ["path"] = Path.Combine(hostPrograms, "explorer.exe") };
        var (refused, error) = await host.PostAsync("/api/runtime/external-tools", tool);
        Assert.Equal(400, refused);
        Assert.Equal("external_tool_file_name_invalid", error["msg"]!.GetValue<string>());

        tool["path"] = chrome;
        var (saved, result) = await host.PostAsync("/api/runtime/external-tools", tool);
        Assert.True(saved == 200, result.ToJsonString());
        // Saving runs the chosen program to read its version, which must start with Chromium; a
        // program printing something else is refused in the next test.
        Assert.StartsWith("Chromium", Data(result)["version"]!.GetValue<string>());
        var configured = Data((await host.GetAsync("/api/runtime/external-tools?dependency_code=software_robot_web_browser")).Body);
        Assert.Equal(chrome, configured["configured_path"]!.GetValue<string>());
    }

    [Fact]
    public async Task ExternalToolValidationRefusesWhatItCannotUse()
    {
        using var host = await ShellHost.StartAsync(withCore: false);
        await host.LoginAsync();
        // A file with an accepted name that prints no browser version.
        var silent = Path.Combine(host.Root, "chrome.exe");
        // A shell script under an accepted name, made executable with chmod, so this test expects
        // a Unix-like host.
        File.WriteAllText(silent, "#!/bin/sh\necho something else\n");
        Process("chmod", "+x " + silent);
        // Cases in order: a relative path, a missing file, the silent script, the same script for
        // a dependency that wants another file name, and an unknown dependency code, which is 404
        // rather than 400.
        foreach (var (code, path, status, error) in new[]
        {
            ("software_robot_web_browser", "chrome.exe", 400, "external_tool_path_not_absolute"),
            ("software_robot_web_browser", Path.Combine(host.Root, "missing", "chrome.exe"), 400, "external_tool_not_found"),
            ("software_robot_web_browser", silent, 400, "external_tool_version_mismatch"),
            ("codex_cli", silent, 400, "external_tool_file_name_invalid"),
            ("unknown_tool", silent, 404, "external_tool_not_supported"),
        })
        {
            var (answer, body) = await host.PostAsync("/api/runtime/external-tools", new JsonObject { ["dependency_code"] = code, ["path"] = path });
            Assert.True(answer == status && body["msg"]!.GetValue<string>() == error, code + " " + path + ": " + body.ToJsonString());
        }
        // Without dependency_code the read route answers 404.
        Assert.Equal(404, (await host.GetAsync("/api/runtime/external-tools")).Status);
        // Read straight from the state directory: none of the refused saves may have stored a
        // path.
        Assert.Equal("", ExternalToolConfiguration.ConfiguredPath(host.Options.RuntimeStateDir, "software_robot_web_browser"));
    }

    [Fact]
    public async Task RelayKeyGrantIsUsedByTheLocalProxyConfiguration()
    {
        using var host = await ShellHost.StartAsync(licensed: true);
        // The licence hook is kept and called first, so bootstrap still reports an active licence.
        var licence = host.CloudAnswer!;
        // The cloud offers the local proxy skill to this user.
        host.CloudAnswer = (path, envelope) =>
        {
            licence(path, envelope);
            // The workspace list gains a local skill that is installed and enabled with no
            // dependencies, so the proxy tool can run.
            if (path == "/api/v1/crab/skills/workspace" && envelope["data"]?["skills"] is JsonArray skills)
                skills.Add(new JsonObject
                {
                    ["skill_code"] = "local_proxy_manager", ["execution_scope"] = "local", ["installed"] = true, ["execute_enabled"] = true,
                    ["runtime_requirements"] = new JsonObject { ["declaration_status"] = "declared", ["adapters"] = new JsonObject { ["local"] = new JsonObject { ["dependencies"] = new JsonArray() } } },
                });
        };
        await host.LoginAsync();
        JsonObject Invoke(string action, bool authorized = false) => new() { ["tool_name"] = "local_proxy_manager", ["background"] = false, ["arguments"] = new JsonObject { ["action"] = action, ["side_effect_authorized"] = authorized } };

        // Status checks run without a key; other actions need consent first.
        var (status, body) = await host.PostAsync("/api/core/invoke", Invoke("check"));
        Assert.True(status == 200, body.ToJsonString());
        // check works without consent and reports no key_id before any key exists.
        Assert.Null(Data(body)["result"]!["parameters"]!["key_id"]);
        (status, body) = await host.PostAsync("/api/core/invoke", Invoke("start"));
        // start without side_effect_authorized is refused with this code.
        Assert.Equal("side_effect_authorization_required", body["msg"]!.GetValue<string>());

        // Start prepares a key on the core and registers it with the relay.
        (status, body) = await host.PostAsync("/api/core/invoke", Invoke("start", true));
        Assert.True(status == 200, body.ToJsonString());
        var started = Data(body)["result"]!["parameters"]!;
        Assert.Equal("applied", started["relay_authorization_status"]!.GetValue<string>());
        // The key id and public key from start are what the relay-key route receives next; the
        // public key is deep-cloned because a JsonNode can belong to only one parent.
        var keyID = started["key_id"]!.GetValue<string>();

        (status, body) = await host.PostAsync("/api/proxy/relay-key", new JsonObject { ["key_id"] = keyID, ["public_key"] = started["public_key"]!.DeepClone(), ["key_comment"] = "office relay" });
        Assert.True(status == 200, body.ToJsonString());
        Assert.Equal("pritatro-proxy-95", Data(body)["relay_code"]!.GetValue<string>());

        (status, body) = await host.PostAsync("/api/core/invoke", Invoke("check"));
        // After the grant is saved, check returns it with the key id and comment just sent.
        var grant = Data(body)["result"]!["parameters"]!["relay_grant"]!;
        Assert.Equal(keyID, grant["key_id"]!.GetValue<string>());
        Assert.Equal("office relay", grant["key_comment"]!.GetValue<string>());
    }

    [Fact]
    public async Task RuntimeJobsListOnlyTheSessionsOwnJobsAndRefuseBadControls()
    {
        using var host = await ShellHost.StartAsync();
        // Long runs keep both jobs alive while they are listed and controlled.
        host.Core!.BackgroundJobDuration = TimeSpan.FromSeconds(30);
        await host.LoginAsync();
        // Jobs for the signed-in user's id and for another user's id, both started on the core's
        // socket.
        var own = await StartCoreBackgroundJobAsync(host, "u-alice");
        var other = await StartCoreBackgroundJobAsync(host, "u-bob");
        var listed = Data((await host.GetAsync("/api/runtime/jobs")).Body)["items"]!.AsArray().Select(job => job!["id"]!.GetValue<string>()).ToArray();
        // Only the signed-in user's job is listed.
        Assert.Equal([own], listed);
        // A missing id and a missing action are 400s; the other user's job is answered as not
        // found with 502.
        foreach (var (input, status, error) in new[]
        {
            (new JsonObject { ["action"] = "pause" }, 400, "runtime_job_id_required"),
            (new JsonObject { ["id"] = own }, 400, "runtime_control_action_required"),
            (new JsonObject { ["id"] = other, ["action"] = "cancel" }, 502, "runtime_job_not_found"),
        })
        {
            var (answer, body) = await host.PostAsync("/api/runtime/jobs/control", input);
            Assert.True(answer == status && body["msg"]!.GetValue<string>() == error, input.ToJsonString() + ": " + body.ToJsonString());
        }
        // "done" is the finish action.
        var (_, finished) = await host.PostAsync("/api/runtime/jobs/control", new JsonObject { ["id"] = own, ["action"] = "done" });
        // The done action leaves the job with status success.
        Assert.Equal("success", Data(finished)["job"]!["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task SignedOutCallsAreRefused()
    {
        using var host = await ShellHost.StartAsync(withCore: false);
        // Without a login, each of these reads and posts answers 502, while the external-tools
        // read answers 401.
        foreach (var path in new[] { "/api/skills", "/api/installed-skills", "/api/skill-store", "/api/runtime/jobs", "/api/history", "/api/assistant/avatars", "/api/diagnostics/events" })
            Assert.Equal(502, (await host.GetAsync(path)).Status);
        foreach (var path in new[] { "/api/skills/acquire", "/api/proxy/relay-key", "/api/assistant/message", "/api/runtime/jobs/control" })
            Assert.Equal(502, (await host.PostAsync(path)).Status);
        Assert.Equal(401, (await host.GetAsync("/api/runtime/external-tools?dependency_code=codex_cli")).Status);
    }

    /// <summary>A background run started on the core's socket, as another client of the core would.</summary>
    static async Task<string> StartCoreBackgroundJobAsync(ShellHost host, string userID)
    {
        // The user id is named in the request itself, so a job can start for a user who is not
        // signed in to the shell; the text parameter carries that id.
        var request = new JsonObject { ["cmd"] = "run_skill", ["enterprise_code"] = "demo", ["user_id"] = userID, ["skill_code"] = "local_text_stats", ["background"] = true, ["parameters"] = new JsonObject { ["text"] = userID } };
        var address = host.Options.SocketAddr;
        using var client = new TcpClient();
        await client.ConnectAsync(address.Address, address.Port);
        var stream = client.GetStream();
        var json = Encoding.UTF8.GetBytes(request.ToJsonString());
        // The length counts the JSON plus the one byte written just before it: a 120-byte JSON
        // gives 121, sent big-endian as 0, 0, 0, 121.
        var length = json.Length + 1;
        var frame = new byte[] { 0xAA, 0x1B, 0x1B, 0x1B, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length, 95 }.Concat(json).ToArray();
        await stream.WriteAsync(frame, 0, frame.Length);
        var header = new byte[8];
        // ReadAsync may return fewer bytes than asked, so the header and the body are both read in
        // loops until full.
        for (var read = 0; read < 8;) read += await stream.ReadAsync(header, read, 8 - read);
        // The reply's length sits in header bytes 4 to 7, big-endian, laid out like the request's.
        var body = new byte[header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7]];
        for (var read = 0; read < body.Length;) read += await stream.ReadAsync(body, read, body.Length - read);
        // The body's first byte is skipped, as with the single byte ahead of the JSON in the
        // request; only job_id is used.
        return JsonNode.Parse(Encoding.UTF8.GetString(body, 1, body.Length - 1))!["job_id"]!.GetValue<string>();
    }

    static async Task<JsonObject> CoreHealthAsync(ShellHost host)
    {
        // Goes to the core's HTTP address directly, past any relay; Core is null on hosts started
        // without a core, so only tests with one call this.
        var raw = await host.Http.GetStringAsync("http://" + host.Core!.HttpAddr + "/pritatro/v1/health");
        return JsonNode.Parse(raw)!["data"]!.AsObject();
    }

    static async Task<T?> PollAsync<T>(Func<Task<T?>> read) where T : class
    {
        // Tries for up to ten seconds, every 100 ms; on timeout it returns null and the caller's
        // next assertion fails.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var value = await read();
            if (value is not null || DateTime.UtcNow > deadline) return value;
            await Task.Delay(100);
        }
    }

    static void Process(string file, string arguments)
    {
        // Waits for the process to finish; the exit code is not checked.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
    }
}
