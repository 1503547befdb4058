/*
 * Holds fixed routing, tool and capability data for the shell: a read-only map from public API
 * paths to versioned internal paths, a tuple describing a browser executable, and a method that
 * reports capability names through a callback. The browser tuple's Id is the key AddCapabilities
 * passes to configuredPath, so the capability checks depend on that declaration.
 */
namespace PritaTro.BlueCrab.Shell;

public static class ApplicationRoutes
{
    /// <summary>
    /// Ordinal comparison makes lookups exact and case-sensitive. The ReadOnlyDictionary wrapper
    /// stops callers from adding or changing entries. Indexer-style initializers overwrite a
    /// repeated key instead of throwing.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CoreRoutes { get; } = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["/api/software-robot/windows"] = "/pritatro/v1/software-robot/windows",
            ["/api/software-robot/catalog"] = "/pritatro/v1/software-robot/catalog",
            ["/api/software-robot/readiness"] = "/pritatro/v1/software-robot/readiness",
            ["/api/software-robot/run/grant"] = "/pritatro/v1/software-robot/run/grant",
            ["/api/software-robot/web-authoring/grant"] = "/pritatro/v1/software-robot/web-authoring/grant",
            ["/api/software-robot/explorations"] = "/pritatro/v1/software-robot/explorations",
            ["/api/software-robot/recordings/start"] = "/pritatro/v1/software-robot/recordings/start",
            ["/api/software-robot/recordings/events"] = "/pritatro/v1/software-robot/recordings/events",
            ["/api/software-robot/recordings/stop"] = "/pritatro/v1/software-robot/recordings/stop",
            ["/api/software-robot/recordings/review"] = "/pritatro/v1/software-robot/recordings/review",
            ["/api/software-robot/web-recordings/start"] = "/pritatro/v1/software-robot/web-recordings/start",
            ["/api/software-robot/web-recordings/events"] = "/pritatro/v1/software-robot/web-recordings/events",
            ["/api/software-robot/web-recordings/stop"] = "/pritatro/v1/software-robot/web-recordings/stop",
        });
}

public static class ExternalToolDeclarations
{
    /// <summary>
    /// CapabilityPattern is a case-insensitive regex that matches the whole words edge, chrome or
    /// chromium. CandidateExecutableNames lists the executable names in order.
    /// </summary>
    public static readonly (string Id, string DisplayName, string ConfigurationKey, string[] CandidateExecutableNames, string[] VersionArguments, string CapabilityPattern, bool MatchLeaf) Browser =
        ("software_robot_web_browser", "青蟹专用浏览器", "WINCRAB_SOFTWARE_ROBOT_BROWSER", ["msedge.exe", "chrome.exe"], ["--version"], @"(?i)\b(edge|chrome|chromium)\b", true);
}

public static class ApplicationCapabilities
{
    /// <summary>
    /// configuredPath must not return null, because its result's Length is read. An empty string
    /// means the tool is not configured, and the &amp;&amp; short-circuit then skips fileExists.
    /// </summary>
    public static void AddCapabilities(Action<string> add, Func<string, string> configuredPath, Func<string, bool> fileExists)
    {
        foreach (var capability in new[]
        {
            "software_robot.evidence.normalize",
            "software_robot.definition.validate",
            "software_robot.definition.replay_test",
            "software_robot.definition.materialize",
            "software_robot.definition.replay_acceptance",
            "software_robot.runtime.check_readiness",
            "software_robot.definition.resolve_published",
            "software_robot.execute",
            "software_robot.execution.finalize"
        })
            add(capability);

        var codexPath = configuredPath("codex_cli");
        var browserPath = configuredPath(ExternalToolDeclarations.Browser.Id);
        // If the Codex CLI path exists but the browser path is empty, add receives the nine base
        // names plus two repair names, eleven in total.
        var codex = codexPath.Length > 0 && fileExists(codexPath);
        var browser = browserPath.Length > 0 && fileExists(browserPath);
        if (codex)
        {
            add("software_robot.definition.repair");
            add("software_robot_codex_repair");
        }
        // Exploration and authoring need both tools, so they are added only when the Codex CLI and
        // the browser paths both exist.
        if (codex && browser)
        {
            add("software_robot.system.explore");
            add("software_robot_codex_explore_system");
            add("software_robot.demonstration.author");
            add("software_robot_codex_author");
        }
    }
}
