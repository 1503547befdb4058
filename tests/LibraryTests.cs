/*
 * xUnit tests that pin down the shell library's contracts: route tables matched by exact,
 * case-sensitive path, legacy creation drafts turned into stamped requests, Core replies for
 * shot-sequence prepare and complete read into result-or-error pairs, material observation
 * profiles built from bound workflow output, and software-robot capabilities gated on configured
 * tools. Each test builds JSON with System.Text.Json.Nodes, calls one static entry point, and
 * checks fields or exception messages. The two material tests share the BoundMaterial fixture, and
 * each case takes a fresh copy so that mutations never leak between cases.
 */
using System.Text.Json.Nodes;
using PritaTro.QuadeLix.Shell;
using BlueCrabShell = PritaTro.BlueCrab.Shell;
using QuadeLixRoutes = PritaTro.QuadeLix.Shell.ApplicationRoutes;

namespace PritaTro.CrabShellWin.Tests;

public class LibraryTests
{
    /// <summary>
    /// A "sha256:" prefix followed by 64 lowercase hex digits; the material fixture uses it as the
    /// content hash that every piece of evidence must agree on.
    /// </summary>
    private static readonly string Hash = "sha256:" + new string('a', 64);

    [Fact]
    public void RouteTablesMatchExactPathsOnly()
    {
        // Only the exact versioned paths count as long-running; the unversioned form and a
        // trailing slash both miss.
        Assert.True(QuadeLixRoutes.IsLongRunningCloudPath("/api/v1/video-production/source-observations"));
        Assert.True(QuadeLixRoutes.IsLongRunningCloudPath("/api/v1/video-production/changes/plan"));
        Assert.False(QuadeLixRoutes.IsLongRunningCloudPath("/api/v1/video-production/requests"));
        Assert.False(QuadeLixRoutes.IsLongRunningCloudPath("/api/video-production/changes/plan"));
        Assert.False(QuadeLixRoutes.IsLongRunningCloudPath("/api/v1/video-production/changes/plan/"));
        // Owned-artifact validation covers requests and manifest planning but not source
        // observations, and the uppercase "/API" variant shows the match is case-sensitive.
        Assert.True(QuadeLixRoutes.RequiresOwnedArtifactValidation("/api/v1/video-production/requests"));
        Assert.True(QuadeLixRoutes.RequiresOwnedArtifactValidation("/api/v1/video-production/manifests/plan"));
        Assert.False(QuadeLixRoutes.RequiresOwnedArtifactValidation("/api/v1/video-production/source-observations"));
        Assert.False(QuadeLixRoutes.RequiresOwnedArtifactValidation("/API/v1/video-production/requests"));

        // CloudRoutes maps an unversioned /api path to its /api/v1 twin. Shot-sequence is absent
        // here but present in CoreRoutes, and requests is the reverse, so for these keys each path
        // has one destination.
        Assert.Equal("/api/v1/video-production/changes/revise-manifest", QuadeLixRoutes.CloudRoutes["/api/video-production/changes/revise-manifest"]);
        Assert.False(QuadeLixRoutes.CloudRoutes.ContainsKey("/api/Video-Production/requests"));
        Assert.False(QuadeLixRoutes.CloudRoutes.ContainsKey("/api/video-production/shot-sequence"));
        Assert.Equal("/pritatro/v1/video/production/shot-sequence", QuadeLixRoutes.CoreRoutes["/api/video-production/shot-sequence"]);
        Assert.False(QuadeLixRoutes.CoreRoutes.ContainsKey("/api/video-production/requests"));

        // The BlueCrab Core table follows the same exact-key rule: trailing-slash and mixed-case
        // variants are not keys.
        Assert.Equal("/pritatro/v1/software-robot/web-recordings/stop", BlueCrabShell.ApplicationRoutes.CoreRoutes["/api/software-robot/web-recordings/stop"]);
        Assert.False(BlueCrabShell.ApplicationRoutes.CoreRoutes.ContainsKey("/api/software-robot/catalog/"));
        Assert.False(BlueCrabShell.ApplicationRoutes.CoreRoutes.ContainsKey("/api/Software-Robot/catalog"));
    }

