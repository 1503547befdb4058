/*
 * Fetches JSON content through a caller-supplied send function, caching the last full result on
 * disk and asking the server for only the changes since then. One static gate lets only one call
 * at a time read the cache, send the request and write the cache back. A cached receipt holds the
 * endpoint, a cursor and the full content. The receipt is reused only for the same request URI. A
 * delta response is applied to the cached content by Apply, and callers always get back full JSON,
 * never the delta.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal static class RuntimeContentTransfer
{
    private const string CursorHeader = "X-Crab-Content-Cursor";
    private const string DeltaType = "application/vnd.crab.content-delta+json";
    /// <summary>
    /// Shared by all calls, so the cache file is never read and rewritten by two requests at once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    internal static async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, string cachePath,
        Func<HttpRequestMessage, Task<HttpResponseMessage>> send)
    {
        await Gate.WaitAsync();
        try
        {
            JsonObject? receipt = null;
            // A missing, unreadable or non-object cache file leaves receipt null, so the request
            // goes out without a cursor.
            try { receipt = JsonNode.Parse(File.ReadAllText(cachePath)) as JsonObject; } catch {}
            var endpoint = request.RequestUri!.ToString();
            if (receipt?["endpoint"]?.GetValue<string>() != endpoint) receipt = null;
            var cursor = receipt?["cursor"]?.GetValue<string>();
            request.Headers.TryAddWithoutValidation("X-Crab-Content-Delta", "1");
            // A cursor is sent only when cached content exists to patch; otherwise the server
            // cannot expect a delta to be applied.
            if (!string.IsNullOrEmpty(cursor) && receipt?["content"] != null)
                request.Headers.TryAddWithoutValidation(CursorHeader, cursor);
            var response = await send(request);
            // Failed responses pass through untouched and the cache is left as it was.
            if (!response.IsSuccessStatusCode) return response;
            try
            {
                var raw = await response.Content.ReadAsStringAsync();
                var current = JsonNode.Parse(raw);
                if (response.Content.Headers.ContentType?.MediaType == DeltaType)
                {
                    var patchNode = current?.AsObject()
                        ?? throw new InvalidDataException("content_delta_invalid");
                    // If the server sends a delta when no receipt matches, Apply throws
                    // content_delta_cache_missing, the response is disposed and the error reaches
                    // the caller.
                    current = Apply(receipt?["content"], patchNode);
                }
                // Without a cursor header in the response, nothing is cached, and the next call
                // fetches with the old cursor or none.
                if (response.Headers.TryGetValues(CursorHeader, out var cursors) && current != null)
                {
                    var next = new JsonObject
                    {
                        ["endpoint"] = endpoint,
                        ["cursor"] = cursors.First(),
                        ["content"] = current.DeepClone()
                    };
                    // Skips the disk write when the endpoint, cursor and content are unchanged.
                    if (!JsonNode.DeepEquals(receipt, next)) {
                        // The content is written in full to a uniquely named temp file and then
                        // moved over the cache path. Write failures are ignored, so the response
                        // still returns, and any leftover temp file is deleted.
                        var temp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try {
                            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                            File.WriteAllText(temp, next.ToJsonString(), new System.Text.UTF8Encoding(false));
                            File.Move(temp, cachePath, true);
                        } catch {} finally { try { if (File.Exists(temp)) File.Delete(temp); } catch {} }
                    }
                }
                response.Content.Dispose();
                // A body of literal null parses to no node and is returned as the text "null".
                response.Content = new StringContent(current?.ToJsonString() ?? "null",
                    System.Text.Encoding.UTF8, "application/json");
                return response;
            }
            catch { response.Dispose(); throw; }
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Works on a deep clone, so the cached receipt's content is not mutated. Each change's path is
    /// an array of string segments. Array steps go through int.Parse and object steps use the name.
    /// For example, path ["items","0","name"] with value "x" follows root.items[0] and sets its
    /// name to "x". An empty path replaces the whole root. Remove works only on object members, and
    /// a missing parent throws content_delta_path_invalid.
    /// </summary>
    internal static JsonNode Apply(JsonNode? previous, JsonObject patch)
    {
        if (previous == null) throw new InvalidDataException("content_delta_cache_missing");
        JsonNode root = previous.DeepClone();
        var changes = patch["changes"]?.AsArray()
            ?? throw new InvalidDataException("content_delta_changes_missing");
        foreach (var change in changes)
        {
            var path = change?["path"]?.AsArray()
                ?? throw new InvalidDataException("content_delta_path_missing");
            // Only a literal true marks a removal; an absent or false flag means set.
            bool remove = change?["remove"]?.GetValue<bool>() == true;
            if (path.Count == 0) { if (remove) throw new InvalidDataException("content_delta_remove_root"); root = change?["value"]?.DeepClone(); continue; }
            JsonNode? parent = root;
            for (int i = 0; i < path.Count - 1; i++) {
                var segment = path[i]!.GetValue<string>();
                parent = parent is JsonArray parentArray ? parentArray[int.Parse(segment)] : parent?[segment];
            }
            var last = path[path.Count - 1]!.GetValue<string>();
            switch (parent) {
                case JsonObject target when remove: target.Remove(last); break;
                case JsonObject target: target[last] = change?["value"]?.DeepClone(); break;
                case JsonArray target when !remove: target[int.Parse(last)] = change?["value"]?.DeepClone(); break;
                default: throw new InvalidDataException("content_delta_path_invalid");
            }
        }
        return root;
    }
}
