// Stand-in for WinCrabCore.exe, the local core process the shell starts (HOSTS.md §3-§5): its HTTP
// API under /pritatro/v1/ on --addr and its framed socket on --socket-addr (CoreServer.Socket.cs).
// It answers from the request and from what it stored in memory; it never talks to the cloud.
// Stand-in only paths (not in the shell code):
//   POST /pritatro/v1/standin/services/stop {skill_code}  stops a managed service from outside.
//   POST /pritatro/v1/standin/deployment {applications[], creation_experience_projections[]}
//        sets what runtime/sync reports as deployed applications.
// POST /pritatro/v1/workflow/interactions/complete with an "output" object finishes that instance
// with it (there is no workflow engine here); instances/detail then returns it as data.output.
// GET /pritatro/v1/health also lists the services and the one-way frames (types 84, 128) received.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace CrabCore;

public static class Program
{
    // WinCrabCore.exe --run --addr=127.0.0.1:19190 --socket-addr=127.0.0.1:39280
    //   --runtime-addr=127.0.0.1:19390 --state-dir=<dir>   ("--name value" works too)
    public static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
            var name = args[i].Substring(2);
            var eq = name.IndexOf('=');
            if (eq >= 0) options[name.Substring(0, eq)] = name.Substring(eq + 1);
            else if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) options[name] = args[++i];
            else options[name] = "";
        }
        string Option(string name, string fallback) => options.TryGetValue(name, out var value) && value.Length > 0 ? value : fallback;
        var server = new CoreServer(Option("addr", "127.0.0.1:19190"), Option("socket-addr", "127.0.0.1:39280"),
            Option("runtime-addr", "127.0.0.1:19390"), Option("state-dir", Environment.CurrentDirectory));
        server.Start();
        Console.WriteLine($"WinCrabCore stand-in: http {server.HttpAddr}, socket {server.SocketAddr}, state {server.StateDir}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

public sealed partial class CoreServer : IDisposable
{
    static readonly HttpClient eventClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    readonly object gate = new();
    readonly HttpListener http = new();
    readonly TcpListener socket;
    readonly string eventsUrl, shellUrl;
    readonly CancellationTokenSource stop = new();
    // Everything below is guarded by gate.
    string enterprise = "", instance = "", user = "", coreToken = "";
    JsonObject? worker;
    int epoch = 1, sequence;
    JsonObject deployment = new() { ["applications"] = new JsonArray(), ["creation_experience_projections"] = new JsonArray() };
    readonly Dictionary<string, JsonObject> services = new(StringComparer.OrdinalIgnoreCase);
    readonly List<JsonObject> instances = [];
    readonly Dictionary<string, List<JsonObject>> store = new(StringComparer.Ordinal);

    public string HttpAddr { get; }
    public string SocketAddr { get; }
    public string StateDir { get; }
    /// <summary>How long a background run_skill job stays running before it finishes.</summary>
    public TimeSpan BackgroundJobDuration { get; set; } = TimeSpan.FromSeconds(3);

    public CoreServer(string httpAddr, string socketAddr, string runtimeAddr, string stateDir)
    {
        HttpAddr = httpAddr;
        SocketAddr = socketAddr;
        StateDir = Path.GetFullPath(stateDir);
        var httpEnd = LoopbackEndPoint(httpAddr);
        var host = httpEnd.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{httpEnd.Address}]" : httpEnd.Address.ToString();
        http.Prefixes.Add($"http://{host}:{httpEnd.Port}/");
        socket = new TcpListener(LoopbackEndPoint(socketAddr));
        LoopbackEndPoint(runtimeAddr);
        eventsUrl = "http://" + runtimeAddr + "/api/core/events";
        shellUrl = "http://" + runtimeAddr;
    }

    static IPEndPoint LoopbackEndPoint(string addr)
    {
        var colon = addr.LastIndexOf(':');
        var host = colon > 0 ? addr.Substring(0, colon).Trim('[', ']') : "";
        var ip = host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host);
        if (!IPAddress.IsLoopback(ip)) throw new ArgumentException("loopback_address_required: " + addr);
        return new IPEndPoint(ip, int.Parse(addr.Substring(colon + 1)));
    }

    public void Start()
    {
        http.Start();
        socket.Start();
        _ = Task.Run(HttpLoopAsync);
        _ = Task.Run(SocketLoopAsync);
    }

    public void Dispose()
    {
        stop.Cancel();
        try { http.Close(); } catch { }
        try { socket.Stop(); } catch { }
    }

    async Task HttpLoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await http.GetContextAsync(); }
            catch { if (stop.IsCancellationRequested) return; continue; }
            _ = Task.Run(() => HandleHttpAsync(context));
        }
    }

    async Task HandleHttpAsync(HttpListenerContext context)
    {
        (int Status, JsonObject Body) reply;
        try
        {
            var request = context.Request;
            var method = request.HttpMethod.ToUpperInvariant();
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            const string prefix = "/pritatro/v1/";
            var route = path.StartsWith(prefix, StringComparison.Ordinal) ? path.Substring(prefix.Length) : "";
            var query = new JsonObject();
            foreach (var key in request.QueryString.AllKeys.Where(k => k is not null)) query[key!] = request.QueryString[key];
            // The shell sends no token on its health and worker-status probes (.10.cs:64, .6.cs:632).
            var token = (Environment.GetEnvironmentVariable("WINCRAB_DESKTOP_TOKEN") ?? "").Trim();
            // The stand-in's own routes are called from outside the shell, which holds the token.
            var open = method == "GET" && route is "health" or "worker/status" || route.StartsWith("standin/", StringComparison.Ordinal);
            if (token.Length > 0 && !open && (request.Headers["X-Crab-Token"] ?? "").Trim() != token)
            {
                reply = Fail(401, "crab_token_invalid");
            }
            else
            {
                JsonObject body = new();
                if (request.HasEntityBody)
                {
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    var text = await reader.ReadToEndAsync();
                    if (text.Trim().Length > 0) body = JsonNode.Parse(text) as JsonObject ?? throw new InvalidDataException("json_object_required");
                }
                if (method == "POST" && route == "runtime/sync") await SaveSkillWorkspaceAsync(body);
                reply = Route(method, route, query, body);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
        {
            reply = Fail(400, "invalid_json_body");
        }
        catch (Exception ex)
        {
            reply = Fail(500, ex.Message);
        }
        try
        {
            var bytes = Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch { }
    }

    static (int, JsonObject) Ok(JsonObject data) => (200, new JsonObject { ["code"] = 0, ["msg"] = "ok", ["data"] = data });
    static (int, JsonObject) Fail(int status, string msg) => (status, new JsonObject { ["code"] = status, ["msg"] = msg });
    static string Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : node is null ? "" : node.ToJsonString();
    static string First(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
    static string Now() => DateTimeOffset.UtcNow.ToString("O");
    static JsonNode? Clone(JsonNode? node) => node?.DeepClone();

    (int, JsonObject) Route(string method, string route, JsonObject query, JsonObject body)
    {
        lock (gate)
        {
            switch (method, route)
            {
                case ("GET", "health"): return Health();
                case ("POST", "runtime/identity"): return SetIdentity(body);
                case ("POST", "runtime/session/invalidate"):
                    worker = null;
                    return Ok(new JsonObject { ["status"] = "invalidated", ["invalidated_at"] = Now() });
                case ("GET", "worker/status"): return Ok(WorkerStatus());
                case ("POST", "worker/connect"): return WorkerConnect(body);
                case ("POST", "runtime/sync"): return RuntimeSync(body);
                case ("POST", "skills/invoke"): return Invoke(body);
                case ("POST", "workflow/instances"): return StartInstance(body);
                case ("GET", "workflow/instances"):
                    var workflowFilter = Str(query["workflow_id"]);
                    var items = new JsonArray(instances.Where(i => workflowFilter.Length == 0 || Str(i["workflow_id"]) == workflowFilter).Select(i => (JsonNode?)InstanceView(i)).ToArray());
                    return Ok(new JsonObject { ["items"] = items, ["count"] = items.Count });
                case ("GET", "workflow/instances/start-receipt"): return StartReceipt(query);
                case ("GET", "workflow/instances/detail" or "workflow/instances/runtime" or "workflow/instances/events"):
                case ("POST", "workflow/instances/control" or "workflow/interactions/complete"):
                    return InstanceRoute(method, route, query, body);
                case ("POST", "standin/services/stop"):
                    var skill = Str(body["skill_code"]);
                    if (!services.TryGetValue(skill, out var service)) return Fail(404, "service_not_found");
                    service["state"] = "stopped";
                    service["stopped_at"] = Now();
                    service["stop_reason"] = "stopped_from_outside";
                    return Ok(service.DeepClone().AsObject());
                case ("POST", "standin/deployment"):
                    deployment = new JsonObject
                    {
                        ["applications"] = Clone(body["applications"]) ?? new JsonArray(),
                        ["creation_experience_projections"] = Clone(body["creation_experience_projections"]) ?? new JsonArray(),
                    };
                    epoch++;
                    return Ok(deployment.DeepClone().AsObject());
            }
            if (route.StartsWith("workflow/", StringComparison.Ordinal) || route.StartsWith("video/production/", StringComparison.Ordinal) ||
                route.StartsWith("software-robot/", StringComparison.Ordinal))
            {
                return Stored(method, route, query, body);
            }
            return Fail(404, "route_not_found");
        }
    }

    bool Configured => enterprise.Length > 0 && user.Length > 0;

    JsonObject IdentityView() => new()
    {
        ["enterprise_code"] = enterprise, ["instance_code"] = instance, ["user_id"] = user, ["configured"] = Configured,
    };

    (int, JsonObject) Health()
    {
        var data = HealthPayload();
        data["identity"] = IdentityView();
        data["core_token_held"] = coreToken.Length > 0;
        data["worker_status"] = WorkerStatus();
        data["services"] = new JsonArray(services.Values.Select(s => (JsonNode?)s.DeepClone()).ToArray());
        data["one_way_frames"] = new JsonArray(received.Select(f => (JsonNode?)f.DeepClone()).ToArray());
        var reply = Ok(data);
        // The shell's HTTP health fallback reads status/service/runtime from the root (.10.cs:60-73).
        foreach (var key in new[] { "status", "service", "runtime", "supported_tools" }) reply.Item2[key] = Clone(data[key]);
        return reply;
    }

    (int, JsonObject) SetIdentity(JsonObject body)
    {
        var next = (Str(body["enterprise_code"]), Str(body["instance_code"]), Str(body["user_id"]));
        if (next != (enterprise, instance, user))
        {
            // Another account or instance: the old worker connection and grants no longer apply.
            worker = null;
            epoch++;
        }
        (enterprise, instance, user) = next;
        coreToken = Str(body["core_token"]);
        var data = IdentityView();
        data["status"] = Configured ? "configured" : "offline";
        return Ok(data);
    }

    string IdentityMismatch(JsonObject body)
    {
        if (!Configured) return "core_identity_not_configured";
        foreach (var (key, value) in new[] { ("enterprise_code", enterprise), ("instance_code", instance), ("user_id", user) })
        {
            var posted = Str(body[key]);
            if (posted.Length > 0 && posted != value) return "core_identity_mismatch";
        }
        return "";
    }

    JsonObject WorkerStatus()
    {
        if (!Configured || worker is null)
        {
            return new JsonObject { ["status"] = "offline", ["reason"] = Configured ? "worker_not_connected" : "core_identity_not_configured" };
        }
        var status = worker.DeepClone().AsObject();
        status.Remove("capabilities");
        status.Remove("shared_compute");
        status["status"] = "online";
        return status;
    }

    (int, JsonObject) WorkerConnect(JsonObject body)
    {
        var mismatch = IdentityMismatch(body);
        if (mismatch.Length > 0) return Fail(409, mismatch);
        var capabilities = Clone(body["capabilities"]) ?? new JsonArray();
        worker = new JsonObject
        {
            ["status"] = "online", ["connected"] = true,
            ["enterprise_code"] = enterprise, ["instance_code"] = instance, ["user_id"] = user,
            ["session_generation"] = Str(body["session_generation"]), ["capability_count"] = (capabilities as JsonArray)?.Count ?? 0,
            ["capabilities"] = capabilities, ["shared_compute"] = Clone(body["shared_compute"]) ?? new JsonObject(), ["connected_at"] = Now(),
        };
        return Ok(worker.DeepClone().AsObject());
    }

    (int, JsonObject) RuntimeSync(JsonObject body)
    {
        var mismatch = IdentityMismatch(body);
        var skills = Skills();
        return Ok(new JsonObject
        {
            ["status"] = mismatch.Length == 0 ? "ready" : mismatch == "core_identity_not_configured" ? "offline" : "failed",
            ["enterprise_code"] = enterprise, ["instance_code"] = instance, ["user_id"] = user,
            ["session_generation"] = Str(body["session_generation"]), ["include_files"] = Clone(body["include_files"]), ["synced_at"] = Now(),
            ["applications"] = new JsonObject
            {
                ["applications"] = mismatch.Length == 0 ? Clone(deployment["applications"]) : new JsonArray(),
                ["creation_experience_projections"] = mismatch.Length == 0 ? Clone(deployment["creation_experience_projections"]) : new JsonArray(),
                ["error"] = "",
                ["application_errors"] = new JsonArray(),
            },
            ["skills"] = new JsonObject { ["authorization_epoch"] = AuthorizationEpoch(), ["skills"] = skills },
            ["sync_error"] = mismatch,
        });
    }

    /// <summary>
    /// Before runtime/sync answers (unless include_files is false), the core refreshes its skill
    /// workspace file (data/skill_workspace.json, which the shell reads for its managed local
    /// services and as its workspace fallback). The stand-in does not reach the cloud itself: it
    /// asks the shell that started it for the cloud's workspace (GET /api/skills?refresh=true) and
    /// keeps it with the authorization of the identity it was handed. Best effort: on any failure
    /// the old file stays.
    /// </summary>
    async Task SaveSkillWorkspaceAsync(JsonObject body)
    {
        string token, enterpriseCode, instanceCode, userID;
        lock (gate)
        {
            if (body["include_files"] is JsonValue include && include.TryGetValue<bool>(out var files) && !files) return;
            if (IdentityMismatch(body).Length > 0 || coreToken.Length == 0) return;
            (token, enterpriseCode, instanceCode, userID) = (coreToken, enterprise, instance, user);
        }
        try
        {
            using var response = await eventClient.GetAsync(shellUrl + "/api/skills?refresh=true");
            var data = JsonNode.Parse(await response.Content.ReadAsStringAsync())?["data"];
            // Only the cloud's answer counts: the shell's fallback is this very file.
            if (!response.IsSuccessStatusCode || Str(data?["sync_source"]) != "crabcloud_workspace" || data?["skills"] is not JsonArray skills) return;
            var dataDir = Path.Combine(StateDir, "data");
            JsonNode? bootstrap = null;
            try { bootstrap = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "bootstrap.json"))); } catch { }
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(skills.ToJsonString()))).Replace("-", "").ToLowerInvariant();
            lock (gate)
            {
                // The identity may have changed while the shell answered.
                if ((token, enterpriseCode, instanceCode, userID) != (coreToken, enterprise, instance, user)) return;
                var workspace = new JsonObject
                {
                    ["enterprise"] = enterpriseCode, ["skills"] = skills.DeepClone(), ["synced_at"] = Now(),
                    ["authorization"] = new JsonObject
                    {
                        ["enterprise_code"] = enterpriseCode, ["user_id"] = userID, ["desktop_instance_code"] = instanceCode,
                        ["session_generation"] = Str(body["session_generation"]), ["authorization_epoch"] = epoch.ToString(),
                        ["expires_at"] = Str(bootstrap?["session"]?["expires_at"]), ["content_hash"] = hash,
                    },
                };
                Directory.CreateDirectory(dataDir);
                var path = Path.Combine(dataDir, "skill_workspace.json");
                File.WriteAllText(path + ".tmp", workspace.ToJsonString());
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
        }
        catch
        {
            // The shell or the cloud may not answer; the core keeps its last workspace.
        }
    }

    /// <summary>
    /// skills/invoke: health/check/status/start/stop/restart drive a managed local service whose
    /// state is kept per skill; any other action is a run that echoes its arguments as the result.
    /// </summary>
    (int, JsonObject) Invoke(JsonObject body)
    {
        var skill = First(Str(body["tool_name"]), Str(body["task_code"]));
        if (skill.Length == 0) return Fail(400, "tool_name_required");
        var arguments = body["arguments"] as JsonObject ?? new JsonObject();
        var action = Str(arguments["action"]).ToLowerInvariant();
        var data = new JsonObject
        {
            ["protocol_version"] = "pritatro.ai_task_tool_result.v1", ["task_id"] = Str(body["task_id"]),
            ["tool_name"] = skill, ["domain_code"] = Str(body["domain_code"]), ["completed_at"] = Now(),
        };
        if (action is not ("health" or "check" or "status" or "start" or "stop" or "restart"))
        {
            data["status"] = "success";
            data["result"] = arguments.DeepClone();
            return Ok(data);
        }
        if (!services.TryGetValue(skill, out var service))
        {
            services[skill] = service = new JsonObject { ["skill_code"] = skill, ["state"] = "stopped", ["start_count"] = 0 };
        }
        if (action is "start" or "restart")
        {
            service["state"] = "running";
            service["started_at"] = Now();
            service["start_count"] = (service["start_count"]?.GetValue<int>() ?? 0) + 1;
            service.Remove("stop_reason");
        }
        else if (action == "stop")
        {
            service["state"] = "stopped";
            service["stopped_at"] = Now();
            service["stop_reason"] = "stop_action";
        }
        var healthy = Str(service["state"]) == "running";
        data["status"] = action == "stop" || healthy ? "success" : "failed";
        if (!healthy && action != "stop") data["message"] = "service_not_running";
        data["result"] = service.DeepClone();
        return Ok(data);
    }

    (int, JsonObject) StartInstance(JsonObject body)
    {
        var startRequest = Str(body["start_request_id"]);
        if (startRequest.Length == 0 || Str(body["prepare_id"]).Length == 0 || Str(body["start_credential"]).Length == 0)
        {
            return Fail(400, "start_request_id_prepare_id_start_credential_required");
        }
        // A repeated start request returns the instance it already started.
        var existing = instances.FirstOrDefault(i => Str(i["start_request_id"]) == startRequest);
        if (existing is not null) return Ok(InstanceView(existing));
        var id = "wfi-" + (++sequence);
        var item = new JsonObject
        {
            ["status"] = "running", ["workflow_instance_id"] = id,
            ["workflow_id"] = Str(body["workflow_id"]), ["application_id"] = Str(body["application_id"]),
            ["start_request_id"] = startRequest, ["prepare_id"] = Str(body["prepare_id"]),
            ["enterprise_code"] = enterprise, ["user_id"] = user, ["instance_code"] = instance,
            ["current_node_ids"] = new JsonArray(), ["runtime_cursor"] = new JsonObject { ["sequence"] = 0 },
            ["created_at"] = Now(), ["events"] = new JsonArray(),
        };
        AddInstanceEvent(item, "instance_started", new JsonObject { ["start_request_id"] = startRequest });
        instances.Add(item);
        return Ok(InstanceView(item));
    }

    static JsonObject InstanceView(JsonObject item)
    {
        var view = item.DeepClone().AsObject();
        view.Remove("events");
        return view;
    }

    static void AddInstanceEvent(JsonObject item, string type, JsonObject payload)
    {
        var cursor = item["runtime_cursor"]!.AsObject();
        var next = (cursor["sequence"]?.GetValue<int>() ?? 0) + 1;
        cursor["sequence"] = next;
        cursor["updated_at"] = Now();
        item["updated_at"] = Now();
        item["events"]!.AsArray().Add(new JsonObject { ["sequence"] = next, ["type"] = type, ["status"] = Str(item["status"]), ["payload"] = payload, ["created_at"] = Now() });
    }

    (int, JsonObject) StartReceipt(JsonObject query)
    {
        var startRequest = Str(query["start_request_id"]);
        var workflow = Str(query["workflow_id"]);
        var item = instances.FirstOrDefault(i => Str(i["start_request_id"]) == startRequest &&
            (Str(i["workflow_id"]).Length == 0 || workflow.Length == 0 || Str(i["workflow_id"]) == workflow));
        if (item is null) return Fail(404, "workflow_start_receipt_not_found");
        return Ok(new JsonObject
        {
            ["start_request_id"] = startRequest, ["application_id"] = First(Str(item["application_id"]), Str(query["application_id"])),
            ["workflow_id"] = First(Str(item["workflow_id"]), workflow), ["workflow_instance_id"] = Str(item["workflow_instance_id"]),
            ["status"] = Str(item["status"]), ["accepted_at"] = Str(item["created_at"]),
        });
    }

    (int, JsonObject) InstanceRoute(string method, string route, JsonObject query, JsonObject body)
    {
        var id = First(Str(query["workflow_instance_id"]), Str(query["instance_id"]), Str(query["id"]),
            Str(body["workflow_instance_id"]), Str(body["instance_id"]));
        var item = instances.FirstOrDefault(i => Str(i["workflow_instance_id"]) == id);
        if (route == "workflow/interactions/complete")
        {
            var stored = Stored(method, route, query, body);
            // No workflow engine runs here: an interaction that hands over an output object
            // finishes the instance with it, and instances/detail then carries it as "output".
            if (item is not null && body["output"] is JsonObject output)
            {
                item["output"] = output.DeepClone();
                item["status"] = "succeeded";
            }
            if (item is not null) AddInstanceEvent(item, "interaction_completed", body.DeepClone().AsObject());
            return stored;
        }
        if (item is null) return Fail(404, "workflow_instance_not_found");
        switch (route)
        {
            case "workflow/instances/runtime":
                return Ok(new JsonObject
                {
                    ["workflow_instance_id"] = id, ["status"] = Str(item["status"]),
                    ["current_node_ids"] = Clone(item["current_node_ids"]), ["runtime_cursor"] = Clone(item["runtime_cursor"]),
                });
            case "workflow/instances/events":
                int.TryParse(Str(query["after_sequence"]), out var after);
                var events = item["events"]!.AsArray().OfType<JsonObject>().Where(e => e["sequence"]!.GetValue<int>() > after);
                return Ok(new JsonObject
                {
                    ["workflow_instance_id"] = id,
                    ["items"] = new JsonArray(events.Select(e => (JsonNode?)e.DeepClone()).ToArray()),
                    ["runtime_cursor"] = Clone(item["runtime_cursor"]),
                });
            case "workflow/instances/control":
                var action = Str(body["action"]).ToLowerInvariant();
                var terminal = Str(item["status"]) is "cancelled" or "succeeded" or "failed";
                if (terminal && action is "pause" or "resume" or "cancel") return Fail(409, "workflow_instance_not_active");
                item["status"] = action switch { "pause" => "paused", "resume" => "running", "cancel" => "cancelled", _ => Str(item["status"]) };
                AddInstanceEvent(item, "control_" + (action.Length > 0 ? action : "unknown"), body.DeepClone().AsObject());
                return Ok(InstanceView(item));
            default:
                return Ok(InstanceView(item));
        }
    }

    /// <summary>
    /// The generic store for proxied paths: POST/PUT append the body, GET lists what was stored on
    /// that path (query fields filter on body fields of the same name), DELETE removes the matches.
    /// </summary>
    (int, JsonObject) Stored(string method, string route, JsonObject query, JsonObject body)
    {
        if (!store.TryGetValue(route, out var records)) store[route] = records = [];
        if (method is "POST" or "PUT")
        {
            var record = new JsonObject { ["path"] = route, ["sequence"] = ++sequence, ["method"] = method, ["received_at"] = Now(), ["query"] = query.DeepClone(), ["request"] = body.DeepClone() };
            records.Add(record);
            return Ok(record.DeepClone().AsObject());
        }
        bool Matches(JsonObject record) => query.All(q => Str(record["request"]?[q.Key]) == Str(q.Value));
        if (method == "DELETE")
        {
            var removed = records.RemoveAll(Matches);
            return Ok(new JsonObject { ["path"] = route, ["removed"] = removed });
        }
        var items = new JsonArray(records.Where(Matches).Select(r => (JsonNode?)r.DeepClone()).ToArray());
        return Ok(new JsonObject { ["path"] = route, ["items"] = items, ["count"] = items.Count });
    }

    void PostEvent(string type, string skillCode, JsonObject payload)
    {
        var body = new JsonObject { ["type"] = type, ["skill_code"] = skillCode, ["payload"] = payload }.ToJsonString();
        _ = Task.Run(async () =>
        {
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await eventClient.PostAsync(eventsUrl, content);
            }
            catch
            {
                // Best effort: the shell may not be listening.
            }
        });
    }
}