    [Fact]
    public void LegacyCreationRequestRefusesAuthorityFieldsAndStampsThem()
    {
        var resolved = new List<string>();
        // Records every application id it is given, so the test can prove the resolver is skipped
        // on refusal and called once on success.
        JsonObject Resolve(string applicationID)
        {
            resolved.Add(applicationID);
            return new JsonObject { ["projection_id"] = "proj-1", ["user_id"] = 42, ["experience_ref"] = new JsonObject { ["id"] = "exp-1" } };
        }

        // Each field is present only with a null value, so the refusal depends on the key being
        // present, not on its value.
        foreach (var field in new[] { "schema", "request_id", "submission_id", "application_id", "creation_experience_projection_ref" })
        {
            var error = Assert.Throws<InvalidDataException>(() => LegacyCreationInput.Build(new JsonObject { ["prompt"] = "p", [field] = null }, "app", "d", "s", Resolve));
            Assert.Equal("video_creation_draft_authority_field_forbidden", error.Message);
        }
        // Every refusal happens before the resolver is reached.
        Assert.Empty(resolved);

        var draft = new JsonObject { ["prompt"] = "a crab", ["options"] = new JsonObject { ["length"] = 5 } };
        // The third and fourth arguments are stamped with prefixes: "abc" becomes request-abc and
        // "try-2" becomes submission-try-2.
        var request = LegacyCreationInput.Build(draft, "app-7", "abc", "try-2", Resolve);
        Assert.Equal(["app-7"], resolved);
        // The draft still has its two keys, so Build writes its stamps into a new object rather
        // than into the caller's draft.
        Assert.Equal(2, draft.Count);
        Assert.Equal(5, request["options"]!["length"]!.GetValue<int>());
        Assert.Equal("wincrabshell.video_creation_request.v2", request["schema"]!.GetValue<string>());
        Assert.Equal(("request-abc", "submission-try-2", "app-7"),
            (request["request_id"]!.GetValue<string>(), request["submission_id"]!.GetValue<string>(), request["application_id"]!.GetValue<string>()));
        var projectionRef = request["creation_experience_projection_ref"]!;
        Assert.Equal("wincrabshell.shell_creation_experience_projection_ref.v1", projectionRef["schema"]!.GetValue<string>());
        Assert.Equal(("proj-1", 42, "exp-1"), (projectionRef["projection_id"]!.GetValue<string>(), projectionRef["user_id"]!.GetValue<int>(), projectionRef["experience_ref"]!["id"]!.GetValue<string>()));
        // The projection ref carries only what the resolver gave, plus its own schema; no
        // expires_at is invented.
        Assert.Null(projectionRef["expires_at"]);

        // An empty draft gets as far as the resolver, and a projection carrying only projection_id
        // is refused with its own error code.
        var missingExperience = Assert.Throws<InvalidDataException>(() => LegacyCreationInput.Build(new JsonObject(), "app", "d", "s", _ => new JsonObject { ["projection_id"] = "p" }));
        Assert.Equal("shell_creation_experience_projection_invalid", missingExperience.Message);
    }

