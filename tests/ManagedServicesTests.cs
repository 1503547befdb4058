/*
 * Drives one managed local service through sign-in and two rebind-triggered check passes. Each
 * pass's receipt is read from the shell's session, and the service's run state from the core's
 * health route. The first pass starts the service and the second finds it stopped and restarts it.
 * The third meets a 502 HTML answer on skill invocation and records both steps failed, with status
 * retrying. Each later pass is recognised only by a changed checked_at, so the previous value must
 * be read before the rebind that starts the next pass.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin.Tests;

public class ManagedServicesTests
{
    /// <summary>
    /// The same skill code is matched in the session receipts and in the core's service list, so
    /// both lookups name the one service.
    /// </summary>
    private const string Service = "local_file_indexer";

    [Fact]
    public async Task ServiceReportedUnhealthyIsRestartedOnTheNextPass()
    {
        using var host = await ShellHost.StartAsync(relayCore: true);
        await host.LoginAsync();
        // Sign-in's pass finds the seed daemon skill not running and starts it.
        var first = await host.WaitSessionAsync(s => Receipt(s) is not null);
        Assert.Equal("checked", first["managed_local_services"]?["status"]?.GetValue<string>());
        Assert.Equal("success", Receipt(first)?["recovery_status"]?.GetValue<string>());
        // start_count counts starts on the core, so 1 here and 2 after the restart show one start
        // for each pass that found the service down.
        Assert.Equal(1, (await CoreServiceAsync(host))["start_count"]!.GetValue<int>());

        // Stopped on the core, the service reports unhealthy; a rebind runs the next pass.
        var (stopStatus, _) = await CorePostAsync(host, "standin/services/stop", new JsonObject { ["skill_code"] = Service });
        Assert.Equal(200, stopStatus);
        // Read before the rebind, because the wait below treats any different checked_at as the
        // new pass; read afterwards, it could already hold the new value and the wait would never
        // end.
        var checkedAt = first["managed_local_services"]!["checked_at"]!.GetValue<string>();
        var (rebindStatus, rebind) = await host.PostAsync("/api/session/rebind-device");
        Assert.True(rebindStatus == 200, rebind.ToJsonString());
        var next = await host.WaitSessionAsync(s => s["managed_local_services"]?["checked_at"]?.GetValue<string>() != checkedAt, 10);
        Assert.NotEqual(checkedAt, next["managed_local_services"]?["checked_at"]?.GetValue<string>());
        Assert.Equal("checked", next["managed_local_services"]?["status"]?.GetValue<string>());
        Assert.Equal("failed", Receipt(next)?["health_status"]?.GetValue<string>());
        Assert.Equal("success", Receipt(next)?["recovery_status"]?.GetValue<string>());
        var service = await CoreServiceAsync(host);
        Assert.Equal("running", service["state"]!.GetValue<string>());
        Assert.Equal(2, service["start_count"]!.GetValue<int>());

        // An error page from the core fails the check and the restart; the pass still ends and is kept.
        host.Answer = path => path == "/pritatro/v1/skills/invoke" ? (502, "<html>Bad Gateway</html>") : null;
        checkedAt = next["managed_local_services"]!["checked_at"]!.GetValue<string>();
        Assert.Equal(200, (await host.PostAsync("/api/session/rebind-device")).Status);
        var failed = await host.WaitSessionAsync(s => s["managed_local_services"]?["checked_at"]?.GetValue<string>() != checkedAt, 10);
        Assert.Equal("retrying", failed["managed_local_services"]?["status"]?.GetValue<string>());
        Assert.Equal(("failed", "failed"), (Receipt(failed)?["health_status"]?.GetValue<string>(), Receipt(failed)?["recovery_status"]?.GetValue<string>()));
    }

    /// <summary>
    /// Returns null when the pass has no receipts array or no receipt for this code, which is why
    /// the sign-in wait loops until it is non-null.
    /// </summary>
    private static JsonObject? Receipt(JsonObject session) =>
        (session["managed_local_services"]?["receipts"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(r => r["skill_code"]?.GetValue<string>() == Service);

    private static async Task<JsonObject> CoreServiceAsync(ShellHost host)
    {
        var (_, health) = await host.SendAsync(new HttpRequestMessage(HttpMethod.Get, host.Options.CrabCoreUrl + "/pritatro/v1/health"));
        // Single throws if the core lists the service zero times or more than once, failing the
        // test rather than picking one entry.
        return health["data"]!["services"]!.AsArray().OfType<JsonObject>().Single(s => s["skill_code"]!.GetValue<string>() == Service);
    }

    private static Task<(int Status, JsonObject Body)> CorePostAsync(ShellHost host, string route, JsonObject body) =>
        host.SendAsync(new HttpRequestMessage(HttpMethod.Post, host.Options.CrabCoreUrl + "/pritatro/v1/" + route)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        });
}
