/*
 * Maps the shell's unversioned video-production API paths to backend paths and sorts backend paths
 * by how they must be handled. CloudRoutes sends nineteen local paths to matching /api/v1 paths,
 * and CoreRoutes sends two other paths to a /pritatro/v1 root; no key appears in both maps. The
 * two predicates test the translated /api/v1 value, not the local key, so they match only paths
 * that have already gone through CloudRoutes.
 */
namespace PritaTro.QuadeLix.Shell;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

public static class ApplicationRoutes
{
    /// <summary>
    /// Matches exact, case-sensitive strings only. The local form
    /// /api/video-production/manifests/plan returns false, and so does a trailing slash, a query
    /// string or null. Each of the six paths here is a value in CloudRoutes.
    /// </summary>
    public static bool IsLongRunningCloudPath(string cloudPath)
    {
        return string.Equals(cloudPath, "/api/v1/video-production/source-observations", StringComparison.Ordinal)
            || string.Equals(cloudPath, "/api/v1/video-production/input-baselines", StringComparison.Ordinal)
            || string.Equals(cloudPath, "/api/v1/video-production/treatments/proposals", StringComparison.Ordinal)
            || string.Equals(cloudPath, "/api/v1/video-production/manifests/plan", StringComparison.Ordinal)
            || string.Equals(cloudPath, "/api/v1/video-production/changes/plan", StringComparison.Ordinal)
            || string.Equals(cloudPath, "/api/v1/video-production/changes/revise-manifest", StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses the same exact-match rule as above. The manifests/plan, changes/plan and
    /// changes/revise-manifest paths are in both this set and the long-running set. The requests
    /// path is only in this set, while source-observations, input-baselines and
    /// treatments/proposals are only in the long-running set.
    /// </summary>
    public static bool RequiresOwnedArtifactValidation(string cloudPath)
    {
        return string.Equals(cloudPath, "/api/v1/video-production/requests", StringComparison.Ordinal)
            || string.Equals(cloudPath, "/api/v1/video-production/manifests/plan", StringComparison.Ordinal)
            || string.Equals(cloudPath, "/api/v1/video-production/changes/plan", StringComparison.Ordinal)
            || string.Equals(cloudPath, "/api/v1/video-production/changes/revise-manifest", StringComparison.Ordinal);
    }

    /// <summary>
    /// The ReadOnlyDictionary wrapper stops the shared static map from being changed through this
    /// property. The ordinal comparer makes lookups case-sensitive, so
    /// /API/video-production/requests finds nothing.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CloudRoutes { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["/api/video-production/requests"] = "/api/v1/video-production/requests",
            ["/api/video-production/creation-templates"] = "/api/v1/video-production/creation-templates",
            ["/api/video-production/creation-modes"] = "/api/v1/video-production/creation-modes",
            ["/api/video-production/source-observations"] = "/api/v1/video-production/source-observations",
            ["/api/video-production/source-mode-catalog"] = "/api/v1/video-production/source-mode-catalog",
            ["/api/video-production/focus-catalog"] = "/api/v1/video-production/focus-catalog",
            ["/api/video-production/generation-options"] = "/api/v1/video-production/generation-options",
            ["/api/video-production/text-to-video/music-source/prepare"] = "/api/v1/video-production/text-to-video/music-source/prepare",
            ["/api/video-production/input-baselines"] = "/api/v1/video-production/input-baselines",
            ["/api/video-production/treatments/proposals"] = "/api/v1/video-production/treatments/proposals",
            ["/api/video-production/treatments/approve"] = "/api/v1/video-production/treatments/approve",
            ["/api/video-production/manifests/plan"] = "/api/v1/video-production/manifests/plan",
            ["/api/video-production/manifests/approve"] = "/api/v1/video-production/manifests/approve",
            ["/api/video-production/manifests/detail"] = "/api/v1/video-production/manifests/detail",
            ["/api/video-production/shot-generation/authorize"] = "/api/v1/video-production/shot-generation/authorize",
            ["/api/video-production/changes/plan"] = "/api/v1/video-production/changes/plan",
            ["/api/video-production/changes/confirm"] = "/api/v1/video-production/changes/confirm",
            ["/api/video-production/changes/revise-manifest"] = "/api/v1/video-production/changes/revise-manifest",
            ["/api/video-production/changes/detail"] = "/api/v1/video-production/changes/detail",
        });

    /// <summary>
    /// Unlike CloudRoutes, these targets drop the /api prefix and use a different versioned root,
    /// so neither predicate above ever matches them.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CoreRoutes { get; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["/api/video-production/shot-sequence"] = "/pritatro/v1/video/production/shot-sequence",
            ["/api/video-production/progress"] = "/pritatro/v1/video/production/progress",
        });
}
