using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Adds the relay configuration to the same arguments object and returns it: the caller in
    /// PrepareManagedLocalServiceDispatchAsync discards the return value and sends the arguments.
    /// With statusOnly (check/stop) a missing identity or applied grant is tolerated; otherwise
    /// both are required.
    /// </summary>
    private async Task<JsonObject> ApplyLocalProxyRuntimeConfigAsync(JsonObject arguments, string instanceCode, string sessionToken, bool statusOnly)
    {
        arguments["desktop_instance_code"] = instanceCode;
        arguments["relay_code"] = "pritatro-proxy-95";
        arguments["session_generation"] = NodeString(SessionObject("binding")?["core_credential"]?["session_generation"]);
        var identity = LoadLocalProxyIdentity(instanceCode);
        if (identity is null)
        {
            if (statusOnly) return arguments;
            throw new InvalidOperationException("proxy_relay_config_missing");
        }
        var keyId = NodeString(identity["key_id"]);
        arguments["key_id"] = keyId;
        arguments["public_key"] = NodeString(identity["public_key"]);
        arguments["private_key_path"] = NodeString(identity["private_key_path"]);
        JsonObject? grant = null;
        try
        {
            var relay = await CloudGetEnvelopeAsync(
                $"/api/v1/shell/proxy/keys?desktop_instance_code={Uri.EscapeDataString(instanceCode)}&key_id={Uri.EscapeDataString(keyId)}",
                sessionToken);
            // Same reading as PerformLocalProxyActionAsync: the grant list at the top or under
            // "data", and only an applied grant counts.
            var items = relay["items"] as JsonArray ?? relay["data"]?["items"] as JsonArray;
            grant = items?.OfType<JsonObject>().FirstOrDefault(item => item["applied"]?.GetValue<bool>() == true);
        }
        catch (Exception) when (statusOnly)
        {
            // A status check still runs when the cloud cannot be reached.
        }
        if (grant is null)
        {
            if (statusOnly) return arguments;
            throw new InvalidOperationException("proxy_relay_config_missing");
        }
        arguments["relay_grant"] = grant.DeepClone();
        return arguments;
    }
}
