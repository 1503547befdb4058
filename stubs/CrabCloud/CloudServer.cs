// Stand-in for the CrabCloud server (the program's cloud backend, which cannot be had here). It answers
// the /api/v1/ paths the shell calls from the seed data in --data-dir and from what callers stored there.
// It never grants a licence: bootstrap license.status is always "inactive".
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CrabCloud;

public sealed class CloudException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class CloudServer : IDisposable
{
    // Generic "proxied" paths: family, id key, then every path that reads or writes that family.
    static readonly string[] GenericTable =
    {
        "personal_initialization initialization_id shell/personal-initialization",
        "work_context context_id shell/work-context",
        "enterprise_initialization initialization_id admin/enterprise-initialization",
        "enterprise_role role_id admin/enterprise-roles",
        "enterprise_user user_id admin/users",
        "user_role user_role_id admin/user-roles",
        "shared_compute_node node_id shared-compute/nodes",
        "shared_compute_task task_id shared-compute/tasks shared-compute/tasks/action",
        "workflow workflow_id workflows workflows/detail workflows/validate workflows/publish workflows/version",
        "workflow_template template_id workflow-templates",
        "personal_plan plan_id personal-workflows/plan/generate personal-workflows/plan/save",
        "application_deployment deployment_id applications/deployment",
        "cloud_skill_task task_id crab/cloud/skills/tasks",
        "video_request request_id video-production/requests",
        "creation_template template_id video-production/creation-templates",
        "creation_mode mode_id video-production/creation-modes",
        "source_observation observation_id video-production/source-observations",
        "source_mode source_mode_id video-production/source-mode-catalog",
        "focus focus_id video-production/focus-catalog",
        "generation_option option_id video-production/generation-options",
        "music_source music_source_id video-production/text-to-video/music-source/prepare",
        "input_baseline baseline_id video-production/input-baselines",
        "treatment treatment_id video-production/treatments/proposals video-production/treatments/approve",
        "manifest manifest_id video-production/manifests/plan video-production/manifests/approve video-production/manifests/detail",
        "shot_generation authorization_id video-production/shot-generation/authorize",
        "change change_id video-production/changes/plan video-production/changes/confirm video-production/changes/revise-manifest video-production/changes/detail",
    };
    static readonly Dictionary<string, string> VerbStatus = new() { ["approve"] = "approved", ["confirm"] = "confirmed", ["publish"] = "published", ["authorize"] = "authorized", ["save"] = "saved" };
    static readonly string[] ListControlKeys = { "limit", "offset", "cursor", "refresh" };
    static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Indented = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };

    readonly string addr, dataDir, seedDir;
    readonly string? httpsAddr, certPath, certPassword;
    readonly HttpListener listener = new();
    readonly object gate = new();
    readonly Dictionary<string, (string Family, string IdKey)> generic = new(StringComparer.Ordinal);
    TcpListener? tls;
    X509Certificate2? cert;
    JsonObject state = new(), seed = new();
    JsonArray otaArtifacts = new();

    public CloudServer(string addr, string dataDir, string? httpsAddr = null, string? certPath = null, string? certPassword = null, string? seedDir = null)
    {
        this.addr = addr; this.dataDir = Path.GetFullPath(dataDir); this.httpsAddr = httpsAddr; this.certPath = certPath; this.certPassword = certPassword;
        this.seedDir = seedDir ?? Path.Combine(Path.GetDirectoryName(typeof(CloudServer).Assembly.Location)!, "data");
        foreach (var row in GenericTable) { var p = row.Split(' '); foreach (var path in p.Skip(2)) generic[path] = (p[0], p[1]); }
    }

    public string BaseUrl => "http://" + addr;

    public void Start()
    {
        LoopbackEndpoint(addr);
        Directory.CreateDirectory(dataDir);
        // The seed (users, app, skill, workflow, release files) is copied once; later starts keep edits made in --data-dir.
        if (!File.Exists(Path.Combine(dataDir, "seed.json"))) CopyTree(seedDir, dataDir);
        seed = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "seed.json")))!.AsObject();
        var statePath = Path.Combine(dataDir, "state.json");
        state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject() : new JsonObject();
        foreach (var key in new[] { "sessions", "stores", "artifacts" }) if (state[key] is not JsonObject) state[key] = new JsonObject();
        if (httpsAddr != null)
        {
            cert = new X509Certificate2(certPath ?? throw new ArgumentException("--cert is required with --https-addr"), certPassword ?? "");
            BuildOtaArtifacts();
            tls = new TcpListener(LoopbackEndpoint(httpsAddr));
            tls.Start();
            _ = Task.Run(TlsLoopAsync);
        }
        listener.Prefixes.Add($"http://{addr}/");
        listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Stop() => Dispose();

    public void Dispose()
    {
        try { if (listener.IsListening) listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
        tls?.Stop(); tls = null;
    }

    static IPEndPoint LoopbackEndpoint(string value)
    {
        var i = value.LastIndexOf(':');
        if (i <= 0 || !IPAddress.TryParse(value.Substring(0, i).Trim('[', ']'), out var ip) || !int.TryParse(value.Substring(i + 1), out var port)) throw new ArgumentException("address must be IP:PORT: " + value);
        if (!IPAddress.IsLoopback(ip)) throw new ArgumentException("only loopback addresses are allowed: " + value);
        return new IPEndPoint(ip, port);
    }

    static void CopyTree(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, file.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    // ---------------------------------------------------------------- HTTP plumbing

    async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    async Task HandleAsync(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var req = ctx.Request; var path = req.Url!.AbsolutePath;
            if (!path.StartsWith("/api/v1/", StringComparison.Ordinal)) throw new CloudException(404, "endpoint_not_found");
            path = path.Substring(8).TrimEnd('/');
            var method = req.HttpMethod.ToUpperInvariant();
            var q = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var key in req.QueryString.AllKeys) if (key != null) q[key] = req.QueryString[key] ?? "";
            JsonNode? data;
            if (path == "shell/login") { Require(method, "POST"); var body = await ReadJsonAsync(req); lock (gate) { data = Login(body); Save(); } }
            else if (path == "artifacts/import") { Require(method, "POST"); data = await ImportAsync(Auth(req), q, req); }
            else if (path == "artifacts/download")
            {
                Require(method, "GET");
                var file = Download(Auth(req), q);
                res.StatusCode = 200; res.ContentType = "application/octet-stream";
                using var input = File.OpenRead(file);
                res.ContentLength64 = input.Length;
                await input.CopyToAsync(res.OutputStream);
                res.Close();
                return;
            }
            else
            {
                var body = method is "POST" or "PUT" ? await ReadJsonAsync(req) : new JsonObject();
                lock (gate)
                {
                    data = Route(method, path, q, body, Auth(req));
                    if (method != "GET") Save();
                }
            }
            await WriteJsonAsync(res, 200, new JsonObject { ["code"] = 0, ["msg"] = "ok", ["data"] = data });
        }
        catch (CloudException ex) { await WriteJsonAsync(res, ex.Status, new JsonObject { ["code"] = ex.Status, ["msg"] = ex.Message }); }
        catch (Exception ex) when (ex is not HttpListenerException)
        {
            try { await WriteJsonAsync(res, 500, new JsonObject { ["code"] = 500, ["msg"] = "internal_error: " + ex.Message }); } catch { }
        }
        catch (HttpListenerException) { }
    }

    static void Require(string method, params string[] allowed) { if (!allowed.Contains(method)) throw new CloudException(405, "method_not_allowed"); }

    static async Task<JsonObject> ReadJsonAsync(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        var raw = await reader.ReadToEndAsync();
        if (raw.Trim().Length == 0) return new JsonObject();
        try { return JsonNode.Parse(raw) as JsonObject ?? throw new CloudException(400, "json_object_required"); }
        catch (JsonException) { throw new CloudException(400, "invalid_json"); }
    }

    static async Task WriteJsonAsync(HttpListenerResponse res, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString(Compact));
        res.StatusCode = status; res.ContentType = "application/json; charset=utf-8"; res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        res.Close();
    }

    static string BearerToken(HttpListenerRequest req) =>
        req.Headers["Authorization"] is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : "";

    // The live session of the bearer token.
    JsonObject Auth(HttpListenerRequest req)
    {
        var token = BearerToken(req);
        if (token.Length == 0) throw new CloudException(401, "session_token_required");
        lock (gate)
        {
            var session = Sessions[token] as JsonObject ?? throw new CloudException(401, "session_invalid");
            if (!DateTimeOffset.TryParse(Str(session["expires_at"]), out var expires) || expires <= DateTimeOffset.UtcNow) throw new CloudException(401, "session_expired");
            return session;
        }
    }

    void Save()
    {
        var path = Path.Combine(dataDir, "state.json");
        File.WriteAllText(path + ".tmp", state.ToJsonString(Indented));
        if (File.Exists(path)) File.Delete(path);
        File.Move(path + ".tmp", path);
    }

    // ---------------------------------------------------------------- small helpers

    JsonObject Sessions => state["sessions"]!.AsObject();
    static string Str(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "";
    static string Field(JsonObject o, string key) => Str(o[key]).Trim();
    static string Need(JsonObject o, string key) => Field(o, key) is { Length: > 0 } v ? v : throw new CloudException(400, key + "_required");
    static string Now() => DateTimeOffset.UtcNow.ToString("O");
    static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    static string RandomHex(int bytes) { var b = new byte[bytes]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b); return Hex(b); }
    static string Sha256(byte[] bytes) { using var sha = SHA256.Create(); return Hex(sha.ComputeHash(bytes)); }
    static string Q(Dictionary<string, string> q, string key) => q.TryGetValue(key, out var v) ? v.Trim() : "";
    static JsonObject Clone(JsonNode? n) => n?.DeepClone() as JsonObject ?? new JsonObject();
    static string UserOwner(JsonObject s) => Field(s, "enterprise_code") + "/" + Field(s, "user_id");
    static string Instance(JsonObject s) => Field(s, "instance_code");
    string Expiry() => DateTimeOffset.UtcNow.AddHours(seed["session_hours"]?.GetValue<double>() ?? 8).ToString("O");
    IEnumerable<JsonObject> SeedList(string key) => (seed[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    // Per-owner lists; skills, workflows and installations start as a copy of the seed for each user.
    JsonArray List(string owner, string family)
    {
        var stores = state["stores"]!.AsObject();
        if (stores[owner] is not JsonObject byOwner) stores[owner] = byOwner = new JsonObject();
        if (byOwner[family] is JsonArray list) return list;
        list = new JsonArray();
        if (family == "skills") foreach (var s in SeedList("skills")) list.Add(s.DeepClone());
        if (family == "crab_workflows") foreach (var w in SeedList("workflows")) list.Add(w.DeepClone());
        if (family == "installations")
            foreach (var app in SeedList("applications").Where(a => a["installed"]?.GetValue<bool>() == true))
                list.Add(new JsonObject { ["application_id"] = Str(app["manifest"]?["application_id"]), ["application_version"] = Str(app["manifest"]?["version"]), ["enabled"] = true, ["installed_at"] = Now() });
        byOwner[family] = list;
        return list;
    }

    static JsonObject? Find(JsonArray list, string key, string value) => list.OfType<JsonObject>().FirstOrDefault(o => Str(o[key]) == value);

    static JsonObject Page(IEnumerable<JsonObject> items, Dictionary<string, string> q)
    {
        var all = items.ToList();
        var limit = int.TryParse(Q(q, "limit"), out var l) && l > 0 ? l : int.MaxValue;
        var offset = int.TryParse(Q(q, "offset"), out var o) && o > 0 ? o : 0;
        var page = new JsonArray();
        foreach (var item in all.Skip(offset).Take(limit)) page.Add(item.DeepClone());
        return new JsonObject { ["items"] = page, ["total"] = all.Count };
    }

    // A query key filters only items that carry that field, so context keys the items lack do not hide them.
    static bool Matches(JsonObject item, Dictionary<string, string> q, params string[] skip) =>
        q.All(p => p.Value.Trim().Length == 0 || ListControlKeys.Contains(p.Key) || skip.Contains(p.Key) || item[p.Key] == null || Str(item[p.Key]) == p.Value.Trim());

    // ---------------------------------------------------------------- routing

    JsonNode? Route(string method, string path, Dictionary<string, string> q, JsonObject body, JsonObject s)
    {
        var owner = UserOwner(s);
        switch (path)
        {
            case "shell/logout": Require(method, "POST"); Sessions.Remove(Str(s["session_token"])); return new JsonObject { ["logged_out"] = true, ["user_id"] = Field(s, "user_id") };
            case "shell/instances/bind": Require(method, "POST"); return Bind(s, body);
            case "shell/session/renew": Require(method, "POST"); return Renew(s, body);
            case "shell/bootstrap": Require(method, "GET"); return Bootstrap(s, q);
            case "shell/proxy/keys": Require(method, "GET", "POST"); return ProxyKeys(method, owner, q, body);
            case "applications/catalog": Require(method, "GET"); return Catalog(s, q);
            case "applications/ui-assets": Require(method, "GET"); return UiAssets(s, q);
            case "applications/install": Require(method, "GET", "POST", "DELETE"); return Install(method, s, q, body);
            case "applications/launch": Require(method, "POST"); return Launch(s, body);
            case "applications/launch/compile": Require(method, "POST"); return Compile(s, body);
            case "workflow-instances/prepare": Require(method, "GET", "POST"); return method == "GET" ? PrepareLookup(owner, q) : WorkflowPrepare(s, body);
            case "applications/actions/invoke": Require(method, "POST"); return InvokeAction(s, body);
            case "crab/skills/workspace": Require(method, "GET"); return new JsonObject { ["enterprise_code"] = Field(s, "enterprise_code"), ["skills"] = Array(List(owner, "skills").OfType<JsonObject>().Where(k => k["installed"]?.GetValue<bool>() == true)), ["generated_at"] = Now() };
            case "crab/skills/store": Require(method, "GET"); return new JsonObject { ["enterprise_code"] = Field(s, "enterprise_code"), ["skills"] = Array(List(owner, "skills").OfType<JsonObject>()) };
            case "crab/skills/workbench-availability": Require(method, "GET"); return Availability(owner);
            case "crab/skills/acquire": Require(method, "POST"); return SkillMutation(s, body, true);
            case "crab/skills/execute-enabled": Require(method, "POST"); return SkillMutation(s, body, false);
            case "crab/workflow/catalog": Require(method, "GET"); return Page(List(owner, "crab_workflows").OfType<JsonObject>(), q);
            case "crab/workflow/detail": Require(method, "GET"); return WorkflowDetail(owner, q);
            case "admin/workflows": Require(method, "GET", "POST", "DELETE"); return AdminWorkflows(method, owner, q, body);
            case "admin/workflows/status": Require(method, "POST"); return WorkflowStatus(owner, body);
            case "desktop/runtime/audit": Require(method, "GET", "POST"); return Audit(method, s, q, body);
            case "desktop/diagnostics/events": Require(method, "POST"); return DiagnosticCreate(s, body);
            case "admin/diagnostics/events": Require(method, "GET"); return DiagnosticList(s, q);
            case "assistant/message": Require(method, "POST"); return Assistant(s, body);
            case "shared-compute/provider": Require(method, "GET", "POST"); return method == "GET" ? Providers(s) : Enroll(s, body);
            case "shared-compute/provider/enroll": Require(method, "POST"); return Enroll(s, body);
            case "video-production/shot-sequence/prepare": Require(method, "POST"); return ShotSequence(s, body);
        }
        if (generic.TryGetValue(path, out var g)) return Generic(method, path, g.Family, g.IdKey, path.StartsWith("admin/", StringComparison.Ordinal) ? Field(s, "enterprise_code") : owner, s, q, body);
        throw new CloudException(404, "endpoint_not_found");
    }

    static JsonArray Array(IEnumerable<JsonObject> items) { var a = new JsonArray(); foreach (var i in items) a.Add(i.DeepClone()); return a; }

    // ---------------------------------------------------------------- session

    JsonObject Login(JsonObject body)
    {
        var enterprise = Field(body, "enterprise_code"); var username = Field(body, "username"); var password = Str(body["password"]);
        var user = SeedList("users").FirstOrDefault(u => Str(u["username"]) == username && Str(u["password"]) == password && (enterprise.Length == 0 || string.Equals(Str(u["enterprise_code"]), enterprise, StringComparison.OrdinalIgnoreCase)))
            ?? throw new CloudException(401, "invalid_credentials");
        var token = "sess_" + RandomHex(24);
        var session = new JsonObject
        {
            ["session_token"] = token, ["enterprise_code"] = Str(user["enterprise_code"]), ["user_id"] = Str(user["user_id"]), ["username"] = username,
            ["display_name"] = Str(user["display_name"]), ["machine_id"] = Field(body, "machine_id"), ["host_name"] = Field(body, "host_name"),
            ["expires_at"] = Expiry(), ["generation"] = 0, ["created_at"] = Now(),
        };
        Sessions[token] = session;
        return new JsonObject
        {
            ["session_token"] = token, ["enterprise_code"] = session["enterprise_code"]!.DeepClone(), ["user_id"] = session["user_id"]!.DeepClone(),
            ["username"] = username, ["display_name"] = session["display_name"]!.DeepClone(), ["expires_at"] = session["expires_at"]!.DeepClone(),
            ["ai_gateway"] = new JsonObject { ["available"] = true, ["managed_by"] = "crabcloud" },
        };
    }

    JsonObject CoreCredential(JsonObject s) => new() { ["token"] = Field(s, "core_token"), ["session_generation"] = Str(s["generation"]), ["expires_at"] = Field(s, "expires_at") };

    JsonObject Bind(JsonObject s, JsonObject body)
    {
        var instance = Need(body, "instance_code");
        s["instance_code"] = instance;
        s["generation"] = (s["generation"]?.GetValue<int>() ?? 0) + 1;
        s["core_token"] = "core_" + RandomHex(24);
        s["instance"] = new JsonObject
        {
            ["instance_code"] = instance, ["machine_id"] = Field(body, "machine_id"), ["host_name"] = Field(body, "host_name"), ["version"] = Field(body, "version"),
            ["capabilities"] = body["capabilities"]?.DeepClone() ?? new JsonArray(), ["metadata"] = body["metadata"]?.DeepClone() ?? new JsonObject(),
            ["enterprise_code"] = Field(s, "enterprise_code"), ["user_id"] = Field(s, "user_id"), ["bound_at"] = Now(),
        };
        return new JsonObject
        {
            ["instance"] = s["instance"]!.DeepClone(),
            ["core_credential"] = CoreCredential(s),
            ["mqtt"] = new JsonObject { ["command_topic"] = $"crabcloud/{Field(s, "enterprise_code")}/instances/{instance}/commands", ["client_id"] = instance },
        };
    }

    string BoundInstance(JsonObject s, string requested)
    {
        var bound = Instance(s);
        if (bound.Length == 0) throw new CloudException(409, "instance_not_bound");
        if (requested.Length > 0 && requested != bound) throw new CloudException(403, "instance_mismatch");
        return bound;
    }

    JsonObject Renew(JsonObject s, JsonObject body)
    {
        BoundInstance(s, Need(body, "instance_code"));
        s["expires_at"] = Expiry();
        return new JsonObject
        {
            ["session"] = new JsonObject { ["session_token"] = Field(s, "session_token"), ["expires_at"] = Field(s, "expires_at"), ["enterprise_code"] = Field(s, "enterprise_code"), ["user_id"] = Field(s, "user_id") },
            ["core_credential"] = CoreCredential(s),
        };
    }

    JsonObject Bootstrap(JsonObject s, Dictionary<string, string> q)
    {
        var instance = BoundInstance(s, Q(q, "instance_code"));
        var release = seed["release"] as JsonObject ?? new JsonObject();
        return new JsonObject
        {
            ["schema"] = "wincrabshell.bootstrap.v1",
            // Fixed: this stand-in never grants a licence, whatever its inputs.
            ["license"] = new JsonObject { ["status"] = "inactive", ["valid_from"] = null, ["valid_until"] = null, ["reason"] = "stand_in_grants_no_license" },
            ["session"] = new JsonObject { ["instance_code"] = instance, ["enterprise_code"] = Field(s, "enterprise_code"), ["user_id"] = Field(s, "user_id"), ["username"] = Field(s, "username"), ["expires_at"] = Field(s, "expires_at") },
            ["ai_gateway"] = new JsonObject { ["available"] = true, ["managed_by"] = "crabcloud" },
            ["version"] = new JsonObject
            {
                ["current_version"] = Str(release["current_version"]), ["release_notes"] = Str(release["release_notes"]),
                ["force_update"] = release["force_update"]?.GetValue<bool>() ?? false, ["artifacts"] = otaArtifacts.DeepClone(),
            },
        };
    }

    JsonObject ProxyKeys(string method, string owner, Dictionary<string, string> q, JsonObject body)
    {
        var keys = List(owner, "proxy_keys");
        if (method == "GET") return Page(keys.OfType<JsonObject>().Where(k => Matches(k, q)), q);
        var keyID = Need(body, "key_id"); Need(body, "public_key"); var instance = Need(body, "desktop_instance_code");
        var record = keys.OfType<JsonObject>().FirstOrDefault(k => Str(k["key_id"]) == keyID && Str(k["desktop_instance_code"]) == instance);
        if (record == null) keys.Add(record = new JsonObject { ["created_at"] = Now() });
        foreach (var p in body) record[p.Key] = p.Value?.DeepClone();
        // The stand-in has no relay to wait for, so a registered key counts as applied at once.
        record["applied"] = true; record["applied_at"] = Now();
        return Clone(record);
    }

    // ---------------------------------------------------------------- applications

    JsonObject? SeedApp(string id) => SeedList("applications").FirstOrDefault(a => Str(a["manifest"]?["application_id"]) == id);

    (List<string> Files, string Dir) UiFiles(JsonObject app)
    {
        var dir = Path.Combine(dataDir, Str(app["ui"]?["dir"]));
        var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/')).OrderBy(f => f, StringComparer.Ordinal).ToList();
        return (files, dir);
    }

    JsonObject Manifest(JsonObject app)
    {
        var manifest = Clone(app["manifest"]);
        if (app["ui"] is not JsonObject ui) return manifest;
        var (files, dir) = UiFiles(app);
        var list = new JsonArray(); var hashes = new JsonObject();
        foreach (var f in files) { list.Add(f); hashes[f] = Sha256(File.ReadAllBytes(Path.Combine(dir, f))); }
        manifest["entry"] = new JsonObject
        {
            ["asset_bundle"] = new JsonObject
            {
                ["schema"] = "wincrabshell.application_ui_bundle.v1", ["bundle_version"] = Str(ui["bundle_version"]), ["files"] = list,
                ["document"] = Str(ui["document"]), ["scripts"] = ui["scripts"]?.DeepClone() ?? new JsonArray(), ["styles"] = ui["styles"]?.DeepClone() ?? new JsonArray(),
                ["extensions"] = ui["extensions"]?.DeepClone() ?? new JsonArray(), ["sha256"] = hashes,
            },
        };
        return manifest;
    }

    JsonObject Catalog(JsonObject s, Dictionary<string, string> q)
    {
        var instance = BoundInstance(s, Q(q, "instance_code"));
        var installations = new JsonArray(); var authorizations = new JsonObject(); var items = new JsonArray();
        foreach (var inst in List(UserOwner(s), "installations").OfType<JsonObject>())
        {
            var id = Str(inst["application_id"]); var version = Str(inst["application_version"]); var enabled = inst["enabled"]?.GetValue<bool>() == true;
            installations.Add(new JsonObject { ["application_id"] = id, ["application_version"] = version, ["enabled"] = enabled, ["enterprise_code"] = Field(s, "enterprise_code"), ["instance_code"] = instance, ["installed_at"] = Str(inst["installed_at"]) });
            if (enabled) authorizations[id + "@" + version] = true;
        }
        foreach (var app in SeedList("applications")) items.Add(new JsonObject { ["manifest"] = Manifest(app) });
        return new JsonObject { ["installations"] = installations, ["authorizations"] = authorizations, ["items"] = items };
    }

    // The seed app's manifest, provided the current user has it installed and enabled.
    JsonObject InstalledApp(JsonObject s, string id)
    {
        var app = SeedApp(id) ?? throw new CloudException(404, "application_not_found");
        var inst = Find(List(UserOwner(s), "installations"), "application_id", id);
        if (inst?["enabled"]?.GetValue<bool>() != true) throw new CloudException(403, "application_not_installed");
        return app;
    }

    JsonObject UiAssets(JsonObject s, Dictionary<string, string> q)
    {
        BoundInstance(s, Q(q, "instance_code"));
        var app = InstalledApp(s, Q(q, "application_id"));
        var manifest = Manifest(app);
        if (Q(q, "application_version") != Str(manifest["version"])) throw new CloudException(409, "application_version_mismatch");
        var bundle = manifest["entry"]?["asset_bundle"] as JsonObject ?? throw new CloudException(404, "application_ui_not_declared");
        if (Q(q, "bundle_version") != Str(bundle["bundle_version"])) throw new CloudException(409, "bundle_version_mismatch");
        var (files, dir) = UiFiles(app);
        var delivered = new JsonArray();
        foreach (var f in files) delivered.Add(new JsonObject { ["path"] = f, ["content_base64"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, f))) });
        return new JsonObject { ["schema"] = "wincrabshell.application_ui_delivery.v1", ["application_id"] = Str(manifest["application_id"]), ["application_version"] = Str(manifest["version"]), ["bundle"] = bundle.DeepClone(), ["files"] = delivered };
    }

    JsonObject Install(string method, JsonObject s, Dictionary<string, string> q, JsonObject body)
    {
        var list = List(UserOwner(s), "installations");
        if (method == "GET") return Page(list.OfType<JsonObject>().Where(i => Matches(i, q)), q);
        var id = method == "DELETE" ? Q(q, "application_id") : Need(body, "application_id");
        var app = SeedApp(id) ?? throw new CloudException(404, "application_not_found");
        var existing = Find(list, "application_id", id);
        if (method == "DELETE")
        {
            if (existing == null) throw new CloudException(404, "application_not_installed");
            list.Remove(existing);
            return new JsonObject { ["application_id"] = id, ["uninstalled"] = true };
        }
        var version = Field(body, "application_version") is { Length: > 0 } v ? v : Str(app["manifest"]?["version"]);
        if (version != Str(app["manifest"]?["version"])) throw new CloudException(404, "application_version_not_found");
        if (existing == null) list.Add(existing = new JsonObject { ["application_id"] = id, ["installed_at"] = Now() });
        existing["application_version"] = version; existing["enabled"] = true;
        return new JsonObject { ["application_id"] = id, ["application_version"] = version, ["enabled"] = true, ["instance_code"] = Instance(s), ["installed_at"] = Str(existing["installed_at"]) };
    }

    JsonObject Launch(JsonObject s, JsonObject body)
    {
        BoundInstance(s, Need(body, "desktop_instance_code"));
        var appID = Need(body, "application_id"); var workflow = Need(body, "workflow_id"); Need(body, "request_id"); var submission = Need(body, "submission_id");
        var app = InstalledApp(s, appID);
        var refs = (app["manifest"]?["workflow_refs"] as JsonArray)?.OfType<JsonObject>().Select(r => Str(r["code"])) ?? Enumerable.Empty<string>();
        if (!refs.Contains(workflow) && Find(List(UserOwner(s), "crab_workflows"), "workflow_id", workflow) == null) throw new CloudException(404, "workflow_not_found");
        var args = Clone(body); args.Remove("schema");
        return Prepare(s, "launch:" + submission, workflow, args);
    }

    JsonObject Compile(JsonObject s, JsonObject body)
    {
        if (Field(body, "schema") != "wincrabshell.application_launch_compile_request.v1") throw new CloudException(400, "compile_request_schema_invalid");
        BoundInstance(s, Need(body, "desktop_instance_code"));
        var appID = Need(body, "application_id"); var workflow = Need(body, "workflow_id");
        var manifest = InstalledApp(s, appID)["manifest"] as JsonObject ?? new JsonObject();
        var compiler = manifest["launch_compiler"] as JsonObject ?? throw new CloudException(409, "application_launch_compiler_absent");
        if ((manifest["workflow_refs"] as JsonArray)?.OfType<JsonObject>().Any(r => Str(r["code"]) == workflow) != true) throw new CloudException(409, "application_launch_workflow_not_declared");
        return new JsonObject
        {
            ["schema"] = "wincrabshell.application_launch_compilation.v1",
            ["application_id"] = appID, ["workflow_id"] = workflow, ["request_id"] = Need(body, "request_id"), ["submission_id"] = Need(body, "submission_id"),
            ["compiler"] = compiler.DeepClone(),
            ["prepare_arguments"] = new JsonObject
            {
                ["compiler_code"] = Str(compiler["code"]), ["compiler_version"] = Str(compiler["version"]), ["application_ref"] = appID + "@" + Str(manifest["version"]),
                ["request_id"] = Field(body, "request_id"), ["submission_id"] = Field(body, "submission_id"), ["draft"] = body["draft"]?.DeepClone() ?? new JsonObject(),
            },
        };
    }

    JsonObject WorkflowPrepare(JsonObject s, JsonObject body)
    {
        BoundInstance(s, Need(body, "desktop_instance_code"));
        var workflow = Need(body, "workflow_id"); var requestID = Need(body, "prepare_request_id");
        if (Find(List(UserOwner(s), "crab_workflows"), "workflow_id", workflow) == null && !SeedList("applications").Any(a => (a["manifest"]?["workflow_refs"] as JsonArray)?.OfType<JsonObject>().Any(r => Str(r["code"]) == workflow) == true))
            throw new CloudException(404, "workflow_not_found");
        return Prepare(s, "prepare:" + requestID, workflow, Clone(body));
    }

    // One prepare per idempotency key, so a retried launch or prepare gets the same prepare id and credential.
    JsonObject Prepare(JsonObject s, string key, string workflow, JsonObject arguments)
    {
        var list = List(UserOwner(s), "prepares");
        var record = Find(list, "idempotency_key", key);
        if (record == null)
        {
            list.Add(record = new JsonObject
            {
                ["prepare_id"] = "prep_" + RandomHex(8), ["start_credential"] = "start_" + RandomHex(24), ["idempotency_key"] = key, ["workflow_id"] = workflow,
                ["application_id"] = Field(arguments, "application_id"), ["desktop_instance_code"] = Instance(s), ["enterprise_code"] = Field(s, "enterprise_code"), ["user_id"] = Field(s, "user_id"),
                ["session_generation"] = Str(s["generation"]), ["arguments"] = arguments, ["created_at"] = Now(), ["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(30).ToString("O"),
            });
        }
        return new JsonObject { ["prepare_id"] = Str(record["prepare_id"]), ["start_credential"] = Str(record["start_credential"]), ["workflow_id"] = workflow, ["expires_at"] = Str(record["expires_at"]) };
    }

    JsonObject PrepareLookup(string owner, Dictionary<string, string> q) =>
        Clone(Find(List(owner, "prepares"), "prepare_id", Q(q, "prepare_id")) ?? throw new CloudException(404, "prepare_not_found"));

    JsonObject InvokeAction(JsonObject s, JsonObject body)
    {
        if (Field(body, "schema") != "wincrabshell.application_action_request.v1") throw new CloudException(400, "action_request_schema_invalid");
        BoundInstance(s, Need(body, "desktop_instance_code"));
        var appID = Need(body, "application_id"); var requestID = Need(body, "request_id"); var operation = Need(body, "operation");
        if (body["arguments"] is not JsonObject arguments) throw new CloudException(400, "arguments_required");
        var app = SeedApp(appID) ?? throw new CloudException(404, "application_not_found");
        var result = new JsonObject { ["schema"] = "wincrabshell.application_action_result.v1", ["application_id"] = appID, ["request_id"] = requestID, ["operation"] = operation };
        var declared = app["manifest"]?["operations"]?[operation] as JsonObject;
        result["operation_version"] = declared != null ? Str(declared["version"]) : Str(app["manifest"]?["version"]);
        var installed = Find(List(UserOwner(s), "installations"), "application_id", appID)?["enabled"]?.GetValue<bool>() == true;
        if (!installed) result["failure_code"] = "application_not_installed";
        else if (declared == null) result["failure_code"] = "application_operation_unsupported";
        else
        {
            var record = new JsonObject { ["record_id"] = "act_" + RandomHex(8), ["operation"] = operation, ["arguments"] = arguments.DeepClone(), ["recorded_at"] = Now() };
            List(UserOwner(s), "application_actions").Add(record.DeepClone());
            result["result"] = record;
        }
        return result;
    }

    // ---------------------------------------------------------------- artifacts

    async Task<JsonNode> ImportAsync(JsonObject s, Dictionary<string, string> q, HttpListenerRequest req)
    {
        var name = new string(Path.GetFileName(Q(q, "filename")).Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray()).Trim('.');
        if (name.Length == 0) throw new CloudException(400, "filename_required");
        var owner = UserOwner(s); var opKey = Q(q, "operation_key");
        var artifacts = state["artifacts"]!.AsObject();
        lock (gate)
        {
            var same = opKey.Length == 0 ? null : artifacts.Select(p => p.Value as JsonObject).FirstOrDefault(a => a != null && Str(a["owner"]) == owner && Str(a["operation_key"]) == opKey);
            if (same != null) { req.InputStream.CopyTo(Stream.Null); return Public(same); }
        }
        var id = "a" + RandomHex(12);
        var dir = Path.Combine(dataDir, "artifacts", id); Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, name);
        using (var output = File.Create(file)) await req.InputStream.CopyToAsync(output);
        var bytes = File.ReadAllBytes(file);
        if (req.ContentLength64 >= 0 && bytes.LongLength != req.ContentLength64) { Directory.Delete(dir, true); throw new CloudException(400, "content_length_mismatch"); }
        var record = new JsonObject
        {
            ["artifact_ref"] = $"artifact://cloud/{id}/{name}", ["artifact_id"] = id, ["filename"] = name, ["content_type"] = req.ContentType ?? "application/octet-stream",
            ["bytes"] = bytes.LongLength, ["sha256"] = Sha256(bytes), ["operation_key"] = opKey, ["owner"] = owner, ["created_at"] = Now(),
        };
        lock (gate) { artifacts[id] = record; Save(); }
        return Public(record);
    }

    static JsonObject Public(JsonObject artifact) { var o = Clone(artifact); o.Remove("owner"); return o; }

    string Download(JsonObject s, Dictionary<string, string> q)
    {
        var reference = Q(q, "ref");
        if (!reference.StartsWith("artifact://cloud/", StringComparison.Ordinal)) throw new CloudException(400, "artifact_ref_invalid");
        var id = reference.Substring(17).Split('/')[0];
        lock (gate)
        {
            var record = state["artifacts"]![id] as JsonObject;
            if (record == null || Str(record["owner"]) != UserOwner(s) || Str(record["artifact_ref"]) != reference) throw new CloudException(404, "artifact_not_found");
            return Path.Combine(dataDir, "artifacts", id, Str(record["filename"]));
        }
    }

    // ---------------------------------------------------------------- skills and workflows

    JsonObject Availability(string owner)
    {
        var states = new JsonObject();
        foreach (var skill in List(owner, "skills").OfType<JsonObject>())
        {
            var available = skill["available"]?.GetValue<bool>() ?? true;
            states[Str(skill["skill_code"])] = new JsonObject { ["status"] = available ? "available" : "unavailable", ["reason"] = available ? "" : "skill_not_offered_to_enterprise", ["scope"] = Str(skill["execution_scope"]) };
        }
        return new JsonObject { ["states"] = states, ["generated_at"] = Now() };
    }

    JsonObject SkillMutation(JsonObject s, JsonObject body, bool acquire)
    {
        if (!string.Equals(Need(body, "enterprise_code"), Field(s, "enterprise_code"), StringComparison.OrdinalIgnoreCase)) throw new CloudException(403, "enterprise_mismatch");
        var skill = Find(List(UserOwner(s), "skills"), "skill_code", Need(body, "skill_code")) ?? throw new CloudException(404, "skill_not_found");
        if (acquire)
        {
            var action = Need(body, "action");
            if (action == "install") { if (skill["available"]?.GetValue<bool>() == false) throw new CloudException(409, "skill_unavailable"); skill["installed"] = true; }
            else if (action == "uninstall") { skill["installed"] = false; skill["execute_enabled"] = false; }
            else throw new CloudException(400, "action_invalid");
        }
        else
        {
            if (body["execute_enabled"] is not JsonValue flag || !flag.TryGetValue<bool>(out var enabled)) throw new CloudException(400, "execute_enabled_required");
            if (skill["installed"]?.GetValue<bool>() != true) throw new CloudException(409, "skill_not_installed");
            skill["execute_enabled"] = enabled;
        }
        skill["updated_at"] = Now();
        return Clone(skill);
    }

    JsonObject WorkflowDetail(string owner, Dictionary<string, string> q)
    {
        var keys = new[] { "workflow_id", "job_id", "workflow_name" }.Where(k => Q(q, k).Length > 0).ToArray();
        if (keys.Length == 0) throw new CloudException(400, "workflow_id_required");
        return Clone(List(owner, "crab_workflows").OfType<JsonObject>().FirstOrDefault(w => keys.All(k => Str(w[k]) == Q(q, k))) ?? throw new CloudException(404, "workflow_not_found"));
    }

    JsonObject AdminWorkflows(string method, string owner, Dictionary<string, string> q, JsonObject body)
    {
        var list = List(owner, "crab_workflows");
        if (method == "GET") return Page(list.OfType<JsonObject>().Where(w => Matches(w, q, "user_id")), q);
        if (method == "DELETE")
        {
            var id = Q(q, "workflow_id");
            var existing = Find(list, "workflow_id", id) ?? throw new CloudException(404, "workflow_not_found");
            list.Remove(existing);
            return new JsonObject { ["workflow_id"] = id, ["deleted"] = true };
        }
        var record = Find(list, "workflow_id", Need(body, "workflow_id"));
        if (record == null) list.Add(record = new JsonObject { ["created_at"] = Now() });
        foreach (var p in body) record[p.Key] = p.Value?.DeepClone();
        record["updated_at"] = Now();
        return Clone(record);
    }

    JsonObject WorkflowStatus(string owner, JsonObject body)
    {
        var record = Find(List(owner, "crab_workflows"), "workflow_id", Need(body, "workflow_id")) ?? throw new CloudException(404, "workflow_not_found");
        record["status"] = Need(body, "status"); record["updated_at"] = Now();
        return Clone(record);
    }

    // ---------------------------------------------------------------- audit, diagnostics, assistant, shared compute, video

    JsonObject Audit(string method, JsonObject s, Dictionary<string, string> q, JsonObject body)
    {
        var list = List(UserOwner(s), "audit");
        if (method == "GET") return Page(list.OfType<JsonObject>().Reverse().Where(a => Matches(a, q)), q);
        var record = Clone(body);
        record["audit_id"] = "aud_" + RandomHex(8); record["enterprise_code"] = Field(s, "enterprise_code"); record["user_id"] = Field(s, "user_id"); record["received_at"] = Now();
        list.Add(record.DeepClone());
        return record;
    }

    JsonObject DiagnosticCreate(JsonObject s, JsonObject body)
    {
        Need(body, "event_code");
        var record = Clone(body);
        record["event_id"] = "evt_" + RandomHex(8); record["enterprise_code"] = Field(s, "enterprise_code"); record["user_id"] = Field(s, "user_id"); record["received_at"] = Now();
        List(Field(s, "enterprise_code"), "diagnostics").Add(record.DeepClone());
        return record;
    }

    JsonObject DiagnosticList(JsonObject s, Dictionary<string, string> q)
    {
        if (!string.IsNullOrEmpty(Q(q, "enterprise_code")) && !string.Equals(Q(q, "enterprise_code"), Field(s, "enterprise_code"), StringComparison.OrdinalIgnoreCase)) throw new CloudException(403, "enterprise_mismatch");
        var matched = List(Field(s, "enterprise_code"), "diagnostics").OfType<JsonObject>().Reverse().Where(e => Matches(e, q)).ToList();
        var page = Page(matched, q);
        var bySeverity = new JsonObject(); var byCategory = new JsonObject();
        foreach (var g in matched.GroupBy(e => Field(e, "severity"))) bySeverity[g.Key] = g.Count();
        foreach (var g in matched.GroupBy(e => Field(e, "category"))) byCategory[g.Key] = g.Count();
        page["summary"] = new JsonObject { ["by_severity"] = bySeverity, ["by_category"] = byCategory };
        return page;
    }

    JsonObject Assistant(JsonObject s, JsonObject body)
    {
        var content = Need(body, "content");
        var conversation = Field(body, "session") is { Length: > 0 } c ? c : Field(body, "request_id");
        var list = List(UserOwner(s), "assistant_messages");
        list.Add(new JsonObject { ["session"] = conversation, ["request_id"] = Field(body, "request_id"), ["role"] = "user", ["content"] = content, ["created_at"] = Now() });
        var turn = list.OfType<JsonObject>().Count(m => Str(m["session"]) == conversation && Str(m["role"]) == "user");
        var reply = new JsonObject
        {
            ["request_id"] = Field(body, "request_id"), ["session"] = conversation, ["message_id"] = "msg_" + RandomHex(8), ["role"] = "assistant", ["type"] = "text",
            ["content"] = $"[CrabCloud stand-in] turn {turn}: received {content.Length} characters: {content}", ["created_at"] = Now(),
        };
        list.Add(reply.DeepClone());
        return reply;
    }

    JsonObject Providers(JsonObject s)
    {
        var nodes = new JsonArray();
        foreach (var p in List(Field(s, "enterprise_code"), "providers").OfType<JsonObject>()) nodes.Add(new JsonObject { ["advertisement"] = p.DeepClone() });
        return new JsonObject { ["nodes"] = nodes, ["total"] = nodes.Count };
    }

    JsonObject Enroll(JsonObject s, JsonObject body)
    {
        var instance = Need(body, "instance_code");
        if (body["policy"] is not JsonObject policy) throw new CloudException(400, "shared_compute_policy_required");
        var list = List(Field(s, "enterprise_code"), "providers");
        var record = Find(list, "instance_code", instance);
        if (record == null) list.Add(record = new JsonObject { ["instance_code"] = instance, ["enrolled_at"] = Now() });
        record["policy"] = policy.DeepClone(); record["user_id"] = Field(s, "user_id"); record["status"] = "enrolled"; record["updated_at"] = Now();
        return new JsonObject { ["instance_code"] = instance, ["status"] = "enrolled", ["advertisement"] = record.DeepClone() };
    }

    JsonObject ShotSequence(JsonObject s, JsonObject body)
    {
        // A shot sequence is prepared only from a manifest this user planned (manifests/plan) and approved (manifests/approve).
        var manifest = Find(List(UserOwner(s), "manifest"), "manifest_id", Need(body, "manifest_id")) ?? throw new CloudException(404, "manifest_not_found");
        if (Str(manifest["status"]) != "approved") throw new CloudException(409, "manifest_not_approved");
        var id = "seq_" + RandomHex(8);
        var bootstrap = new JsonObject { ["sequence_id"] = id, ["enterprise_code"] = Field(s, "enterprise_code"), ["user_id"] = Field(s, "user_id"), ["desktop_instance_code"] = Instance(s), ["manifest"] = Clone(manifest), ["request"] = body.DeepClone(), ["prepared_at"] = Now() };
        List(UserOwner(s), "shot_sequences").Add(bootstrap.DeepClone());
        return new JsonObject { ["sequence_id"] = id, ["bootstrap"] = bootstrap };
    }

    // Store what is POSTed/PUT, answer GET from it (list, or one item by id), DELETE removes.
    JsonObject Generic(string method, string path, string family, string idKey, string owner, JsonObject s, Dictionary<string, string> q, JsonObject body)
    {
        var list = List(owner, family);
        var id = Q(q, idKey) is { Length: > 0 } qi ? qi : Q(q, "id");
        JsonObject? ById(string value) => value.Length == 0 ? null : list.OfType<JsonObject>().FirstOrDefault(o => Str(o[idKey]) == value || Str(o["id"]) == value);
        if (method == "GET")
        {
            if (id.Length > 0) return Clone(ById(id) ?? throw new CloudException(404, family + "_not_found"));
            if (path.EndsWith("/detail", StringComparison.Ordinal)) throw new CloudException(400, idKey + "_required");
            return Page(list.OfType<JsonObject>().Where(o => Matches(o, q)), q);
        }
        if (method == "DELETE")
        {
            var existing = ById(id) ?? throw new CloudException(404, family + "_not_found");
            list.Remove(existing);
            return new JsonObject { [idKey] = id, ["deleted"] = true };
        }
        if (method is not ("POST" or "PUT")) throw new CloudException(405, "method_not_allowed");
        var record = ById(Field(body, idKey) is { Length: > 0 } bi ? bi : Field(body, "id"));
        if (record == null)
        {
            var newID = Field(body, idKey) is { Length: > 0 } given ? given : family + "_" + RandomHex(6);
            list.Add(record = new JsonObject { ["id"] = newID, [idKey] = newID, ["created_at"] = Now(), ["created_by"] = Field(s, "user_id") });
        }
        foreach (var p in body) if (p.Key != "id" && p.Key != idKey) record[p.Key] = p.Value?.DeepClone();
        var verb = path.Substring(path.LastIndexOf('/') + 1);
        record["last_action"] = verb; record["updated_at"] = Now();
        if (VerbStatus.TryGetValue(verb, out var status)) record["status"] = status;
        return Clone(record);
    }

    // ---------------------------------------------------------------- OTA over HTTPS

    void BuildOtaArtifacts()
    {
        var release = seed["release"] as JsonObject ?? new JsonObject();
        var otaDir = Path.Combine(dataDir, "ota"); Directory.CreateDirectory(otaDir);
        otaArtifacts = new JsonArray();
        foreach (var code in new[] { "web_shell", "desktop_components" })
        {
            if (release[code] is not JsonObject spec) continue;
            var version = Str(spec["bundle_version"]) is { Length: > 0 } v ? v : Str(release["current_version"]);
            var source = Path.Combine(dataDir, Str(spec["dir"]));
            var zip = Path.Combine(otaDir, $"{code.Replace('_', '-')}-{version}.zip");
            // Fixed entry order and timestamps keep the zip, and so its sha256, the same for the same files.
            using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var entry = archive.CreateEntry(file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'));
                    entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    using var stream = entry.Open(); var bytes = File.ReadAllBytes(file); stream.Write(bytes, 0, bytes.Length);
                }
            var data = File.ReadAllBytes(zip);
            otaArtifacts.Add(new JsonObject
            {
                ["code"] = code, ["url"] = $"https://{httpsAddr}/ota/{Path.GetFileName(zip)}", ["sha256"] = Sha256(data), ["bytes"] = data.LongLength,
                ["bundle_version"] = version, ["version"] = version,
            });
        }
    }

    async Task TlsLoopAsync()
    {
        while (tls != null)
        {
            TcpClient client;
            try { client = await tls.AcceptTcpClientAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => ServeTlsAsync(client));
        }
    }

    async Task ServeTlsAsync(TcpClient client)
    {
        using (client)
        using (var ssl = new SslStream(client.GetStream(), false))
        {
            try
            {
                await ssl.AuthenticateAsServerAsync(cert!, false, SslProtocols.Tls12, false);
                var head = new StringBuilder(); var one = new byte[1];
                while (head.Length < 16384 && !head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await ssl.ReadAsync(one, 0, 1) == 1) head.Append((char)one[0]);
                var parts = head.ToString().Split(' ');
                var name = parts.Length > 1 && parts[1].StartsWith("/ota/", StringComparison.Ordinal) ? Uri.UnescapeDataString(parts[1].Substring(5)) : "";
                var file = Path.Combine(dataDir, "ota", Path.GetFileName(name));
                var known = name.Length > 0 && otaArtifacts.OfType<JsonObject>().Any(a => Str(a["url"]).EndsWith("/ota/" + name, StringComparison.Ordinal)) && File.Exists(file);
                var body = known && parts[0] is "GET" or "HEAD" ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("{\"code\":404,\"msg\":\"artifact_not_found\"}");
                var header = $"HTTP/1.1 {(known ? "200 OK" : "404 Not Found")}\r\nContent-Type: {(known ? "application/zip" : "application/json")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                var headerBytes = Encoding.ASCII.GetBytes(header);
                await ssl.WriteAsync(headerBytes, 0, headerBytes.Length);
                if (parts[0] != "HEAD") await ssl.WriteAsync(body, 0, body.Length);
                await ssl.FlushAsync();
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or ObjectDisposedException) { }
        }
    }
}
