/*
 * Serves the desktop runtime's HTTP endpoints for voice profiles, health, login, device rebind and
 * session renewal, all on one shared server instance. Voice profiles live in a local JSON store
 * that each handler reads, changes and saves as a whole while holding voiceProfileLock, so
 * concurrent requests cannot interleave their edits. Login, rebind and renew read or replace the
 * in-memory session through SessionBool, CloneSession, SetSession or sessionLock. Login and rebind
 * answer the caller once the identity is stored and push slower work onto background tasks. Login
 * holds accountSessionTransitionGate so that two logins cannot replace the session at the same
 * time.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Nodes;

namespace PritaTro.CrabShellWin;

internal sealed partial class EmbeddedShellRuntimeServer : IDisposable
{
    /// <summary>
    /// Picks the operation by HTTP verb (GET lists, POST changes, DELETE removes). Every verb needs
    /// a logged-in session, and any other verb gets 405.
    /// </summary>
    private async Task VoiceProfilesAsync(HttpListenerContext context)
    {
        // The session check runs before the request body or the store is read, so anonymous
        // callers cause no disk access.
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "not_logged_in");
            return;
        }
        if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
        {
            JsonArray profiles;
            // Reads under the same lock as POST and DELETE, so the list never reflects a
            // half-applied edit.
            lock (voiceProfileLock)
            {
                var root = ReadVoiceProfileStoreUnsafe();
                // The deep clone means ApplyActiveVoiceVersion and serialization touch a copy, not
                // the stored tree. A missing or non-array "profiles" node gives an empty list with
                // count 0.
                profiles = root["profiles"]?.DeepClone() as JsonArray ?? [];
                // Entries that are not JSON objects stay in the response but are not decorated
                // with the active version.
                foreach (var profile in profiles.OfType<JsonObject>()) ApplyActiveVoiceVersion(profile);
            }
            await JsonOkAsync(context.Response, new JsonObject
            {
                ["schema"] = "wincrabshell.voice_profile_catalog.v2",
                ["profiles"] = profiles,
                ["count"] = profiles.Count,
                ["storage_scope"] = "desktop.local",
            });
            return;
        }
        if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
        {
            var input = await ReadJsonObjectAsync(context.Request);
            // A request without "action" behaves as legacy_create. Lowercasing makes "Add_Sample"
            // match "add_sample".
            var action = TrimOrDefault(input["action"], "legacy_create").ToLowerInvariant();
            var name = TrimOrDefault(input["name"], "");
            var profileId = TrimOrDefault(input["profile_id"], "");
            var audioRef = TrimOrDefault(input["reference_audio_artifact_ref"], "");
            var promptText = TrimOrDefault(input["voice_prompt_text"], "");
            var authorizationRef = TrimOrDefault(input["authorization_record_ref"], "");
            JsonObject saved;
            try
            {
                lock (voiceProfileLock)
                {
                    var root = ReadVoiceProfileStoreUnsafe();
                    // If the store lacks a profiles array, a new one is attached to root so that a
                    // profile inserted below is included when root is saved.
                    var profiles = root["profiles"] as JsonArray ?? [];
                    root["profiles"] = profiles;
                    // An empty profile_id means the request has no target profile, which
                    // legacy_create and add_sample treat as "create a new one".
                    var profile = profileId.Length == 0 ? null : FindVoiceProfile(profiles, profileId);
                    var now = DateTimeOffset.UtcNow.ToString("O");
                    // A profile_id that is supplied but unknown fails with 404 for every action,
                    // before the action itself is checked.
                    if (profileId.Length > 0 && profile is null)
                        throw new VoiceProfileRequestException(404, "voice_profile_not_found");
                    if (action is "legacy_create" or "add_sample")
                    {
                        // Audio and authorization refs are always required, but a name only when a
                        // profile is created. For example, add_sample with a valid profile_id and
                        // no name passes, while legacy_create with no profile_id and no name fails
                        // with 400.
                        if (audioRef.Length == 0 || authorizationRef.Length == 0 || (profile is null && name.Length == 0))
                            throw new VoiceProfileRequestException(400, "voice_profile_fields_required");
                        string resolvedAudio;
                        try
                        {
                            // Any exception from resolving the ref becomes the same 400 code, and
                            // the original exception is not passed on.
                            resolvedAudio = ResolveVoiceProfileAudio(audioRef);
                        }
                        catch
                        {
                            throw new VoiceProfileRequestException(400, "voice_profile_audio_invalid");
                        }
                        // A ref that resolves to a path with no file is rejected with the same
                        // code as a ref that cannot be resolved.
                        if (!File.Exists(resolvedAudio)) throw new VoiceProfileRequestException(400, "voice_profile_audio_invalid");
                        if (profile is null)
                        {
                            // A new profile starts with no samples, no versions and an empty
                            // active_version_id, and records the enterprise and user from the
                            // current session.
                            profile = new JsonObject
                            {
                                ["schema"] = "wincrabshell.voice_profile.v2",
                                ["profile_id"] = "voice-" + Guid.NewGuid().ToString("N"),
                                ["name"] = name,
                                ["enterprise_code"] = SessionString("enterprise_code"),
                                ["owner_user_id"] = SessionString("user_id"),
                                ["storage_scope"] = "desktop.local",
                                ["authorization_status"] = "active",
                                ["active_version_id"] = "",
                                ["samples"] = new JsonArray(),
                                ["versions"] = new JsonArray(),
                                ["created_at"] = now,
                            };
                            // Inserting at index 0 keeps the newest profile first in the GET
                            // catalog.
                            profiles.Insert(0, profile);
                        }
                        var sampleId = "sample-" + Guid.NewGuid().ToString("N");
                        var sample = new JsonObject
                        {
                            ["sample_id"] = sampleId,
                            ["artifact_ref"] = audioRef,
                            ["transcript"] = promptText,
                            ["audio_sha256"] = FileSha256(resolvedAudio),
                            ["quality_status"] = "awaiting_preflight",
                            ["authorization_record_ref"] = authorizationRef,
                            ["created_at"] = now,
                        };
                        // Reattaching the array means a profile stored without "samples" gains one
                        // before the sample is added.
                        var samples = profile["samples"] as JsonArray ?? [];
                        profile["samples"] = samples;
                        samples.Add(sample);
                        // latest_sample_id is the sample that create_version uses when the request
                        // names none.
                        profile["latest_sample_id"] = sampleId;
                        // Only legacy_create also builds a ready version and makes it active.
                        // add_sample leaves versions and the active version as they were.
                        if (action == "legacy_create")
                        {
                            var versionId = "voice-version-" + Guid.NewGuid().ToString("N");
                            var version = new JsonObject
                            {
                                ["version_id"] = versionId,
                                ["revision"] = 1,
                                ["status"] = "ready",
                                ["strategy"] = "curated_reference",
                                ["primary_sample_id"] = sampleId,
                                ["source_sample_ids"] = new JsonArray(sampleId),
                                ["reference_audio_artifact_ref"] = audioRef,
                                ["voice_prompt_text"] = promptText,
                                ["authorization_record_ref"] = authorizationRef,
                                ["created_at"] = now,
                            };
                            // This replaces the whole versions array with a single revision 1.
                            // Used on an existing profile, any earlier versions are dropped.
                            profile["versions"] = new JsonArray(version);
                            profile["active_version_id"] = versionId;
                        }
                        saved = profile;
                    }
                    else if (action == "create_version")
                    {
                        // Reached when no profile_id was sent, because an unknown id has already
                        // failed above.
                        if (profile is null) throw new VoiceProfileRequestException(404, "voice_profile_not_found");
                        var samples = profile["samples"] as JsonArray ?? [];
                        // When no sample_id is given, the profile's latest_sample_id is used,
                        // which is an empty string if it is missing.
                        var requestedSampleId = TrimOrDefault(input["sample_id"], NodeString(profile["latest_sample_id"]));
                        // Sample ids are compared without regard to case.
                        var primary = samples.OfType<JsonObject>().FirstOrDefault(item =>
                            string.Equals(NodeString(item["sample_id"]), requestedSampleId, StringComparison.OrdinalIgnoreCase));
                        if (primary is null) throw new VoiceProfileRequestException(400, "voice_profile_sample_required");
                        var versions = profile["versions"] as JsonArray ?? [];
                        profile["versions"] = versions;
                        var latestVersion = versions.OfType<JsonObject>().LastOrDefault();
                        // The number of sample ids the newest version was built from, or 0 when
                        // there is no version or it lacks the array.
                        var latestSourceCount = latestVersion?["source_sample_ids"] is JsonArray latestSources ? latestSources.Count : 0;
                        // Rejects a version that would add nothing. For example, with 2 samples
                        // and a last version whose primary is sample-b built from 2 ids, asking
                        // for sample-b again gives 409. After a third sample is added, 2 ≠ 3 and a
                        // new version is allowed.
                        if (latestVersion is not null &&
                            string.Equals(NodeString(latestVersion["primary_sample_id"]), requestedSampleId, StringComparison.OrdinalIgnoreCase) &&
                            latestSourceCount == samples.Count)
                        {
                            throw new VoiceProfileRequestException(409, "voice_profile_no_new_samples");
                        }
                        // The revision is one more than the stored version count, so 2 existing
                        // versions give revision 3. It counts entries, not the highest revision
                        // seen.
                        var revision = versions.Count + 1;
                        var version = new JsonObject
                        {
                            ["version_id"] = "voice-version-" + Guid.NewGuid().ToString("N"),
                            ["revision"] = revision,
                            ["status"] = "candidate",
                            ["strategy"] = "curated_reference",
                            ["primary_sample_id"] = requestedSampleId,
                            ["source_sample_ids"] = new JsonArray(samples.OfType<JsonObject>().Select(item => (JsonNode?)NodeString(item["sample_id"])).ToArray()),
                            ["reference_audio_artifact_ref"] = primary["artifact_ref"]?.DeepClone(),
                            ["voice_prompt_text"] = primary["transcript"]?.DeepClone(),
                            ["authorization_record_ref"] = primary["authorization_record_ref"]?.DeepClone(),
                            ["created_at"] = now,
                        };
                        versions.Add(version);
                        saved = profile;
                    }
                    else if (action == "activate_version")
                    {
                        if (profile is null) throw new VoiceProfileRequestException(404, "voice_profile_not_found");
                        // The lookup ignores case, but active_version_id stores the trimmed id
                        // exactly as the request sent it.
                        var versionId = TrimOrDefault(input["version_id"], "");
                        var versions = profile["versions"] as JsonArray;
                        var version = versions?.OfType<JsonObject>().FirstOrDefault(item =>
                            string.Equals(NodeString(item["version_id"]), versionId, StringComparison.OrdinalIgnoreCase));
                        // A profile with no versions array ends up here as well, since the lookup
                        // then yields null.
                        if (version is null) throw new VoiceProfileRequestException(404, "voice_profile_version_not_found");
                        profile["active_version_id"] = versionId;
                        profile["activated_at"] = now;
                        saved = profile;
                    }
                    else
                    {
                        // An unknown action is reported only after the profile_id check, so an
                        // unknown id with a bad action returns 404, not 400.
                        throw new VoiceProfileRequestException(400, "voice_profile_action_invalid");
                    }
                    // The timestamp goes onto the profile inside root, and the whole store is
                    // written while the lock is still held.
                    saved["updated_at"] = now;
                    SaveVoiceProfileStoreUnsafe(root);
                    // Only the response copy is decorated by ApplyActiveVoiceVersion, so what is
                    // on disk stays as saved.
                    saved = saved.DeepClone() as JsonObject ?? [];
                    ApplyActiveVoiceVersion(saved);
                }
            }
            catch (VoiceProfileRequestException requestError)
            {
                await JsonErrorAsync(context.Response, requestError.StatusCode, requestError.ErrorCode);
                return;
            }
            await JsonOkAsync(context.Response, saved);
            return;
        }
        if (context.Request.HttpMethod.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
        {
            // The id comes from the query string, not from a body, and surrounding whitespace is
            // trimmed.
            var profileId = (context.Request.QueryString["profile_id"] ?? "").Trim();
            if (profileId.Length == 0)
            {
                await JsonErrorAsync(context.Response, 400, "voice_profile_id_required");
                return;
            }
            var removed = false;
            lock (voiceProfileLock)
            {
                var root = ReadVoiceProfileStoreUnsafe();
                var profiles = root["profiles"] as JsonArray ?? [];
                // Walking backward keeps RemoveAt from skipping the next element. Every entry
                // matching the id without regard to case is removed, duplicates included.
                for (var i = profiles.Count - 1; i >= 0; i--)
                {
                    if (profiles[i] is JsonObject item
                        && StringComparer.OrdinalIgnoreCase.Equals(NodeString(item["profile_id"]), profileId))
                    {
                        profiles.RemoveAt(i);
                        removed = true;
                    }
                }
                // The store is rewritten only when something was removed.
                if (removed) SaveVoiceProfileStoreUnsafe(root);
            }
            if (!removed)
            {
                await JsonErrorAsync(context.Response, 404, "voice_profile_not_found");
                return;
            }
            await JsonOkAsync(context.Response, new JsonObject { ["profile_id"] = profileId, ["deleted"] = true });
            return;
        }
        await JsonErrorAsync(context.Response, 405, "method_not_allowed");
    }

    /// <summary>
    /// Health needs no login and reports the configured endpoints, the device identity and whether
    /// a session is active.
    /// </summary>
    private Task HealthAsync(HttpListenerContext context)
    {
        // Lifecycle traces are written only when the probe header is present and parses as an
        // integer.
        var startupProbeAvailable = int.TryParse(context.Request.Headers["X-Shell-Startup-Probe"], out var startupProbeAttempt);
        if (startupProbeAvailable) TraceLifecycle("health_handler_begin", "attempt=" + startupProbeAttempt, null);
        var sessionActive = SessionBool("logged_in");
        var bootstrap = SessionObject("bootstrap");
        if (startupProbeAvailable) TraceLifecycle("health_handler_session_read", "attempt=" + startupProbeAttempt, null);
        return JsonOkAsync(context.Response, new JsonObject
        {
            ["service"] = "wincrabshell-ui-runtime",
            ["host"] = "CrabShellWin.exe",
            ["mode"] = "embedded",
            ["started_at"] = startedAt.ToString("O"),
            ["crabcloud_url"] = options.CrabCloudUrl,
            ["crabcore_url"] = options.CrabCoreUrl,
            ["crabcore_socket_addr"] = options.CrabCoreSocketAddr,
            ["runtime_state_dir"] = options.RuntimeStateDir,
            ["device_identity"] = options.DeviceIdentity.ToJson(),
            ["session_active"] = sessionActive,
            ["bootstrap_schema"] = bootstrap?["schema"]?.GetValue<string>() ?? "",
        });
    }

    /// <summary>
    /// Authenticates with the cloud, binds this instance, replaces any existing session and returns
    /// before the runtime finishes initializing.
    /// </summary>
    private async Task LoginAsync(HttpListenerContext context)
    {
        var input = await ReadJsonObjectAsync(context.Request);
        var enterpriseCode = TrimOrDefault(input["enterprise_code"], "");
        var username = TrimOrDefault(input["username"], "");
        var password = TrimOrDefault(input["password"], "");
        // Username and password are required, while the enterprise code may be empty.
        if (username.Length == 0 || password.Length == 0)
        {
            await JsonErrorAsync(context.Response, 400, "credentials_required");
            return;
        }
        var instanceCode = options.DeviceIdentity.InstanceCode;
        var machineId = options.DeviceIdentity.MachineID;
        var hostName = options.DeviceIdentity.HostName;
        // The gate is released in finally, so the 502 early return and thrown exceptions also free
        // it for the next transition.
        await accountSessionTransitionGate.WaitAsync(CancellationToken.None);
        try
        {
            var login = await CloudPostEnvelopeAsync("/api/v1/shell/login", null, new JsonObject
            {
                ["enterprise_code"] = enterpriseCode,
                ["username"] = username,
                ["password"] = password,
                ["machine_id"] = machineId,
                ["host_name"] = hostName,
                ["version"] = "0.1.0",
            });
            // Without a token the request fails with 502. Any existing session stays in place,
            // because logout happens only after this check.
            var token = login?["session_token"]?.GetValue<string>() ?? "";
            if (token.Length == 0)
            {
                await JsonErrorAsync(context.Response, 502, "session_token_missing");
                return;
            }
            // The existing session is logged out under the already-held gate, which is why the
            // method that runs without the gate is called here.
            if (SessionBool("logged_in"))
            {
                // A bootstrap/bind/workbench failure must never downgrade this
                // into an anonymous session: the new CrabCloud session is
                // authenticated before any local workbench continuation.
                await LogoutCurrentSessionUnderTransitionAsync(CancellationToken.None, false);
            }
            // A capabilities array from the client replaces the four default capabilities.
            // Anything else in that field falls back to the defaults.
            var capabilities = input["capabilities"]?.DeepClone() as JsonArray ?? new JsonArray
            {
                "desktop.echo",
                "desktop.system.health",
                "query_weather",
                "scene_automation_json_finalize",
            };
            // The bind call uses the new token. Its result is stored as "binding" without further
            // checks.
            var bind = await CloudPostEnvelopeAsync("/api/v1/shell/instances/bind", token, new JsonObject
            {
                ["instance_code"] = instanceCode,
                ["machine_id"] = machineId,
                ["host_name"] = hostName,
                ["version"] = "0.1.0",
                ["capabilities"] = capabilities,
            });
            // bootstrap is still null here, so ai_gateway falls to the unavailable default when
            // login returns none, and "bootstrap" is stored as null until background
            // initialization.
            JsonObject? bootstrap = null;
            var newSession = new JsonObject
            {
                ["logged_in"] = true,
                ["enterprise_code"] = login?["enterprise_code"]?.DeepClone() ?? enterpriseCode,
                ["user_id"] = login?["user_id"]?.DeepClone() ?? "",
                ["username"] = login?["username"]?.DeepClone() ?? username,
                ["session_token"] = token,
                ["ai_gateway"] = login?["ai_gateway"]?.DeepClone()
                    ?? bootstrap?["ai_gateway"]?.DeepClone()
                    ?? new JsonObject
                    {
                        ["available"] = false,
                        ["managed_by"] = "crabcloud",
                    },
                ["expires_at"] = login?["expires_at"]?.DeepClone(),
                ["binding"] = bind?.DeepClone(),
                ["bootstrap"] = bootstrap?.DeepClone(),
                ["restore_status"] = "refreshing",
                ["core_sync_status"] = "refreshing",
            };
            // Publish the identity (and stale durable surface projection, if
            // present) before the network bootstrap. Authentication must never
            // leave the desktop in its original empty-start loading state.
            SetSession(newSession);
            // Initialization runs detached on the server's stop token. Its outcome does not affect
            // this response.
            _ = Task.Run(
                () => InitializeLoginRuntimeAsync(token, stop.Token),
                CancellationToken.None);
            // The response is built from the new session object, not from a fresh read of the
            // shared session.
            await JsonOkAsync(context.Response, PublicSessionProjection(newSession));
        }
        finally
        {
            accountSessionTransitionGate.Release();
        }
    }

    /// <summary>
    /// Binds the device again with the current token, replaces binding and bootstrap, sets up Core
    /// identity, rebuilds Core sync and presence, then starts catalog sync and service recovery in
    /// the background.
    /// </summary>
    private async Task RebindDeviceAsync(HttpListenerContext context)
    {
        // Checks run on a copy so sessionLock is not held across the network calls that follow.
        var current = CloneSession();
        if (current["logged_in"]?.GetValue<bool>() != true)
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        var token = NodeString(current["session_token"]);
        if (token.Length == 0)
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }

        var identity = options.DeviceIdentity;
        // Reuses the capabilities of the current binding, falling back to two defaults when none
        // are recorded.
        var capabilities = current["binding"]?["instance"]?["capabilities"]?.DeepClone() as JsonArray ?? ["desktop.echo", "desktop.system.health"];
        var bind = await CloudPostEnvelopeAsync(
            "/api/v1/shell/instances/bind",
            token,
            new JsonObject
            {
                ["instance_code"] = identity.InstanceCode,
                ["machine_id"] = identity.MachineID,
                ["host_name"] = identity.HostName,
                ["version"] = "0.1.0",
                ["capabilities"] = capabilities,
                ["metadata"] = new JsonObject
                {
                    ["device_identity_schema"] = identity.Schema,
                },
            });
        // The instance code is URI-escaped because it is placed in the query string.
        var bootstrap = await CloudGetEnvelopeAsync(
            "/api/v1/shell/bootstrap?instance_code=" + Uri.EscapeDataString(identity.InstanceCode),
            token);

        lock (sessionLock)
        {
            session!["binding"] = bind?.DeepClone();
            session["bootstrap"] = bootstrap?.DeepClone();
            // The UI must observe a fact refreshed for the new instance/account
            // pairing. The old account's Core sync and remote presence
            // projection is deliberately discarded.
            session.Remove("core_sync");
            session.Remove("worker_presence");
            SaveSessionUnsafe();
            // A copy is taken under the lock so enterprise code and user id can be read after the
            // lock is released.
            current = session.DeepClone() as JsonObject ?? [];
        }
        SaveBootstrapForCore(bootstrap);
        // Core token from the bind response, or an empty string when the response has none.
        var coreToken = NodeString(bind?["core_credential"]?["token"]);
        // Core identity is configured only when a callback was supplied to the server.
        if (configureCoreIdentityAsync is not null)
        {
            await configureCoreIdentityAsync(
                coreToken,
                NodeString(current["enterprise_code"]),
                identity.InstanceCode,
                NodeString(current["user_id"]),
                CancellationToken.None);
        }
        // Sync is built only after Core identity is configured, with a fresh live snapshot
        // required. Presence is then derived from that result.
        var coreSync = await BuildCoreSyncProjectionAsync(requiresFreshLiveSnapshot: true);
        var presence = await ProjectCoreWorkerPresenceAsync(coreSync);
        // Presence is stored both inside the Core sync projection and, below, at the session's top
        // level.
        coreSync["worker_presence"] = presence.DeepClone();
        lock (sessionLock)
        {
            StoreCoreSyncSuccessUnsafe(coreSync);
            RestoreApplicationCatalogProjectionFromSnapshotUnsafe();
            // Store identity/Core facts first, then refresh the cloud catalog
            // in the background. Rebind must not hold the native control
            // request open while a catalog request is slow or stalls.
            _ = Task.Run(
                () => SynchronizeApplicationCatalogProjectionAsync(),
                CancellationToken.None);
            session!["worker_presence"] = presence.DeepClone();
            SaveSessionUnsafe();
            current = session.DeepClone() as JsonObject ?? [];
        }
        // Service recovery runs detached on the stop token after the session has been saved.
        _ = Task.Run(
            () => RecoverManagedLocalServicesAsync(stop.Token),
            CancellationToken.None);
        await JsonOkAsync(context.Response, PublicSessionProjection(current));
    }

    /// <summary>
    /// Renews the session on demand for a logged-in caller.
    /// </summary>
    private async Task RenewSessionAsync(HttpListenerContext context)
    {
        if (!SessionBool("logged_in"))
        {
            await JsonErrorAsync(context.Response, 401, "session_required");
            return;
        }
        try
        {
            // A false result is reported as 409 and leaves the session as it was. Any exception,
            // from renewal or from writing the response, becomes a 502 that carries the exception
            // message.
            if (!await RenewSessionIfNeededAsync(true, CancellationToken.None))
            {
                await JsonErrorAsync(context.Response, 409, "session_renewal_not_completed");
                return;
            }
            await JsonOkAsync(context.Response, PublicSessionProjection(CloneSession()));
        }
        catch (Exception ex)
        {
            await JsonErrorAsync(context.Response, 502, ExceptionMessage(ex));
        }
    }
}