    [Fact]
    public void ShotSequencePrepareAndCompleteReadCoreReplies()
    {
        var bootstrap = new JsonObject { ["plan"] = "p" };
        // A code of 0, 200 or no code at all all count as success when the flag is true.
        foreach (var code in new JsonNode?[] { 0, 200, null })
        {
            var (result, error) = ShotSequenceInput.Prepare(new JsonObject { ["code"] = code, ["data"] = new JsonObject { ["bootstrap"] = bootstrap.DeepClone() } }, true);
            Assert.Null(error);
            Assert.Equal("p", result!["bootstrap"]!["plan"]!.GetValue<string>());
        }
        // A failing code with msg " quota " yields the trimmed text "quota".
        Assert.Equal("quota", ShotSequenceInput.Prepare(new JsonObject { ["code"] = 500, ["msg"] = " quota ", ["data"] = new JsonObject { ["bootstrap"] = bootstrap.DeepClone() } }, true).Error);
        // Code 0 with no bootstrap in data is still an error; a blank msg falls back to the
        // message field.
        Assert.Equal("from message", ShotSequenceInput.Prepare(new JsonObject { ["code"] = 0, ["msg"] = "", ["message"] = "from message", ["data"] = new JsonObject() }, true).Error);
        // With the flag false, even a well-formed success reply with no msg yields the fixed
        // fallback text.
        Assert.Equal("整片镜头执行计划准备失败。", ShotSequenceInput.Prepare(new JsonObject { ["code"] = 0, ["data"] = new JsonObject { ["bootstrap"] = bootstrap.DeepClone() } }, false).Error);
        // A null reply also yields that same fallback.
        Assert.Equal("整片镜头执行计划准备失败。", ShotSequenceInput.Prepare(null, true).Error);
        // A msg that is an object is reported as its compact JSON text.
        Assert.Equal("{\"reason\":\"x\"}", ShotSequenceInput.Prepare(new JsonObject { ["code"] = 1, ["msg"] = new JsonObject { ["reason"] = "x" } }, true).Error);

        // Complete returns the data object itself; a missing code counts as success.
        Assert.Equal("t-1", ShotSequenceInput.Complete(new JsonObject { ["data"] = new JsonObject { ["task_id"] = "t-1" } }, true).Result!["task_id"]!.GetValue<string>());
        // A success reply with no data yields an empty object rather than a null result.
        var empty = ShotSequenceInput.Complete(new JsonObject { ["code"] = 0 }, true);
        Assert.Equal((0, null), (empty.Result!.AsObject().Count, empty.Error));
        // With the flag false, Complete reports msg when one is present and returns no result.
        Assert.Equal((null, "busy"), ShotSequenceInput.Complete(new JsonObject { ["msg"] = "busy", ["data"] = new JsonObject() }, false));
        // A null reply yields Complete's own fallback, which differs from Prepare's.
        Assert.Equal("Core 无法启动整片镜头任务。", ShotSequenceInput.Complete(null, true).Error);
    }

    /// <summary>
    /// Builds a material whose request source, semantic observation and geometry evidence all name
    /// art-1 with the same digest in mixed case, and whose receipts are non-empty objects. The
    /// visual analysis is seeded with edge cases: confidences of 1.7 and -0.2, blank and duplicate
    /// anchors, a blank object name, a repeated lighting part and a blank text item.
    /// </summary>
    private static (JsonObject Material, JsonObject Output) BoundMaterial(string mediaType = "image")
    {
        var material = new JsonObject { ["material_id"] = "mat-1", ["artifact_ref"] = "art-1", ["sha256"] = new string('A', 64) };
        var output = new JsonObject
        {
            ["request"] = new JsonObject { ["sources"] = new JsonArray(new JsonObject { ["artifact_ref"] = "art-1", ["content_hash"] = Hash, ["media_type"] = mediaType }) },
            ["semantic_proposal"] = new JsonObject
            {
                ["observations"] = new JsonArray(new JsonObject
                {
                    ["artifact_ref"] = "art-1",
                    ["content_hash"] = Hash.ToUpperInvariant().Replace("SHA256:", "sha256:"),
                    ["visual_analysis"] = new JsonObject
                    {
                        ["subject"] = new JsonObject { ["kind"] = "person", ["description"] = "a cook", ["appearance_anchors"] = new JsonArray("apron", "", "apron"), ["evidence_refs"] = new JsonArray("e1"), ["confidence"] = 1.7 },
                        ["salient_objects"] = new JsonArray(
                            new JsonObject { ["name"] = "Pan", ["confidence"] = -0.2 },
                            new JsonObject { ["name"] = " " },
                            new JsonObject { ["name"] = "knife", ["kind"] = "tool" }),
                        ["lighting"] = new JsonObject { ["quality"] = "soft", ["overall_exposure"] = "soft" },
                        ["visible_text"] = new JsonArray(new JsonObject { ["text"] = "SALE", ["confidence"] = 0.4, ["evidence_refs"] = new JsonArray("e2") }, new JsonObject { ["text"] = "", ["confidence"] = 0.9 }),
                        ["overall_confidence"] = "high",
                    },
                }),
            },
            ["geometry_evidence"] = new JsonObject
            {
                ["source_artifact_ref"] = "art-1",
                ["source_content_hash"] = Hash,
                ["regions"] = new JsonArray(
                    new JsonObject { ["region_id"] = "r1", ["role"] = "person" },
                    new JsonObject { ["region_id"] = "r2", ["role"] = "other", ["label"] = " pan " },
                    new JsonObject { ["region_id"] = "r3", ["role"] = "logo" }),
            },
            ["semantic_execution_receipt"] = new JsonObject { ["id"] = "s" },
            ["geometry_execution_receipt"] = new JsonObject { ["id"] = "g" },
        };
        return (material, output);
    }

