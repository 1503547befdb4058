using System.Text.Json.Nodes;

namespace PritaTro.QuadeLix.Shell;

/// <summary>整片镜头执行器的公开输入边界；具体视频任务仍由连接的 Core 持有。</summary>
public static class ShotSequenceInput
{
    public const string PreparePath = "/api/v1/video-production/shot-sequence/prepare";
    public const string CorePath = "/pritatro/v1/video/production/shot-sequence";
    public static (JsonObject? Result, string? Error) Prepare(JsonObject? envelope, bool httpSuccess)
    {
        // A missing code is treated as 0. A non-integer code makes GetValue throw here instead of
        // producing an error tuple.
        var code = envelope?["code"]?.GetValue<int>() ?? 0;
        // Both 0 and 200 count as success, but only when the reply also carries a data.bootstrap
        // object.
        if (!httpSuccess || (code != 0 && code != 200)
            || envelope?["data"]?["bootstrap"] is not JsonObject bootstrap)
            return (null, FirstNonEmpty(NodeString(envelope?["msg"]),
                NodeString(envelope?["message"]), "整片镜头执行计划准备失败。"));
        return (new JsonObject { ["bootstrap"] = bootstrap.DeepClone() }, null);
    }
    public static (JsonNode? Result, string? Error) Complete(JsonObject? envelope, bool httpSuccess)
    {
        // As in Prepare, a missing code counts as 0 and both 0 and 200 are success; any other
        // code is the core's refusal. A missing data payload still counts as success and yields
        // an empty object, so callers never receive a null Result without an Error.
        var code = NodeString(envelope?["code"]);
        if (!httpSuccess || envelope is null || code is not ("" or "0" or "200"))
            return (null, FirstNonEmpty(NodeString(envelope?["msg"]), "Core 无法启动整片镜头任务。"));
        return (envelope["data"]?.DeepClone() ?? new JsonObject(), null);
    }
    static string FirstNonEmpty(params string[] values)
    { foreach (var value in values) if (!string.IsNullOrWhiteSpace(value)) return value.Trim(); return ""; }
    static string NodeString(JsonNode? node)
    { if (node is null) return ""; try { return node.GetValue<string>() ?? ""; } catch { return node.ToJsonString(); } }
}
