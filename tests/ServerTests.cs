using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin.Tests;

public class ServerTests
{
    [Fact]
    public async Task HealthAndSignedOutSessionAreAnswered()
    {
        using var host = await ShellHost.StartAsync(withCore: false);
        var (status, health) = await host.GetAsync("/api/health");
        Assert.Equal(200, status);
        Assert.Equal("wincrabshell-ui-runtime", health["data"]!["service"]!.GetValue<string>());
        var (sessionStatus, session) = await host.GetAsync("/api/session");
        Assert.Equal(200, sessionStatus);
        Assert.Null(session["data"]!["logged_in"]);
    }
}