    [Fact]
    public void MaterialObservationBindsTheSourceAndProjectsEntitiesAndFacets()
    {
        var (material, output) = BoundMaterial();
        var profile = MaterialObservation.BuildPersonalMaterialObservationProfile(material, "wf-1", output);
        // The workflow id is chosen from the source media type, here image; the passed "wf-1"
        // becomes workflow_instance_id.
        Assert.Equal((Hash, "personal_material_image_observation", "wf-1"),
            (profile["source_content_hash"]!.GetValue<string>(), profile["workflow_id"]!.GetValue<string>(), profile["workflow_instance_id"]!.GetValue<string>()));
        var entities = profile["entities"]!.AsArray().Select(node => node!).ToArray();
        // The blank-named second object is skipped but keeps its number; the scene has no description.
        Assert.Equal(["material.entity.subject.001", "material.entity.object.001.001", "material.entity.object.001.003"], entities.Select(entity => entity["entity_ref"]!.GetValue<string>()));
        // A subject confidence of 1.7 is clamped to 1.0, and the person subject is linked to r1,
        // the person-role region.
        Assert.Equal((1.0, "r1"), (entities[0]["confidence"]!.GetValue<double>(), entities[0]["region_refs"]![0]!.GetValue<string>()));
        // "Pan" has no kind, so it becomes "other"; its -0.2 confidence is clamped to 0.0, and it
        // is linked to r2, the other-role region labelled pan.
        Assert.Equal(("other", 0.0, "r2"), (entities[1]["kind"]!.GetValue<string>(), entities[1]["confidence"]!.GetValue<double>(), entities[1]["region_refs"]![0]!.GetValue<string>()));
        Assert.Equal("tool", entities[2]["kind"]!.GetValue<string>());
        var facets = profile["facets"]!.AsArray().ToDictionary(node => node!["facet_code"]!.GetValue<string>(), node => node!);
        // Blank facets are left out; parts are trimmed, joined and de-duplicated; the text facet
        // joins the non-blank texts and takes the highest per-item confidence.
        Assert.Equal(["subject_identity", "lighting", "text_logo"], facets.Keys);
        // The subject summary joins the description and the single non-blank "apron" with a
        // fullwidth semicolon, and the two "soft" lighting parts collapse to one.
        Assert.Equal(("a cook；apron", "soft", "SALE"), (facets["subject_identity"]["summary"]!.GetValue<string>(), facets["lighting"]["summary"]!.GetValue<string>(), facets["text_logo"]["summary"]!.GetValue<string>()));
        // max(0.4, 0.9) gives 0.9 even though the 0.9 item's text is blank and left out of the
        // summary.
        Assert.Equal(0.9, facets["text_logo"]["confidence"]!.GetValue<double>());
        // The overall_confidence "high" is not a number and comes out as 0.0.
        Assert.Equal(0.0, profile["overall_confidence"]!.GetValue<double>());
        // An image source carries no temporal sample set into the evidence.
        Assert.False(profile["evidence"]!.AsObject().ContainsKey("temporal_sample_set"));

        (material, output) = BoundMaterial("video");
        // For a video source the temporal sample set from the output is carried into the evidence.
        output["temporal_sample_set"] = new JsonObject { ["frames"] = 3 };
        profile = MaterialObservation.BuildPersonalMaterialObservationProfile(material, "wf-2", output);
        Assert.Equal("personal_material_video_observation", profile["workflow_id"]!.GetValue<string>());
        Assert.Equal(3, profile["evidence"]!["temporal_sample_set"]!["frames"]!.GetValue<int>());
        // Changing the output after the build leaves the profile at 3, so the evidence holds a
        // copy, not the same node.
        output["temporal_sample_set"]!["frames"] = 4;
        Assert.Equal(3, profile["evidence"]!["temporal_sample_set"]!["frames"]!.GetValue<int>());
    }

