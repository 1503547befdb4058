/*
 * Builds a full shell environment for one test: a cloud server and, if asked, a core server run
 * in-process on loopback ports from FreePort, and the shell's runtime server is pointed at them
 * through command-line options. HttpListener relays sit between the shell and the cloud, and
 * optionally the core. Each relay loop hands every request to RelayAsync, which answers it from
 * the Answer hook or forwards it with the shared Http client, letting CloudAnswer rewrite cloud
 * JSON on the way back. Tests call StartAsync, then LoginAsync, then GetAsync, PostAsync or
 * SendAsync against the runtime URL, and dispose the host to stop everything.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using CrabCloud;
using CrabCore;
using PritaTro.CrabShellWin;

namespace PritaTro.CrabShellWin.Tests;

/// <summary>
/// The shell's server joined as ShellHostForm joins it (a CoreProcessManager handing it the core
/// operations), with the cloud and core stand-ins started in-process on free loopback ports.
/// The cloud is reached through a relay of the test's own, so a test can give its own cloud
/// answers (CloudAnswer edits the reply envelope of a path). With licensed, the relay's bootstrap
/// carries an active licence, which the stand-in itself never grants. With relayCore, the core's
/// HTTP API is reached through a relay too. Answer can answer a path on either relay in the
/// upstream's place; a null body sends the headers and drops the connection inside the body.
/// </summary>
internal sealed class ShellHost : IDisposable
{
    public readonly string Root;
    public readonly ShellHostOptions Options;
    public readonly CloudServer Cloud;
    public readonly CoreServer? Core;
    public readonly EmbeddedShellRuntimeServer Server;
    public readonly CoreProcessManager CoreProcess;
    /// <summary>
    /// Shared by the tests and by both relays. The proxy is off so loopback calls go straight to
    /// the in-process servers, and each call, relayed ones included, has 60 seconds.
    /// </summary>
    public readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(60) };
    private readonly HttpListener relay;
    private readonly HttpListener? coreRelay;
    private readonly string cloudDir;
    /// <summary>
    /// Read on every relayed cloud reply, so a test may replace it after start; to keep the licence
    /// that licensed installs, wrap the earlier delegate instead of overwriting it.
    /// </summary>
    public Action<string, JsonObject>? CloudAnswer;
    /// <summary>
    /// Called with the request's absolute path on both relays before forwarding; null lets the
    /// request through, and a value answers it here.
    /// </summary>
    public Func<string, (int Status, string? Body)?>? Answer;

    private ShellHost(string root, bool withCore, bool licensed, bool relayCore, string[] extraArgs)
    {
        Root = root;
        Directory.CreateDirectory(root);
        cloudDir = Path.Combine(root, "cloud");
        // The shell is never given this address, only the relay's below.
        Cloud = new CloudServer("127.0.0.1:" + FreePort(), cloudDir);
        Cloud.Start();
        var cloudUrl = "http://127.0.0.1:" + FreePort();
        relay = new HttpListener();
        relay.Prefixes.Add(cloudUrl + "/");
        relay.Start();
        // Not awaited: the loop runs until Dispose closes the listener.
        _ = Task.Run(() => RelayLoopAsync(relay, Cloud.BaseUrl));
        // Only the bootstrap path is touched, and only when its data is a JSON object.
        if (licensed) CloudAnswer = (path, envelope) => { if (path == "/api/v1/shell/bootstrap" && envelope["data"] is JsonObject data) data["license"] = new JsonObject { ["status"] = "active" }; };
        var runtimePort = FreePort();
        var coreAddr = "127.0.0.1:" + FreePort();
        var socketAddr = "127.0.0.1:" + FreePort();
        var coreUrl = "http://" + coreAddr;
        // Without relayCore the shell talks to coreAddr directly; with it, coreUrl becomes the
        // relay's URL while the core still listens on coreAddr.
        if (relayCore)
        {
            coreRelay = new HttpListener();
            coreUrl = "http://127.0.0.1:" + FreePort();
            coreRelay.Prefixes.Add(coreUrl + "/");
            coreRelay.Start();
            _ = Task.Run(() => RelayLoopAsync(coreRelay, "http://" + coreAddr));
        }
        // extraArgs are appended after the fixed flags.
        Options = ShellHostOptions.Parse([
            "--url", "http://127.0.0.1:" + runtimePort + "/web/",
            "--cloud-url", cloudUrl,
            "--core-url", coreUrl,
            "--core-socket-addr", socketAddr,
            "--runtime-state-dir", Path.Combine(root, "state"),
            "--no-managed-core",
            .. extraArgs]);
        if (withCore)
        {
            // Built after Options because it needs the runtime address and core runtime directory
            // that the parsed options supply.
            Core = new CoreServer(coreAddr, socketAddr, Options.RuntimeAddr, Options.CoreRuntimeDir);
            Core.Start();
        }
        CoreProcess = new CoreProcessManager(Options);
        Server = new EmbeddedShellRuntimeServer(Options, CoreProcess.EnsureRunningAsync, CoreProcess.ConfigureCloudIdentityAsync, CoreProcess.RestartAdapterAsync);
    }

    public string Url => "http://" + Options.RuntimeAddr;

    public static async Task<ShellHost> StartAsync(bool withCore = true, bool licensed = false, string? root = null, bool relayCore = false, params string[] extraArgs)
    {
        // Without a root, each host gets a new directory of its own under the temp path; passing
        // root lets a test choose the location.
        var host = new ShellHost(root ?? Path.Combine(Path.GetTempPath(), "crabshell-tests", Guid.NewGuid().ToString("N")), withCore, licensed, relayCore, extraArgs);
        await host.Server.StartAsync(CancellationToken.None);
        return host;
    }

    /// <summary>Signs in with a seed user and waits until the login runtime has finished.</summary>
    public async Task<JsonObject> LoginAsync(string enterprise = "demo", string username = "alice", string password = "alice-pass")
    {
        var (status, body) = await PostAsync("/api/login", new JsonObject { ["enterprise_code"] = enterprise, ["username"] = username, ["password"] = password });
        Assert.True(status == 200, body.ToJsonString());
        // The session is polled until restore_status is ready or failed; both outcomes end the
        // wait and the session is returned for the test to inspect.
        return await WaitSessionAsync(session => session["restore_status"]?.GetValue<string>() is "ready" or "failed");
    }

    public async Task<JsonObject> WaitSessionAsync(Func<JsonObject, bool> done, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var session = (await GetAsync("/api/session")).Body["data"]!.AsObject();
            // On timeout the last session is returned even when done is false, so callers must
            // check it themselves.
            if (done(session) || DateTime.UtcNow > deadline) return session;
            await Task.Delay(100);
        }
    }

    public Task<(int Status, JsonObject Body)> GetAsync(string path) => SendAsync(new HttpRequestMessage(HttpMethod.Get, Url + path));

    public Task<(int Status, JsonObject Body)> PostAsync(string path, JsonNode? body = null, string method = "POST")
        => SendAsync(new HttpRequestMessage(new HttpMethod(method), Url + path) { Content = new StringContent((body ?? new JsonObject()).ToJsonString(), Encoding.UTF8, "application/json") });

    public async Task<(int Status, JsonObject Body)> SendAsync(HttpRequestMessage request)
    {
        using (request)
        using (var response = await Http.SendAsync(request))
        {
            var text = await response.Content.ReadAsStringAsync();
            // An empty body reads as {}, and a reply that parses to something other than an
            // object, such as an array, is wrapped as { raw: text }.
            return ((int)response.StatusCode, JsonNode.Parse(text.Length == 0 ? "{}" : text) as JsonObject ?? new JsonObject { ["raw"] = text });
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the server given
        // the number can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task RelayLoopAsync(HttpListener listener, string target)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, which is how this loop ends.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => RelayAsync(context, target));
        }
    }

    private async Task RelayAsync(HttpListenerContext context, string target)
    {
        if (Answer?.Invoke(context.Request.Url!.AbsolutePath) is { } own)
        {
            if (own.Body is not null) await WriteAsync(context, own.Status, "text/html", Encoding.UTF8.GetBytes(own.Body));
            else
            {
                // A length of 2 is declared but only 1 byte is written before Abort, so the client
                // sees the connection drop partway through the body.
                context.Response.ContentLength64 = 2;
                await context.Response.OutputStream.WriteAsync(new byte[1], 0, 1);
                context.Response.Abort();
            }
            return;
        }
        using var forward = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), target + context.Request.Url!.PathAndQuery);
        var input = new MemoryStream();
        // The body is read in full to be sent on as bytes; GET and HEAD are forwarded without
        // content.
        await context.Request.InputStream.CopyToAsync(input);
        if (context.Request.HttpMethod is not ("GET" or "HEAD"))
        {
            forward.Content = new ByteArrayContent(input.ToArray());
            if (context.Request.ContentType is { } type) forward.Content.Headers.TryAddWithoutValidation("Content-Type", type);
        }
        // Only these two headers are copied; all other request headers are left behind.
        foreach (var name in new[] { "Authorization", "X-Crab-Token" })
            if (context.Request.Headers[name] is { } value) forward.Headers.TryAddWithoutValidation(name, value);
        using var response = await Http.SendAsync(forward);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The envelope is edited only on the cloud relay, only for JSON content types and only
        // when the body parses as an object; anything else passes through unchanged.
        if (target == Cloud.BaseUrl && CloudAnswer is { } answer && (response.Content.Headers.ContentType?.MediaType ?? "").Contains("json") && JsonNode.Parse(bytes) is JsonObject envelope)
        {
            answer(context.Request.Url.AbsolutePath, envelope);
            // Re-serialized after the edit, so the length WriteAsync sends matches the new body.
            bytes = Encoding.UTF8.GetBytes(envelope.ToJsonString());
        }
        await WriteAsync(context, (int)response.StatusCode, response.Content.Headers.ContentType?.ToString(), bytes);
    }

    private static async Task WriteAsync(HttpListenerContext context, int status, string? contentType, byte[] bytes)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    public void Dispose()
    {
        // The shell server stops first, before the core and cloud it calls; closing the relays
        // ends their loops.
        Server.Dispose();
        CoreProcess.Dispose();
        Core?.Dispose();
        relay.Close();
        coreRelay?.Close();
        Cloud.Dispose();
        Http.Dispose();
    }
}
