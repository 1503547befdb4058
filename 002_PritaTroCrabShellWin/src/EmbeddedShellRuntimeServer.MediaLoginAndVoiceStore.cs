/*
 * Serves logged-in local HTTP requests for three jobs: showing an artifact file in Explorer,
 * opening or closing a separate browser window for Douyin or TikTok login, and reading, migrating
 * and saving a per-owner voice profile catalog. The browser handlers share mediaAuthProcesses,
 * keyed by browser id and guarded by mediaAuthLock. Opening replaces and kills any tracked process
 * for that id, and closing removes and kills it. Reading the voice store falls back to converting
 * the legacy file and writes the result through the save method, which replaces the file
 * atomically. The voice store methods do no locking of their own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Turns an artifact reference into an absolute file path, then has Explorer select that file.
    /// Desktop-prefixed references are resolved first and skip the runtime-directory check. Cloud
    /// references are downloaded, and the local path that comes back is checked like any other
    /// path.
    /// </summary>
    private async Task RevealArtifactAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "not_logged_in");
            return;
        }

        var input = await ReadJsonObjectAsync(context.Request);
        var requested = TrimOrDefault(input["artifact_ref"], "");
        // This stays true only when desktop resolution ran, and only then may the final path lie
        // outside the runtime directory.
        var resolvedOwnedDesktopArtifact = false;
        if (requested.StartsWith(DesktopArtifactPrefix, StringComparison.Ordinal))
        {
            requested = ResolveDesktopArtifactRef(requested);
            resolvedOwnedDesktopArtifact = true;
        }
        if (requested.StartsWith("artifact://cloud/", StringComparison.Ordinal))
        {
            requested = await DownloadCloudArtifactAsync(requested, stop.Token);
        }
        // Empty or relative results are rejected before GetFullPath, so a relative reference is
        // never resolved against the process working directory.
        if (requested.Length == 0 || !Path.IsPathFullyQualified(requested))
        {
            await JsonErrorAsync(context.Response, 400, "artifact_ref_invalid");
            return;
        }

        var configuredRuntimeDir = options.CoreRuntimeDir.Trim();
        // A relative CoreRuntimeDir is resolved against the app base directory. Trailing
        // separators are trimmed and exactly one is added back, so the prefix test matches whole
        // folder names only: with C:\rt\ as the prefix, C:\rt2\a.wav does not match.
        var runtimeDir = Path.GetFullPath(Path.IsPathFullyQualified(configuredRuntimeDir)
            ? configuredRuntimeDir
            : Path.Combine(AppContext.BaseDirectory, configuredRuntimeDir))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var artifactPath = Path.GetFullPath(requested);
        // The comparison uses the normalised path, so ".." segments in the request are collapsed
        // before the prefix test. A file that does not exist gives 404 even for desktop artifacts.
        if ((!resolvedOwnedDesktopArtifact &&
             !artifactPath.StartsWith(runtimeDir, StringComparison.OrdinalIgnoreCase)) ||
            !File.Exists(artifactPath))
        {
            await JsonErrorAsync(context.Response, 404, "artifact_not_found");
            return;
        }

        // The "/select," argument makes Explorer open the containing folder with the file
        // highlighted. The returned handle is disposed at once because nothing waits on Explorer,
        // and ?. covers Start returning null.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = "/select,\"" + artifactPath + "\"",
            UseShellExecute = true,
        })?.Dispose();
        await JsonOkAsync(context.Response, new JsonObject
        {
            ["artifact_ref"] = artifactPath,
            ["revealed"] = true,
        });
    }

    /// <summary>
    /// Starts Edge or Chrome with its own user-data directory under
    /// RuntimeStateDir/media-auth/&lt;browser&gt;, so login state is kept per browser id between
    /// launches. At most one process is tracked per browser id, and the previous one is killed
    /// before a new window starts.
    /// </summary>
    private async Task OpenMediaLoginAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "not_logged_in");
            return;
        }
        var input = await ReadJsonObjectAsync(context.Request);
        var platform = TrimOrDefault(input["platform"], "").ToLowerInvariant();
        var browser = TrimOrDefault(input["browser"], "").ToLowerInvariant();
        // Only "douyin" and "tiktok" have a default page. Any other platform maps to an empty URL
        // and is rejected.
        var defaultUrl = platform switch
        {
            "douyin" => "https://www.douyin.com/",
            "tiktok" => "https://www.tiktok.com/login",
            _ => "",
        };
        if (defaultUrl.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "media_login_platform_invalid");
            return;
        }
        var requestedUrl = TrimOrDefault(input["source_url"], "");
        var url = defaultUrl;
        if (requestedUrl.Length > 0)
        {
            if (!Uri.TryCreate(requestedUrl, UriKind.Absolute, out var requestedUri) ||
                requestedUri.Scheme is not ("http" or "https") ||
                !MediaAuthHostAllowed(requestedUri.Host, platform))
            {
                await JsonErrorAsync(context.Response, 400, "media_login_source_url_invalid");
                return;
            }
            // AbsoluteUri gives the normalised, escaped form that is placed in quotes on the
            // browser command line.
            url = requestedUri.AbsoluteUri;
        }
        var executable = FindMediaAuthBrowser(browser);
        if (executable.Length == 0)
        {
            await JsonErrorAsync(context.Response, 404, "media_auth_browser_not_found");
            return;
        }
        // FindMediaAuthBrowser returns a path only for "shell_edge" and "shell_chrome", so the
        // profile folder is only ever created under one of those two names.
        var profileRoot = Path.Combine(options.RuntimeStateDir, "media-auth", browser);
        Directory.CreateDirectory(profileRoot);
        Process? previous = null;
        // The old handle is taken out under the lock but killed outside it, so a slow shutdown
        // does not hold up other requests that need the lock.
        lock (mediaAuthLock)
        {
            if (mediaAuthProcesses.Remove(browser, out var tracked))
            {
                previous = tracked;
            }
        }
        try
        {
            if (previous is not null && !previous.HasExited)
            {
                // Killing the whole tree also ends the child processes that the browser started.
                previous.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // A stale browser handle must not block a new visible authorization window.
        }
        finally
        {
            previous?.Dispose();
        }
        // UseShellExecute false runs the executable directly. The flags fix the separate profile,
        // skip first-run and default-browser prompts, and turn off background mode.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = executable,
            Arguments =
                "--user-data-dir=\"" + profileRoot + "\" --profile-directory=Default " +
                "--no-first-run --no-default-browser-check --disable-background-mode " +
                "--new-window \"" + url + "\"",
            UseShellExecute = false,
        });
        if (process is null)
        {
            await JsonErrorAsync(context.Response, 500, "media_auth_browser_start_failed");
            return;
        }
        lock (mediaAuthLock)
        {
            // The process is recorded only after a successful start, so a later open can replace
            // it and CloseMediaBrowserAsync can kill it.
            mediaAuthProcesses[browser] = process;
        }
        await JsonOkAsync(context.Response, new JsonObject
        {
            ["platform"] = platform,
            ["browser"] = browser,
            ["opened"] = true,
        });
    }

    private static bool MediaAuthHostAllowed(string host, string platform)
    {
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        var root = platform == "douyin" ? "douyin.com" : "tiktok.com";
        return host == root || host.EndsWith("." + root, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the first existing executable from fixed install locations, or "" for an unknown id
    /// or when none exist. Edge checks Program Files (x86) first. Chrome checks Program Files, then
    /// Program Files (x86), then the per-user LocalApplicationData folder.
    /// </summary>
    private static string FindMediaAuthBrowser(string browser)
    {
        IEnumerable<string> candidates = browser switch
        {
            "shell_edge" =>
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            ],
            "shell_chrome" =>
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
            ],
            _ => [],
        };
        return candidates.FirstOrDefault(File.Exists) ?? "";
    }

    /// <summary>
    /// Removes the tracked process for the browser id in every case, then kills its tree and waits
    /// for it to exit. closed_count is 1 only when a live process was killed, and 0 when none was
    /// tracked, it had already exited, or the kill threw.
    /// </summary>
    private async Task CloseMediaBrowserAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "not_logged_in");
            return;
        }
        var input = await ReadJsonObjectAsync(context.Request);
        var browser = TrimOrDefault(input["browser"], "").ToLowerInvariant();
        if (browser is not ("shell_edge" or "shell_chrome"))
        {
            await JsonErrorAsync(context.Response, 400, "media_browser_invalid");
            return;
        }
        Process? process = null;
        lock (mediaAuthLock)
        {
            if (mediaAuthProcesses.Remove(browser, out var tracked))
            {
                process = tracked;
            }
        }
        var closed = 0;
        try
        {
            if (process is not null && !process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
                closed = 1;
            }
        }
        catch
        {
            // Report zero closed on stale handles.
        }
        finally
        {
            process?.Dispose();
        }
        await JsonOkAsync(context.Response, new JsonObject
        {
            ["browser"] = browser,
            ["closed_count"] = closed,
        });
    }

    /// <summary>
    /// Each material owner key gets its own profiles.json under RuntimeStateDir/voice-profiles. The
    /// directory is created on every call, so callers can write straight away.
    /// </summary>
    private string VoiceProfileStorePath()
    {
        var directory = Path.Combine(options.RuntimeStateDir, "voice-profiles", CurrentMaterialOwnerKey());
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, "profiles.json");
    }

    /// <summary>
    /// The legacy store is a single shared file under the core runtime's artifacts folder. That is
    /// why migration filters its entries by session enterprise code and user id.
    /// </summary>
    private string LegacyVoiceProfileStorePath()
    {
        var configuredRuntimeDir = options.CoreRuntimeDir.Trim();
        var runtimeDir = Path.GetFullPath(Path.IsPathFullyQualified(configuredRuntimeDir)
            ? configuredRuntimeDir
            : Path.Combine(AppContext.BaseDirectory, configuredRuntimeDir));
        return Path.Combine(runtimeDir, "artifacts", "voice-profiles", "profiles.json");
    }

    /// <summary>
    /// Returns the current catalog with its schema set to v2 and a profiles array ensured. If the
    /// file is missing, cannot be parsed, or has a non-object root, a catalog is built from the
    /// legacy store instead. That catalog is saved only when at least one profile was migrated, so
    /// the next read finds the new file.
    /// </summary>
    private JsonObject ReadVoiceProfileStoreUnsafe()
    {
        var path = VoiceProfileStorePath();
        if (File.Exists(path))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) is JsonObject root)
                {
                    root["schema"] = "wincrabshell.voice_profile_catalog.v2";
                    if (root["profiles"] is not JsonArray) root["profiles"] = new JsonArray();
                    return root;
                }
            }
            catch
            {
                // Corrupt local data falls back to the legacy store.
            }
        }
        var migrated = new JsonArray();
        var legacyPath = LegacyVoiceProfileStorePath();
        if (File.Exists(legacyPath))
        {
            try
            {
                var legacy = JsonNode.Parse(File.ReadAllText(legacyPath, Encoding.UTF8)) as JsonObject;
                var legacyProfiles = legacy?["profiles"] as JsonArray ?? new JsonArray();
                foreach (var node in legacyProfiles)
                {
                    // Keeps only object entries whose enterprise_code and owner_user_id match the
                    // session, compared case-insensitively.
                    if (node is not JsonObject item ||
                        !string.Equals(NodeString(item["enterprise_code"]), SessionString("enterprise_code"), StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(NodeString(item["owner_user_id"]), SessionString("user_id"), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // The legacy created_at is used as the timestamp for the sample, the version
                    // and the profile. Without it, the current UTC time in round-trip "O" format
                    // is used.
                    var now = TrimOrDefault(item["created_at"], DateTimeOffset.UtcNow.ToString("O"));
                    var sampleID = "sample-" + Guid.NewGuid().ToString("N");
                    var versionID = "voice-version-" + Guid.NewGuid().ToString("N");
                    var audioRef = TrimOrDefault(item["reference_audio_artifact_ref"], "");
                    var prompt = TrimOrDefault(item["voice_prompt_text"], "");
                    // Each legacy entry becomes one sample with status legacy_accepted, plus one
                    // ready revision-1 version whose only source is that sample. That version's id
                    // becomes active_version_id.
                    var sample = new JsonObject
                    {
                        ["sample_id"] = sampleID,
                        ["artifact_ref"] = audioRef,
                        ["transcript"] = prompt,
                        ["audio_sha256"] = item["audio_sha256"]?.DeepClone(),
                        ["quality_status"] = "legacy_accepted",
                        ["authorization_record_ref"] = item["authorization_record_ref"]?.DeepClone(),
                        ["created_at"] = now,
                    };
                    var version = new JsonObject
                    {
                        ["version_id"] = versionID,
                        ["revision"] = 1,
                        ["status"] = "ready",
                        ["strategy"] = "curated_reference",
                        ["primary_sample_id"] = sampleID,
                        ["source_sample_ids"] = new JsonArray { sampleID },
                        ["reference_audio_artifact_ref"] = audioRef,
                        ["voice_prompt_text"] = prompt,
                        ["authorization_record_ref"] = item["authorization_record_ref"]?.DeepClone(),
                        ["created_at"] = now,
                    };
                    // The legacy profile_id and name are kept when present. Otherwise a new id is
                    // made from a 32-hex-digit "N" GUID, or a default name is used. The owner
                    // fields always come from the session.
                    migrated.Add(new JsonObject
                    {
                        ["schema"] = "wincrabshell.voice_profile.v2",
                        ["profile_id"] = item["profile_id"]?.DeepClone() ?? "voice-" + Guid.NewGuid().ToString("N"),
                        ["name"] = item["name"]?.DeepClone() ?? "我的声音",
                        ["enterprise_code"] = SessionString("enterprise_code"),
                        ["owner_user_id"] = SessionString("user_id"),
                        ["storage_scope"] = "desktop.local",
                        ["authorization_status"] = "active",
                        ["active_version_id"] = versionID,
                        ["samples"] = new JsonArray { sample },
                        ["versions"] = new JsonArray { version },
                        ["created_at"] = now,
                        ["updated_at"] = now,
                    });
                }
            }
            catch
            {
                // The legacy store is only an upgrade aid; malformed data is skipped.
            }
        }
        var migratedRoot = new JsonObject
        {
            ["schema"] = "wincrabshell.voice_profile_catalog.v2",
            ["profiles"] = migrated,
        };
        if (migrated.Count > 0) SaveVoiceProfileStoreUnsafe(migratedRoot);
        return migratedRoot;
    }

    /// <summary>
    /// Writes to a ".tmp" file and then moves it over profiles.json, so an interrupted write leaves
    /// the earlier catalog whole rather than truncated.
    /// </summary>
    private void SaveVoiceProfileStoreUnsafe(JsonObject root)
    {
        var path = VoiceProfileStorePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns the 64-character hex digest in lowercase.
    /// </summary>
    private static string FileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Desktop-prefixed references go through ResolveDesktopArtifactRef with no containment check.
    /// Any other reference must normalise to a path strictly inside the runtime directory, or
    /// InvalidOperationException is thrown. The added separator rejects both the directory itself
    /// and a sibling such as C:\rt-old\a.wav when the runtime directory is C:\rt.
    /// </summary>
    private string ResolveVoiceProfileAudio(string artifactRef)
    {
        if (artifactRef.StartsWith(DesktopArtifactPrefix, StringComparison.Ordinal))
        {
            return ResolveDesktopArtifactRef(artifactRef);
        }

        var configuredRuntimeDir = options.CoreRuntimeDir.Trim();
        var runtimeDir = Path.GetFullPath(Path.IsPathFullyQualified(configuredRuntimeDir)
            ? configuredRuntimeDir
            : Path.Combine(AppContext.BaseDirectory, configuredRuntimeDir))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var resolved = Path.GetFullPath(artifactRef);
        if (!resolved.StartsWith(runtimeDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("voice_profile_audio_not_owned");
        }
        return resolved;
    }

    /// <summary>
    /// Returns the first object entry whose profile_id matches case-insensitively, or null. Entries
    /// that are not objects are ignored.
    /// </summary>
    private static JsonObject? FindVoiceProfile(JsonArray profiles, string profileID)
    {
        return profiles
            .OfType<JsonObject>()
            .FirstOrDefault(item => string.Equals(NodeString(item["profile_id"]), profileID, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies the active version and its main fields onto the profile's top level, so readers need
    /// not look the version up. Each value is deep-cloned because a JsonNode can have only one
    /// parent. With no matching version, all five fields are set to null, which clears old values.
    /// </summary>
    private static void ApplyActiveVoiceVersion(JsonObject profile)
    {
        var activeID = NodeString(profile["active_version_id"]);
        var activeVersion = (profile["versions"] as JsonArray)?
            .OfType<JsonObject>()
            .FirstOrDefault(item => string.Equals(NodeString(item["version_id"]), activeID, StringComparison.OrdinalIgnoreCase));
        profile["active_version"] = activeVersion?.DeepClone();
        profile["reference_audio_artifact_ref"] = activeVersion?["reference_audio_artifact_ref"]?.DeepClone();
        profile["voice_prompt_text"] = activeVersion?["voice_prompt_text"]?.DeepClone();
        profile["authorization_record_ref"] = activeVersion?["authorization_record_ref"]?.DeepClone();
        profile["voice_version_id"] = activeVersion?["version_id"]?.DeepClone();
    }
}
