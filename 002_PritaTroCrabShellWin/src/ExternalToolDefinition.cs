/*
 * Immutable description of an external tool: its code, names, accepted file names, validation
 * arguments and version pattern.
 */
namespace PritaTro.CrabShellWin;

internal sealed record ExternalToolDefinition(
    string Code,
    string DisplayName,
    string EnvironmentName,
    string[] AllowedFileNames,
    string[] ValidationArguments,
    string VersionPattern,
    bool ChromiumBrowser = false);
