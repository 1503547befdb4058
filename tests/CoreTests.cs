/*
 * Checks the shell's core-facing routes against the in-process CoreServer that ShellHost starts,
 * or against a ScriptedCoreSocket that answers the core socket with fixed frames. The tests cover
 * health, sync and heartbeat across a core restart, licensed invoke with background jobs, events
 * relayed to /api/events, shared-compute enrolment, which skills the worker offers,
 * session-replacement events, socket frame handling and read timeouts. ManagedCoreTests instead
 * starts WinCrabCore.exe through CoreProcessManager, kills the process and checks that
 * EnsureRunningAsync brings it back. Str flattens JSON nodes to text for comparison, and
 * NextEventAsync reads server-sent "data: " lines with a 10 s limit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using CrabCore;

namespace PritaTro.CrabShellWin.Tests;

public class CoreTests
{
    [Fact]
    public async Task CoreHealthCarriesWorkerStatusAndFailsWhileCoreIsDown()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        var (status, health) = await host.GetAsync("/api/core/health");
        Assert.Equal(200, status);
        Assert.Equal("wincrabcore", Str(health["data"]!["service"]));
        Assert.Equal("online", Str(health["data"]!["worker_status"]));
        // Disposing the in-process core leaves the shell with nothing at the core address, so
        // health turns into 502.
        host.Core!.Dispose();
        var (down, error) = await host.GetAsync("/api/core/health");
        Assert.Equal(502, down);
        Assert.Equal("crabcore_unavailable", Str(error["msg"]));
    }

    [Fact]
    public async Task SyncAndHeartbeatFollowTheWorkerThroughACoreRestart()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // include_files false is passed to the adapter and echoed back in its state.
        var (status, sync) = await host.PostAsync("/api/core/sync", new JsonObject { ["include_files"] = false });
        Assert.Equal(200, status);
        Assert.True(sync["data"]!["worker_presence"]!["online"]!.GetValue<bool>());
        Assert.Equal("ready", Str(sync["data"]!["adapter"]!["status"]));
        Assert.False(sync["data"]!["adapter"]!["include_files"]!.GetValue<bool>());

        // With the core gone, the heartbeat reports the worker offline rather than failing.
        host.Core!.Dispose();
        var (_, offline) = await host.PostAsync("/api/core/heartbeat");
        Assert.Equal("offline", Str(offline["data"]!["status"]));
        Assert.False(offline["data"]!["online"]!.GetValue<bool>());

        // The core comes back empty, and gets the identity again as CoreProcessManager hands it
        // over after a restart; the next sync connects the worker again.
        using var core = new CoreServer(host.Options.CoreAddr, host.Options.CrabCoreSocketAddr, host.Options.RuntimeAddr, host.Options.CoreRuntimeDir);
        core.Start();
        // The instance code is read from the current session binding so the identity handed to the
        // core matches it.
        var session = (await host.GetAsync("/api/session")).Body["data"]!;
        await host.CoreProcess.ConfigureCloudIdentityAsync("core-token", "demo", Str(session["binding"]!["instance"]!["instance_code"]), "u-alice", CancellationToken.None);
        // Identity alone does not bring the worker back; it stays offline until a sync.
        Assert.Equal("offline", Str((await host.PostAsync("/api/core/heartbeat")).Body["data"]!["status"]));
        await host.PostAsync("/api/core/sync");
        var (_, online) = await host.PostAsync("/api/core/heartbeat");
        Assert.Equal("online", Str(online["data"]!["status"]));
        // The downlink reports the user the identity was configured with.
        Assert.Equal("u-alice", Str(online["data"]!["cloud_downlink"]!["user_id"]));
    }

    [Fact]
    public async Task InvokeRunsBehindTheLicenceAndItsBackgroundJobIsQueried()
    {
        // The unlicensed host is disposed before the licensed one starts, so the two never run
        // together.
        using (var unlicensed = await ShellHost.StartAsync())
        {
            await unlicensed.LoginAsync();
            var (refused, error) = await unlicensed.PostAsync("/api/core/invoke", new JsonObject { ["tool_name"] = "local_text_stats" });
            Assert.Equal(403, refused);
            Assert.Equal("license_inactive", Str(error["msg"]));
        }
        using var host = await ShellHost.StartAsync(licensed: true);
        await host.LoginAsync();
        // A foreground invoke returns the finished run, whose result echoes the given parameters.
        var (status, run) = await host.PostAsync("/api/core/invoke", new JsonObject
        {
            ["tool_name"] = "local_text_stats",
            ["arguments"] = new JsonObject { ["text"] = "three little words" },
        });
        Assert.Equal(200, status);
        Assert.Equal("success", Str(run["data"]!["status"]));
        Assert.Equal("three little words", Str(run["data"]!["result"]!["parameters"]!["text"]));

        // background true returns at once with a job id instead of the run's result.
        var (_, accepted) = await host.PostAsync("/api/core/invoke", new JsonObject
        {
            ["tool_name"] = "local_text_stats",
            ["background"] = true,
            ["arguments"] = new JsonObject { ["text"] = "later" },
        });
        Assert.Equal("accepted", Str(accepted["data"]!["status"]));
        var jobID = Str(accepted["data"]!["job_id"]);
        // The job is still running here because the core's BackgroundJobDuration holds it.
        Assert.Equal("running", Str((await host.GetAsync("/api/core/job?id=" + jobID)).Body["data"]!["status"]));
        // A zero duration lets the held job finish, so polling can observe success.
        host.Core!.BackgroundJobDuration = TimeSpan.Zero;
        JsonNode job;
        // Polls every 100 ms for up to 10 s and stops as soon as the status leaves "running".
        var deadline = DateTime.UtcNow.AddSeconds(10);
        do
        {
            await Task.Delay(100);
            job = (await host.GetAsync("/api/core/job?id=" + jobID)).Body["data"]!;
        }
        while (Str(job["status"]) == "running" && DateTime.UtcNow < deadline);
        Assert.Equal("success", Str(job["status"]));
        Assert.Equal("later", Str(job["result"]!["parameters"]!["text"]));
    }

    [Fact]
    public async Task AnEventPostedByTheCoreReachesAListeningClient()
    {
        using var host = await ShellHost.StartAsync(licensed: true);
        await host.LoginAsync();
        // ResponseHeadersRead returns once headers arrive and leaves the event stream open;
        // buffering the whole body would wait on a stream that does not end.
        using var events = await host.Http.GetAsync(host.Url + "/api/events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
        Assert.Equal("connected", Str((await NextEventAsync(reader))["type"]));
        // A finished run makes the core post skill_run_finished to /api/core/events.
        await host.PostAsync("/api/core/invoke", new JsonObject { ["tool_name"] = "local_text_stats", ["arguments"] = new JsonObject { ["text"] = "heard" } });
        JsonObject evt;
        // Other events may arrive first, so events are skipped until the run-finished one.
        do evt = await NextEventAsync(reader);
        while (Str(evt["type"]) != "skill_run_finished");
        Assert.Equal("local_text_stats", Str(evt["skill_code"]));
        Assert.Equal("heard", Str(evt["payload"]!["result"]!["parameters"]!["text"]));
    }

    [Fact]
    public async Task SharedComputeEnrollsThroughTheCloudWithInspectedResources()
    {
        using var host = await ShellHost.StartAsync();
        await host.LoginAsync();
        // Enrolment without a policy is refused with 400.
        var (missing, error) = await host.PostAsync("/api/shared-compute/provider/enroll", new JsonObject());
        Assert.Equal(400, missing);
        Assert.Equal("shared_compute_policy_required", Str(error["msg"]));

        var policy = new JsonObject { ["enabled"] = true, ["accept_task_types"] = new JsonArray("render") };
        var (status, enrolled) = await host.PostAsync("/api/shared-compute/provider/enroll", new JsonObject { ["policy"] = policy });
        Assert.Equal(200, status);
        var worker = enrolled["data"]!["core_sync"]!;
        Assert.Equal("online", Str(worker["status"]));
        // The advertised logical core count equals this machine's Environment.ProcessorCount.
        Assert.Equal(Environment.ProcessorCount, worker["shared_compute"]!["resources"]!["cpu_logical_cores"]!.GetValue<int>());
        // Str returns "" for a missing node as well as for an empty string, so this holds in both
        // cases.
        Assert.Equal("", Str(worker["shared_compute"]!["resources"]!["gpu_vendor"]));
        Assert.Contains("local_text_stats", worker["capabilities"]!.AsArray().Select(Str));

        // The instance code from the enrolment reply is the one the provider's node advertises.
        var instance = Str(enrolled["data"]!["instance_code"]);
        var (_, provider) = await host.GetAsync("/api/shared-compute/provider");
        var node = provider["data"]!["nodes"]!.AsArray().Single()!["advertisement"]!;
        Assert.Equal(instance, Str(node["instance_code"]));
        Assert.Equal("render", Str(node["policy"]!["accept_task_types"]![0]));

        // The task is created with an extra "frames" field, and its id is used for the cancel
        // action and the listing.
        var (_, task) = await host.PostAsync("/api/shared-compute/tasks", new JsonObject { ["task_type"] = "render", ["frames"] = 3 });
        var taskID = Str(task["data"]!["task_id"]);
        var (_, action) = await host.PostAsync("/api/shared-compute/tasks/action", new JsonObject { ["task_id"] = taskID, ["action"] = "cancel" });
        Assert.Equal("cancel", Str(action["data"]!["action"]));
        var (_, tasks) = await host.GetAsync("/api/shared-compute/tasks");
        Assert.Equal(taskID, Str(tasks["data"]!["items"]![0]!["task_id"]));
        Assert.Equal(200, (await host.GetAsync("/api/shared-compute/nodes")).Status);
    }

    [Fact]
    public async Task InvokeRefusesWithoutSessionToolOrLocalAdapter()
    {
        using var host = await ShellHost.StartAsync(licensed: true);
        // The licence hook installed by StartAsync(licensed: true) is kept and called first, so
        // licence replies still come through.
        var licence = host.CloudAnswer;
        host.CloudAnswer = (path, envelope) =>
        {
            licence!(path, envelope);
            // A skill declared for the cloud adapter only cannot run on this desktop.
            if (path == "/api/v1/crab/skills/workspace" && envelope["data"]?["skills"] is JsonArray skills)
            {
                skills.Add(new JsonObject
                {
                    ["skill_code"] = "cloud_adapter_only", ["execution_scope"] = "local", ["installed"] = true,
                    ["runtime_requirements"] = new JsonObject { ["declaration_status"] = "declared", ["adapters"] = new JsonObject { ["cloud"] = new JsonObject() } },
                });
            }
        };
        // Before sign-in, invoke is refused with 502 session_required.
        var (signedOut, error) = await host.PostAsync("/api/core/invoke", new JsonObject { ["tool_name"] = "local_text_stats" });
        Assert.Equal((502, "session_required"), (signedOut, Str(error["msg"])));
        await host.LoginAsync();
        (var status, error) = await host.PostAsync("/api/core/invoke", new JsonObject { ["arguments"] = new JsonObject() });
        Assert.Equal((400, "tool_name_required"), (status, Str(error["msg"])));
        (status, error) = await host.PostAsync("/api/core/invoke", new JsonObject { ["skill_code"] = "cloud_adapter_only" });
        Assert.Equal((409, "skill_runtime_adapter_not_declared"), (status, Str(error["msg"])));
    }

    [Fact]
    public async Task WorkerOffersOnlyInstalledLocalSkillsAndTheBuiltInTools()
    {
        using var host = await ShellHost.StartAsync();
        // Five extra workspace skills each fail one condition for a local offer, except
        // named_by_tool, which is given only by tool_name.
        host.CloudAnswer = (path, envelope) =>
        {
            if (path == "/api/v1/crab/skills/workspace" && envelope["data"]?["skills"] is JsonArray skills)
            {
                skills.Add(new JsonObject { ["skill_code"] = "runs_in_cloud", ["execution_scope"] = "crab_cloud" });
                skills.Add(new JsonObject { ["skill_code"] = "no_scope_given" });
                skills.Add(new JsonObject { ["skill_code"] = "not_installed", ["execution_scope"] = "local", ["installed"] = false });
                // execute_enabled is the string "no" here, not a boolean, and the skill must still
                // be left out.
                skills.Add(new JsonObject { ["skill_code"] = "not_executable", ["runtime_type"] = "python_local", ["execute_enabled"] = "no" });
                skills.Add(new JsonObject { ["tool_name"] = "named_by_tool", ["runtime_type"] = "python_local" });
            }
        };
        await host.LoginAsync();
        var (_, sync) = await host.PostAsync("/api/core/sync");
        // The offered capabilities are read from the sync reply's cloud downlink.
        var offered = sync["data"]!["adapter"]!["cloud_downlink"]!["capabilities"]!.AsArray().Select(Str).ToArray();
        Assert.Contains("desktop.echo", offered);
        Assert.Contains("desktop.system.health", offered);
        Assert.Contains("local_text_stats", offered);
        Assert.Contains("named_by_tool", offered);
        Assert.Contains("software_robot.execute", offered);
        // software_robot.execute is offered while its definition.repair sibling is not.
        Assert.DoesNotContain("software_robot.definition.repair", offered);
        foreach (var code in new[] { "runs_in_cloud", "no_scope_given", "not_installed", "not_executable" }) Assert.DoesNotContain(code, offered);
        // No capability is offered twice.
        Assert.Equal(offered.Length, offered.Distinct().Count());
    }

    [Fact]
    public async Task CoreEventsRefreshTheProjectionOrEndAReplacedSession()
    {
        using var host = await ShellHost.StartAsync();
        // Before sign-in, core events are refused with 502 session_required.
        var (signedOut, error) = await host.PostAsync("/api/core/events", new JsonObject { ["type"] = "authorization_projection_refresh_required" });
        Assert.Equal((502, "session_required"), (signedOut, Str(error["msg"])));
        await host.LoginAsync();
        using var events = await host.Http.GetAsync(host.Url + "/api/events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
        // The first event is the "connected" greeting and is discarded.
        await NextEventAsync(reader);
        var (_, accepted) = await host.PostAsync("/api/core/events", new JsonObject { ["type"] = "authorization_projection_refresh_required", ["skill_code"] = "local_text_stats" });
        Assert.Equal("authorization_projection_refresh_accepted", Str(accepted["data"]!["type"]));
        // subscribers counts the open event streams, here the single one opened above.
        Assert.Equal(1, accepted["data"]!["subscribers"]!.GetValue<int>());
        var refreshed = await NextEventAsync(reader);
        Assert.Equal("authorization_projection_refreshed", Str(refreshed["type"]));
        Assert.Equal("ready", Str(refreshed["payload"]!["core_sync_status"]));

        // The current session generation is read so the first replacement event can name it.
        var generation = Str((await host.GetAsync("/api/session")).Body["data"]!["binding"]!["core_credential"]!["session_generation"]);
        // A replacement naming the current generation does not end the session.
        await host.PostAsync("/api/core/events", new JsonObject { ["type"] = "account_session_replaced", ["payload"] = new JsonObject { ["user_id"] = "u-alice", ["replacement_session_generation"] = generation } });
        // A replacement for another user does not end this user's session.
        await host.PostAsync("/api/core/events", new JsonObject { ["type"] = "account_session_replaced", ["payload"] = new JsonObject { ["user_id"] = "u-bob", ["replacement_session_generation"] = "other" } });
        Assert.True((await host.GetAsync("/api/session")).Body["data"]!["logged_in"]!.GetValue<bool>());
        await host.PostAsync("/api/core/events", new JsonObject { ["type"] = "account_session_replaced", ["payload"] = new JsonObject { ["user_id"] = "u-alice", ["replacement_session_generation"] = "other" } });
        // Only the third replacement ends the session; its event follows the sign-out's own.
        var seen = new List<string>();
        JsonObject replaced;
        // Types are collected until an event whose payload has a logged_out field; JsonNode gives
        // null both for a missing key and for JSON null.
        do seen.Add(Str((replaced = await NextEventAsync(reader))["type"]));
        while (replaced["payload"]?["logged_out"] is null);
        Assert.Equal(["account_session_replaced", "account_session_replaced", "account_session_logged_out", "account_session_replaced"], seen);
        // After sign-out the session reply no longer carries logged_in.
        Assert.Null((await host.GetAsync("/api/session")).Body["data"]!["logged_in"]);
    }

    [Fact]
    public async Task SocketExchangesEndOnOutcomeAndReplyFramesNotOnProgress()
    {
        // The host is licensed so invoke is allowed; its core is disposed so the scripted socket
        // can take the socket address.
        using var host = await ShellHost.StartAsync(licensed: true);
        await host.LoginAsync();
        host.Core!.Dispose();
        // Builds a frame with cmd and status, deep-cloning extra fields because a node already
        // held by one object cannot be added to another.
        JsonObject Frame(string cmd, string status, JsonObject? fields = null)
        {
            var frame = new JsonObject { ["cmd"] = cmd, ["status"] = status };
            foreach (var field in fields ?? new JsonObject()) frame[field.Key] = field.Value?.DeepClone();
            return frame;
        }
        // Every answer is followed by an open connection, so only a frame taken as final ends the read.
        using var socket = new ScriptedCoreSocket(host.Options.CrabCoreSocketAddr, request => Str(request["cmd"]) switch
        {
            "query_skill_job" =>
            [
                Frame("skill_runtime_event", "progress", new JsonObject { ["payload"] = new JsonObject { ["sequence"] = 1 } }),
                Frame("query_skill_job_resp", "success", new JsonObject { ["payload"] = new JsonObject { ["job"] = new JsonObject
                {
                    ["id"] = Str(request["job_id"]), ["skill_code"] = "local_text_stats", ["status"] = "running", ["enterprise_code"] = "demo", ["user_id"] = "u-alice",
                } } }),
            ],
            "run_skill" when Str(request["skill_code"]) == "desktop.echo" =>
                [Frame("skill_runtime_event", "running", new JsonObject { ["execution_type"] = "daemon", ["progress_msg"] = "daemon_started" })],
            "run_skill" =>
            [
                Frame("skill_runtime_event", "progress"),
                Frame("run_skill_result", "success", new JsonObject { ["payload"] = new JsonObject { ["echo"] = request["parameters"]!.DeepClone() } }),
            ],
            _ => [Frame("error", "error")],
        });
        // The stopwatch spans all three calls so the 5 s bound below covers them together.
        var clock = Stopwatch.StartNew();
        var (status, job) = await host.GetAsync("/api/core/job?id=job-7");
        Assert.Equal(200, status);
        Assert.Equal(("job-7", "running"), (Str(job["data"]!["job_id"]), Str(job["data"]!["status"])));
        var (_, run) = await host.PostAsync("/api/core/invoke", new JsonObject { ["tool_name"] = "local_text_stats", ["arguments"] = new JsonObject { ["text"] = "x" } });
        Assert.Equal("success", Str(run["data"]!["status"]));
        Assert.Equal("x", Str(run["data"]!["result"]!["echo"]!["text"]));
        var (_, daemon) = await host.PostAsync("/api/core/invoke", new JsonObject { ["tool_name"] = "desktop.echo" });
        Assert.Equal(("running", "daemon_started"), (Str(daemon["data"]!["status"]), Str(daemon["data"]!["message"])));
        // The job query waits 10 s for a final frame: none of these waited for a timeout.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), clock.Elapsed.ToString());
    }

    [Fact]
    public async Task AStalledCoreSocketReadEndsByItsTimeout()
    {
        // withCore: false leaves the socket address free for the scripted socket.
        using var host = await ShellHost.StartAsync(withCore: false);
        // The health probe gets no answer at all; the legacy probe that follows is answered.
        using var socket = new ScriptedCoreSocket(host.Options.CrabCoreSocketAddr, request => Str(request["cmd"]) == "list_skills"
            ? [new JsonObject { ["cmd"] = "list_skills_resp", ["status"] = "success", ["skills"] = new JsonArray("legacy_tool") }]
            : null);
        var clock = Stopwatch.StartNew();
        // The request is started without awaiting so its completion can be raced against a 20 s
        // guard.
        var health = host.GetAsync("/api/core/health");
        Assert.Same(health, await Task.WhenAny(health, Task.Delay(TimeSpan.FromSeconds(20))));
        var (status, body) = await health;
        Assert.Equal(200, status);
        Assert.Equal("crabcore_legacy_rtcs", Str(body["data"]!["service"]));
        Assert.Equal("legacy_tool", Str(body["data"]!["supported_tools"]![0]));
        // Between 4.5 and 9 s shows the unanswered probe ended by its timeout, not at once and not
        // at the 20 s guard.
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(4.5), TimeSpan.FromSeconds(9));
    }

    /// <summary>
    /// String values come back as text; other nodes as their JSON text, so the number 3 gives "3",
    /// and null gives "".
    /// </summary>
    private static string Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString() ?? "";

    private static async Task<JsonObject> NextEventAsync(StreamReader reader)
    {
        // The read runs as a separate task so the wait on it can be cut off after 10 s.
        var read = Task.Run(async () =>
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                // Only "data: " lines carry events; other lines are skipped and the six-character
                // prefix is removed before parsing.
                if (line.StartsWith("data: ", StringComparison.Ordinal)) return JsonNode.Parse(line.Substring(6))!.AsObject();
            }
            // A stream that ends before any data line fails the read.
            throw new EndOfStreamException();
        });
        Assert.Same(read, await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(10))));
        return await read;
    }

    /// <summary>
    /// A core socket of the test's own: it reads one request frame per connection, writes the
    /// frames the script gives for it (none when it gives null) and leaves the connection open.
    /// </summary>
    private sealed class ScriptedCoreSocket : IDisposable
    {
        private readonly TcpListener listener;
        /// <summary>
        /// Accepted connections are kept so Dispose can close them; the lock covers adds from the
        /// accept loop and the loop in Dispose.
        /// </summary>
        private readonly List<TcpClient> clients = [];

        public ScriptedCoreSocket(string addr, Func<JsonObject, JsonObject[]?> script)
        {
            var colon = addr.LastIndexOf(':');
            listener = new TcpListener(IPAddress.Parse(addr.Substring(0, colon)), int.Parse(addr.Substring(colon + 1)));
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    lock (clients) clients.Add(client);
                    _ = Task.Run(async () =>
                    {
                        var stream = client.GetStream();
                        // The 8-byte header carries the body length big-endian in bytes 4 to 7;
                        // bytes 0, 0, 1, 2 there give 258.
                        var header = await ReadAsync(stream, 8);
                        var body = await ReadAsync(stream, header[4] << 24 | header[5] << 16 | header[6] << 8 | header[7]);
                        // The body's first byte is skipped and the rest parsed as the request
                        // JSON; a null script result writes no frames, and the connection is not
                        // closed.
                        foreach (var frame in script(JsonNode.Parse(Encoding.UTF8.GetString(body, 1, body.Length - 1))!.AsObject()) ?? [])
                        {
                            var json = Encoding.UTF8.GetBytes(frame.ToJsonString());
                            // The length counts the one byte written before the JSON as well, so a
                            // 20-byte JSON gives 21.
                            var length = 1 + json.Length;
                            // Four fixed leading bytes, the length big-endian, then the byte
                            // before the JSON, the same layout the reader above expects.
                            var bytes = new byte[] { 0xAA, 0x1B, 0x1B, 0x1B, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length, 95 }.Concat(json).ToArray();
                            await stream.WriteAsync(bytes, 0, bytes.Length);
                        }
                    });
                }
            });
        }

        private static async Task<byte[]> ReadAsync(Stream stream, int length)
        {
            var buffer = new byte[length];
            // Stream reads may return fewer bytes than asked, so reading repeats until length
            // bytes have arrived; a zero-byte read means the peer closed and ends with
            // EndOfStreamException.
            for (var offset = 0; offset < length;)
            {
                var read = await stream.ReadAsync(buffer, offset, length - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept loop, and each accepted connection is closed
            // as well.
            listener.Stop();
            lock (clients) foreach (var client in clients) client.Close();
        }
    }
}

/// <summary>Runs alone: the managed core manager sets the core token variable of this process.</summary>
[CollectionDefinition(nameof(ManagedCoreTests), DisableParallelization = true)]
public class ManagedCoreCollection;

[Collection(nameof(ManagedCoreTests))]
public class ManagedCoreTests
{
    [Fact]
    public async Task AStoppedCoreIsStartedAgainOnTheNextEnsure()
    {
        // The token variable is saved because the manager sets it for this process; the finally
        // block puts it back.
        var token = Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN");
        // A fresh temp root per run keeps this test's state folder apart from any other.
        var root = Path.Combine(Path.GetTempPath(), "crabshell-tests", Guid.NewGuid().ToString("N"));
        // Each address gets its own free port, and the core executable is taken from the test
        // output folder.
        var options = ShellHostOptions.Parse([
            "--url", "http://127.0.0.1:" + ShellHost.FreePort() + "/web/",
            "--cloud-url", "http://127.0.0.1:" + ShellHost.FreePort(),
            "--core-url", "http://127.0.0.1:" + ShellHost.FreePort(),
            "--core-socket-addr", "127.0.0.1:" + ShellHost.FreePort(),
            "--core-exe", Path.Combine(AppContext.BaseDirectory, "WinCrabCore.exe"),
            "--runtime-state-dir", Path.Combine(root, "state")]);
        try
        {
            using var manager = new CoreProcessManager(options);
            // The server calls back into the manager through these delegates to ensure the core
            // runs, configure its identity and restart its adapter.
            using var server = new EmbeddedShellRuntimeServer(options, manager.EnsureRunningAsync, manager.ConfigureCloudIdentityAsync, manager.RestartAdapterAsync);
            using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
            // The core is started before the server so the first health check finds it.
            await manager.EnsureRunningAsync(CancellationToken.None);
            await server.StartAsync(CancellationToken.None);
            var health = "http://" + options.RuntimeAddr + "/api/core/health";
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(health)).StatusCode);
            // The private process field is read by reflection to reach the child process, which is
            // then killed.
            var process = (Process)typeof(CoreProcessManager).GetField("process", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(manager)!;
            process.Kill();
            // Waiting up to 5 s for exit makes the next health check meet a core that is gone.
            process.WaitForExit(5000);
            var down = await http.GetAsync(health);
            Assert.Equal(HttpStatusCode.BadGateway, down.StatusCode);
            Assert.Contains("crabcore_unavailable", await down.Content.ReadAsStringAsync());
            // EnsureRunningAsync starts the core again, and health answers 200 once more.
            await manager.EnsureRunningAsync(CancellationToken.None);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(health)).StatusCode);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN", token);
        }
    }
}