    [Fact]
    public void MaterialObservationRefusesUnboundOrMissingEvidence()
    {
        // Each case breaks one link in a fresh fixture. The bound cases show that artifact refs
        // compare case-sensitively, that an empty receipt object counts as unbound, and that a
        // receipt of the wrong JSON kind counts as missing.
        var cases = new (string Error, Action<JsonObject, JsonObject> Break)[]
        {
            ("material_observation_source_unbound", (_, output) => output["request"]!["sources"]![0]!["artifact_ref"] = "art-2"),
            ("material_observation_source_unbound", (_, output) => output["semantic_proposal"]!["observations"]![0]!["artifact_ref"] = "ART-1"),
            ("material_observation_source_unbound", (_, output) => output["geometry_evidence"]!["source_content_hash"] = "sha256:" + new string('b', 64)),
            ("material_observation_source_unbound", (material, _) => material["sha256"] = "not-a-hash"),
            ("material_observation_source_unbound", (_, output) => output["geometry_execution_receipt"] = new JsonObject()),
            ("material_observation_request_missing", (_, output) => output.Remove("request")),
            ("material_observation_source_missing", (_, output) => output["request"]!["sources"] = new JsonArray()),
            ("material_observation_semantic_missing", (_, output) => output["semantic_proposal"]!["observations"] = new JsonArray()),
            ("material_observation_visual_analysis_missing", (_, output) => output["semantic_proposal"]!["observations"]![0]!.AsObject().Remove("visual_analysis")),
            ("material_observation_geometry_missing", (_, output) => output.Remove("geometry_evidence")),
            ("material_observation_semantic_receipt_missing", (_, output) => output["semantic_execution_receipt"] = new JsonArray()),
        };
        foreach (var (expected, breakIt) in cases)
        {
            // A fresh fixture per case keeps every break isolated, so each expected message is
            // traced to one cause.
            var (material, output) = BoundMaterial();
            breakIt(material, output);
            // These failures surface as InvalidOperationException, whereas refused creation drafts
            // throw InvalidDataException.
            var error = Assert.Throws<InvalidOperationException>(() => MaterialObservation.BuildPersonalMaterialObservationProfile(material, "wf", output));
            Assert.Equal(expected, error.Message);
        }
    }

    [Fact]
    public void SoftwareRobotCapabilitiesFollowTheConfiguredTools()
    {
        // The number of capabilities added when no tool path is configured.
        var baseCapabilities = 9;
        // The settings lookup knows only the two tool keys and throws on any other, so
        // AddCapabilities reading another setting fails the test; the existence probe logs each
        // path it is asked about.
        List<string> Capabilities(string codex, string browser, Func<string, bool> exists, List<string>? lookedUp = null)
        {
            var added = new List<string>();
            BlueCrabShell.ApplicationCapabilities.AddCapabilities(added.Add,
                key => key switch { "codex_cli" => codex, "software_robot_web_browser" => browser, _ => throw new ArgumentException(key) },
                path => { lookedUp?.Add(path); return exists(path); });
            return added;
        }

        var lookups = new List<string>();
        // Blank paths are never probed, which the empty lookup list shows.
        var none = Capabilities("", "", _ => true, lookups);
        Assert.Equal(baseCapabilities, none.Count);
        Assert.Contains("software_robot.execute", none);
        Assert.Empty(lookups);

        // The browser alone adds nothing; the assistant alone adds repair; both add exploring and authoring.
        Assert.Equal(none, Capabilities("/t/codex", "/t/chrome.exe", path => path != "/t/codex"));
        // Sequence equality makes order part of the contract: the repair pair follows the base
        // capabilities.
        Assert.Equal(none.Concat(["software_robot.definition.repair", "software_robot_codex_repair"]), Capabilities("/t/codex", "/t/chrome.exe", path => path == "/t/codex"));
        // With both tools present, repair, explore and author are appended in that order.
        Assert.Equal(none.Concat(["software_robot.definition.repair", "software_robot_codex_repair", "software_robot.system.explore", "software_robot_codex_explore_system", "software_robot.demonstration.author", "software_robot_codex_author"]),
            Capabilities("/t/codex", "/t/chrome.exe", _ => true));
    }
}
