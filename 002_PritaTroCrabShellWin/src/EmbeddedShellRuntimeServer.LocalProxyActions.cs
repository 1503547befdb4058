/*
 * Runs local proxy actions and downloads cloud artifacts to disk. The action argument is
 * normalized first, and key-preparation actions are handed straight back. Every other action needs
 * a bound desktop instance. Beyond check and stop, it also needs explicit side-effect
 * authorization, a stored key pair (created through a dispatched prepare_key run if absent) and a
 * cloud grant for that key, which is polled until applied. The download method streams an artifact
 * into a uniquely named file under the runtime downloads directory. Both methods take the session
 * token from session state.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    private sealed class HttpMethodException : Exception
    {
        public HttpMethodException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Returns either the arguments object, changed in place with any added keys, or the result of
    /// ApplyLocalProxyRuntimeConfigAsync, whose last flag is true for check and stop and false
    /// after relay authorization.
    /// </summary>
    private async Task<JsonObject> PerformLocalProxyActionAsync(JsonObject arguments)
    {
        var action = NodeString(arguments["action"]).Trim().ToLowerInvariant();
        if (action.Length == 0)
        {
            // An empty or whitespace action becomes check, and it is written back so later readers
            // of arguments see the same action.
            action = "check";
            arguments["action"] = action;
        }
        // Every action except the key-preparation group and stop is marked as allowed to run as a
        // background service.
        if (action is not ("prepare_key" or "prepare" or "key" or "authorize" or "stop"))
        {
            arguments["allow_background_service"] = true;
        }
        // Key-preparation actions return before any session lookup, so they work without a bound
        // instance.
        if (action is "prepare_key" or "prepare" or "key" or "authorize")
        {
            return arguments;
        }
        var instanceCode = NodeString(SessionObject("binding")?["instance"]?["instance_code"]);
        if (instanceCode.Length == 0)
        {
            throw new InvalidOperationException("desktop_instance_code_required");
        }
        var sessionToken = SessionString("session_token");
        if (action is "check" or "stop")
        {
            return await ApplyLocalProxyRuntimeConfigAsync(arguments, instanceCode, sessionToken, true);
        }
        // A missing flag counts as false, so any other action stops here unless the caller set it
        // to true.
        if (!(arguments["side_effect_authorized"]?.GetValue<bool>() ?? false))
        {
            throw new InvalidOperationException("side_effect_authorization_required");
        }
        var identity = LoadLocalProxyIdentity(instanceCode);
        var publicKey = NodeString(identity?["public_key"]).Trim();
        // When no public key is stored, a foreground prepare_key dispatch runs and both keys are
        // searched for by name in its result. The pair is saved so later calls reuse it.
        if (publicKey.Length == 0)
        {
            var prepare = BuildDispatch("local_proxy_manager", "local_skill", "desktop.local", "local_proxy_manager.prepare_key", new JsonObject { ["action"] = "prepare_key" });
            prepare["background"] = false;
            var prepared = await SocketRunDispatchAsync(prepare);
            publicKey = FindJsonStringByKey(prepared, "public_key").Trim();
            var privateKey = FindJsonStringByKey(prepared, "key").Trim();
            if (publicKey.Length == 0 || privateKey.Length == 0)
            {
                throw new InvalidOperationException("proxy_public_key_missing");
            }
            SaveLocalProxyIdentity(instanceCode, publicKey, privateKey);
        }
        // The key id is the first 32 lowercase hex characters (128 bits) of SHA-256 over the UTF-8
        // public key, so the same key always yields the same id.
        var keyId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(publicKey))).ToLowerInvariant()[..32];
        var path = $"/api/v1/shell/proxy/keys?desktop_instance_code={Uri.EscapeDataString(instanceCode)}&key_id={Uri.EscapeDataString(keyId)}";
        var envelope = await CloudGetEnvelopeAsync(path, sessionToken);
        // The items array is accepted either at the top level or under data.
        var items = envelope?["items"] as JsonArray ?? envelope?["data"]?["items"] as JsonArray;
        var grant = items?.OfType<JsonObject>().FirstOrDefault();
        // Only the first item is checked, and registration is posted only when that item is not
        // marked applied.
        if (grant?["applied"]?.GetValue<bool>() != true)
        {
            await CloudPostEnvelopeAsync("/api/v1/shell/proxy/keys", sessionToken, new JsonObject
            {
                ["relay_code"] = "pritatro-proxy-95",
                ["desktop_instance_code"] = instanceCode,
                ["skill_code"] = "local_proxy_manager",
                ["session_generation"] = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]),
                ["key_id"] = keyId,
                ["public_key"] = publicKey,
                ["key_options"] = "restrict,port-forwarding"
            });
            // Polls every 2 seconds for up to 45 seconds, so at most about 22 GETs are made. A
            // slow GET can push the last check past the deadline.
            var deadline = DateTimeOffset.UtcNow.AddSeconds(45);
            while (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                envelope = await CloudGetEnvelopeAsync(path, sessionToken);
                items = envelope?["items"] as JsonArray ?? envelope?["data"]?["items"] as JsonArray;
                grant = items?.OfType<JsonObject>().FirstOrDefault();
                if (grant?["applied"]?.GetValue<bool>() == true)
                {
                    break;
                }
            }
            // This repeated test tells a break on success apart from the deadline running out.
            if (grant?["applied"]?.GetValue<bool>() != true)
            {
                throw new InvalidOperationException("proxy_relay_authorization_apply_timeout");
            }
        }
        arguments["relay_authorization_status"] = "applied";
        return await ApplyLocalProxyRuntimeConfigAsync(arguments, instanceCode, sessionToken, false);
    }

    /// <summary>
    /// ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory. The
    /// full path of the new file is returned.
    /// </summary>
    private async Task<string> DownloadArtifactToLocalFileAsync(string artifactRef, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, CloudUri($"/api/v1/artifacts/content?ref={Uri.EscapeDataString(artifactRef)}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionString("session_token"));
        using var response = await artifactHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Prefers the extended FileNameStar, then the quoted FileName with its quotes removed,
        // then a fixed fallback name.
        var rawName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? "artifact.bin";
        // Only the last path segment of the server-supplied name is kept, so the file lands
        // directly in the downloads directory.
        rawName = Path.GetFileName(rawName);
        var coreRuntimeDir = options.CoreRuntimeDir.Trim();
        // A relative CoreRuntimeDir is resolved against the application base directory, and
        // trailing separators are trimmed before joining.
        var runtimeRoot = Path.GetFullPath(Path.IsPathFullyQualified(coreRuntimeDir) ? coreRuntimeDir : Path.Combine(AppContext.BaseDirectory, coreRuntimeDir))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var downloadsPath = Path.Combine(runtimeRoot, "artifacts", "downloads");
        Directory.CreateDirectory(downloadsPath);
        // A 17-digit UTC timestamp and a 32-hex GUID prefix the name, for example
        // timestamp-guid-report.pdf, which keeps repeated downloads of the same name apart.
        var target = Path.Combine(downloadsPath, $"{DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff")}-{Guid.NewGuid():N}-{rawName}");
        using var remoteStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew throws rather than overwrite an existing file. A 1 MiB buffer is used for both
        // the file stream and the copy.
        using var localStream = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
        await remoteStream.CopyToAsync(localStream, 1024 * 1024, cancellationToken);
        return target;
    }
}
