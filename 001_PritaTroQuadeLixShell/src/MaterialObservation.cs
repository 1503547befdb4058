/*
 * Turns a workflow output into a personal material observation profile. The method first pulls out
 * the first request source, the first semantic observation with its visual analysis, the geometry
 * evidence and two execution receipts, and throws a coded InvalidOperationException if any is
 * missing. It then requires every copy of the artifact reference and content hash to match the
 * material, and projects the visual analysis into entity and facet arrays. Finally it wraps them
 * with deep-cloned evidence. The helpers turn missing or mistyped nodes into empty strings, empty
 * arrays or zero instead of throwing.
 */
using System.Text.Json.Nodes;

namespace PritaTro.QuadeLix.Shell;

/// <summary>从 shot framework 后已经绑定来源的 ready profile 投影出个人素材真相。</summary>
public static class MaterialObservation
{
    /// <summary>
    /// The material object supplies artifact_ref, sha256 and material_id. The output must hold
    /// request, semantic_proposal, geometry_evidence and both execution receipts as objects. The
    /// temporal sample set and temporal receipt are optional.
    /// </summary>
    public static JsonObject BuildPersonalMaterialObservationProfile(
        JsonObject material,
        string workflowInstanceID,
        JsonObject output)
    {
        // Each required section has its own error code. Only the first object in the sources and
        // observations arrays is used, and later entries are ignored.
        var request = output["request"] as JsonObject
            ?? throw new InvalidOperationException("material_observation_request_missing");
        // A sources value that is missing or not an array throws the same code as an array that
        // holds no object.
        var source = (request["sources"] as JsonArray
                ?? throw new InvalidOperationException("material_observation_source_missing"))
            .OfType<JsonObject>().FirstOrDefault()
            ?? throw new InvalidOperationException("material_observation_source_missing");
        var semantic = output["semantic_proposal"] as JsonObject
            ?? throw new InvalidOperationException("material_observation_semantic_missing");
        var observation = (semantic["observations"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault()
            ?? throw new InvalidOperationException("material_observation_semantic_missing");
        var visual = observation["visual_analysis"] as JsonObject
            ?? throw new InvalidOperationException("material_observation_visual_analysis_missing");
        var geometry = output["geometry_evidence"] as JsonObject
            ?? throw new InvalidOperationException("material_observation_geometry_missing");
        var semanticReceipt = output["semantic_execution_receipt"] as JsonObject
            ?? throw new InvalidOperationException("material_observation_semantic_receipt_missing");
        var geometryReceipt = output["geometry_execution_receipt"] as JsonObject
            ?? throw new InvalidOperationException("material_observation_geometry_receipt_missing");

        var artifactRef = NodeString(material["artifact_ref"]);
        var hash = NormalizeSHA256Reference(NodeString(material["sha256"]));
        // Artifact references are compared exactly, while hashes are compared without regard to
        // case. The hash fields in the source, observation and geometry are not normalized, so
        // they must already carry the "sha256:" prefix to match. Both receipts must be objects
        // with at least one property.
        if (!string.Equals(NodeString(source["artifact_ref"]), artifactRef, StringComparison.Ordinal)
            || !string.Equals(NodeString(source["content_hash"]), hash, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(NodeString(observation["artifact_ref"]), artifactRef, StringComparison.Ordinal)
            || !string.Equals(NodeString(observation["content_hash"]), hash, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(NodeString(geometry["source_artifact_ref"]), artifactRef, StringComparison.Ordinal)
            || !string.Equals(NodeString(geometry["source_content_hash"]), hash, StringComparison.OrdinalIgnoreCase)
            || semanticReceipt.Count == 0
            || geometryReceipt.Count == 0)
        {
            throw new InvalidOperationException("material_observation_source_unbound");
        }

        // Sections that are missing or not objects become empty objects, so later lookups give ""
        // or 0 and the related entity or facet is simply skipped.
        var subject = visual["subject"] as JsonObject ?? [];
        var environment = visual["environment"] as JsonObject ?? [];
        var style = visual["style"] as JsonObject ?? [];
        var composition = visual["composition"] as JsonObject ?? [];
        var lighting = visual["lighting"] as JsonObject ?? [];
        var motion = visual["motion_affordance"] as JsonObject ?? [];
        var salient = visual["salient_objects"] as JsonArray ?? [];
        var visibleText = visual["visible_text"] as JsonArray ?? [];
        var regions = geometry["regions"] as JsonArray ?? [];
        var entities = new JsonArray();
        var facets = new JsonArray();
        // Fixed at 1, this value forms the middle segment of object entity refs; the third salient
        // object becomes material.entity.object.001.003.
        const int timelineIndex = 1;

        // The subject entity takes regions whose role is primary_subject, person or
        // product_silhouette. It is omitted when the description is blank.
        AddMaterialEntity(entities, "material.entity.subject.001",
            NodeString(subject["kind"]), NodeString(subject["description"]),
            MaterialRegionRefs(regions, "primary_subject", "person", "product_silhouette"),
            StringArray(subject["evidence_refs"]), DoubleOrZero(subject["confidence"]));
        // The scene entity always has kind "scene" and links only regions with role
        // background_object.
        AddMaterialEntity(entities, "material.entity.scene.001",
            "scene", NodeString(environment["description"]),
            MaterialRegionRefs(regions, "background_object"),
            StringArray(environment["evidence_refs"]), DoubleOrZero(environment["confidence"]));
        // The counter advances for every salient object, including ones later dropped for a blank
        // name, so object numbers can have gaps.
        var objectIndex = 0;
        foreach (var item in salient.OfType<JsonObject>())
        {
            objectIndex++;
            var label = NodeString(item["name"]);
            AddMaterialEntity(entities, $"material.entity.object.{timelineIndex:000}.{objectIndex:000}",
                FirstNonEmpty(NodeString(item["kind"]), "other"), label,
                MaterialObjectRegionRefs(regions, label),
                StringArray(item["evidence_refs"]), DoubleOrZero(item["confidence"]));
        }

        // Each facet is added only if its joined summary is non-blank. The last argument records
        // whether the summary rests on geometry and semantics together, on semantics alone, or on
        // softer semantic cues.
        AddMaterialFacet(facets, "subject_identity", "人物/主体身份与核心外观",
            JoinNonEmpty(NodeString(subject["description"]), JoinStringArray(subject["appearance_anchors"])),
            StringArray(subject["evidence_refs"]), DoubleOrZero(subject["confidence"]), "geometry_and_semantic");
        AddMaterialFacet(facets, "wardrobe_surface", "服装、饰品或表面材质",
            JoinStringArray(subject["wardrobe_or_surface"]),
            StringArray(subject["evidence_refs"]), DoubleOrZero(subject["confidence"]), "semantic_observation");
        AddMaterialFacet(facets, "environment", "场景与背景环境",
            JoinNonEmpty(NodeString(environment["description"]), JoinStringArray(environment["background_elements"])),
            StringArray(environment["evidence_refs"]), DoubleOrZero(environment["confidence"]), "geometry_and_semantic");
        AddMaterialFacet(facets, "composition", "构图与视角",
            JoinNonEmpty(NodeString(composition["shot_scale"]), NodeString(composition["camera_angle"]),
                NodeString(composition["subject_position"]), NodeString(composition["depth_of_field"])),
            StringArray(composition["evidence_refs"]), DoubleOrZero(composition["confidence"]), "semantic_observation");
        AddMaterialFacet(facets, "palette", "配色", JoinStringArray(style["palette_terms"]),
            StringArray(style["evidence_refs"]), DoubleOrZero(style["confidence"]), "semantic_observation");
        AddMaterialFacet(facets, "lighting", "光线",
            JoinNonEmpty(NodeString(lighting["quality"]), NodeString(lighting["overall_exposure"]), NodeString(lighting["color_temperature"])),
            StringArray(lighting["evidence_refs"]), DoubleOrZero(lighting["confidence"]), "semantic_observation");
        AddMaterialFacet(facets, "visual_style", "视觉风格",
            JoinNonEmpty(NodeString(style["medium"]), JoinStringArray(style["aesthetic_terms"]), NodeString(style["texture"])),
            StringArray(style["evidence_refs"]), DoubleOrZero(style["confidence"]), "semantic_observation");
        AddMaterialFacet(facets, "atmosphere", "氛围",
            JoinNonEmpty(NodeString(environment["weather_or_atmosphere"]), NodeString(environment["time_of_day"])),
            StringArray(environment["evidence_refs"]), DoubleOrZero(environment["confidence"]), "soft_semantic");
        AddMaterialFacet(facets, "motion_language", "动作与运镜倾向",
            JoinNonEmpty(JoinStringArray(motion["plausible_subject_motion"]),
                JoinStringArray(motion["plausible_camera_motion"]), NodeString(motion["max_recommended_motion"])),
            StringArray(motion["evidence_refs"]), DoubleOrZero(motion["confidence"]), "semantic_observation");
        // The facet is attempted when there is visible text or a logo or visible_text region. Its
        // summary is built only from the text entries, so with regions alone the summary is empty
        // and AddMaterialFacet drops the facet. DefaultIfEmpty makes the confidence 0 when there
        // are no text entries.
        if (visibleText.Count > 0 || MaterialRegionRefs(regions, "logo", "visible_text").Count > 0)
        {
            AddMaterialFacet(facets, "text_logo", "文字与标识",
                string.Join("、", visibleText.OfType<JsonObject>().Select(item => NodeString(item["text"])).Where(value => value.Length > 0)),
                visibleText.OfType<JsonObject>().SelectMany(item => StringArray(item["evidence_refs"])).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToArray(),
                visibleText.OfType<JsonObject>().Select(item => DoubleOrZero(item["confidence"])).DefaultIfEmpty().Max(),
                "geometry_and_semantic");
        }

        // observation_id is a fresh GUID and analyzed_at is the current UTC time, so two calls on
        // identical input give different profiles.
        var profile = new JsonObject
        {
            ["schema"] = "wincrabshell.personal_material_observation.v1",
            ["observation_id"] = $"matobs_{Guid.NewGuid():N}",
            ["material_id"] = NodeString(material["material_id"]),
            ["source_artifact_ref"] = artifactRef,
            ["source_content_hash"] = hash,
            ["media_type"] = NodeString(source["media_type"]),
            ["workflow_id"] = NodeString(source["media_type"]) == "video"
                ? "personal_material_video_observation" : "personal_material_image_observation",
            ["workflow_version"] = 1,
            ["workflow_instance_id"] = workflowInstanceID,
            ["analysis_profile"] = "common_visual_observation",
            ["analysis_profile_version"] = 1,
            ["status"] = "ready",
            ["entities"] = entities,
            ["facets"] = facets,
            ["semantic_category"] = NodeString(visual["semantic_category"]),
            ["semantic_subtype"] = NodeString(visual["semantic_subtype"]),
            ["unknowns"] = visual["unknowns"]?.DeepClone() ?? new JsonArray(),
            ["overall_confidence"] = DoubleOrZero(visual["overall_confidence"]),
            ["analyzed_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["evidence"] = new JsonObject
            {
                ["semantic_proposal"] = semantic.DeepClone(),
                ["geometry_evidence"] = geometry.DeepClone(),
                ["semantic_execution_receipt"] = semanticReceipt.DeepClone(),
                ["geometry_execution_receipt"] = geometryReceipt.DeepClone()
            }
        };
        // The cast cannot fail because the evidence object was placed in the profile just above.
        var evidence = (JsonObject)profile["evidence"]!;
        // Temporal evidence is copied only when present as objects, so image outputs without it
        // still produce a profile.
        if (output["temporal_sample_set"] is JsonObject temporalSampleSet)
            evidence["temporal_sample_set"] = temporalSampleSet.DeepClone();
        if (output["temporal_execution_receipt"] is JsonObject temporalReceipt)
            evidence["temporal_execution_receipt"] = temporalReceipt.DeepClone();
        return profile;
    }

    /// <summary>
    /// The value is trimmed, lowercased and given a "sha256:" prefix if it lacks one. It must then
    /// be exactly 71 characters, which is the prefix plus 64 hex digits. For example, "ABCD…" with
    /// 64 hex digits becomes "sha256:abcd…"; anything else becomes "".
    /// </summary>
    private static string NormalizeSHA256Reference(string value)
    {
        value = value.Trim().ToLowerInvariant();
        value = value.StartsWith("sha256:", StringComparison.Ordinal) ? value : "sha256:" + value;
        return value.Length == 71 && value.StartsWith("sha256:", StringComparison.Ordinal)
            && value.AsSpan(7).IndexOfAnyExcept("0123456789abcdef".AsSpan()) < 0
                ? value : "";
    }

    /// <summary>
    /// Confidences are clamped to 0–1, so 1.4 becomes 1 and -0.2 becomes 0. A missing node gives 0,
    /// and a node that cannot be read as a double, such as a string, also gives 0 through the
    /// catch.
    /// </summary>
    private static double DoubleOrZero(JsonNode? node)
    {
        try { return Math.Clamp(node?.GetValue<double>() ?? 0, 0, 1); }
        catch { return 0; }
    }

    /// <summary>
    /// A non-array gives an empty array. Elements go through NodeString, so a number 5 becomes "5".
    /// Empty results are dropped and duplicates removed, keeping the first-seen order.
    /// </summary>
    private static string[] StringArray(JsonNode? node)
    {
        return node is JsonArray array
            ? array.Select(NodeString).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToArray()
            : [];
    }

    /// <summary>
    /// Items are joined with the Chinese enumeration comma; an empty or missing array gives "".
    /// </summary>
    private static string JoinStringArray(JsonNode? node) => string.Join("、", StringArray(node));

    /// <summary>
    /// Parts are trimmed, blanks and exact duplicates are removed, and the rest are joined with a
    /// full-width semicolon. For example, ("wide", " ", "wide", "low") gives "wide；low".
    /// </summary>
    private static string JoinNonEmpty(params string[] values)
    {
        return string.Join("；", values.Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal));
    }

    /// <summary>
    /// This collects region_id values, in region order, for regions whose role exactly matches one
    /// of the given roles. Unlike MaterialObjectRegionRefs, it does not drop empty ids or
    /// duplicates.
    /// </summary>
    private static JsonArray MaterialRegionRefs(JsonArray regions, params string[] roles)
    {
        var roleSet = new HashSet<string>(roles, StringComparer.Ordinal);
        return new JsonArray(regions.OfType<JsonObject>()
            .Where(region => roleSet.Contains(NodeString(region["role"])))
            .Select(region => JsonValue.Create(NodeString(region["region_id"])))
            .Where(value => value is not null).ToArray());
    }

    /// <summary>
    /// Regions are matched by label after trimming both sides and ignoring case. Empty region ids
    /// are dropped and duplicates removed before the ids are wrapped as JSON values.
    /// </summary>
    private static JsonArray MaterialObjectRegionRefs(JsonArray regions, string label)
    {
        return new JsonArray(regions.OfType<JsonObject>()
            .Where(region => string.Equals(NodeString(region["label"]).Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(region => NodeString(region["region_id"]))
            .Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).Select(value => JsonValue.Create(value)).ToArray());
    }

    private static void AddMaterialEntity(JsonArray entities, string entityRef, string kind, string label,
        JsonArray regionRefs, string[] evidenceRefs, double confidence)
    {
        // A blank label means there is nothing to describe, so no entity is added. A blank kind
        // falls back to "other". The regionRefs array is attached directly, which works because
        // each caller passes a freshly built array with no parent.
        if (label.Trim().Length == 0) return;
        entities.Add(new JsonObject
        {
            ["entity_ref"] = entityRef,
            ["kind"] = kind.Trim().Length > 0 ? kind.Trim() : "other",
            ["label"] = label.Trim(),
            ["region_refs"] = regionRefs,
            ["evidence_refs"] = new JsonArray(evidenceRefs.Select(value => JsonValue.Create(value)).ToArray()),
            ["confidence"] = confidence
        });
    }

    private static void AddMaterialFacet(JsonArray facets, string facetCode, string displayName,
        string summary, string[] evidenceRefs, double confidence, string evidenceLevel)
    {
        // A facet whose summary trims to empty is skipped, so the facets list contains only
        // sections that had usable text.
        if (summary.Trim().Length == 0) return;
        facets.Add(new JsonObject
        {
            ["facet_code"] = facetCode,
            ["display_name"] = displayName,
            ["summary"] = summary.Trim(),
            ["evidence_refs"] = new JsonArray(evidenceRefs.Select(value => JsonValue.Create(value)).ToArray()),
            ["confidence"] = confidence,
            ["evidence_level"] = evidenceLevel
        });
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or "" when there is none.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return "";
    }

    /// <summary>
    /// A string node is returned unchanged. Any other node makes GetValue&lt;string&gt; throw, and
    /// the catch returns its JSON text instead, so 42 gives "42" and an object gives its serialized
    /// form.
    /// </summary>
    private static string NodeString(JsonNode? node)
    {
        if (node is null) return "";
        try { return node.GetValue<string>() ?? ""; }
        catch { return node.ToJsonString(); }
    }
}
