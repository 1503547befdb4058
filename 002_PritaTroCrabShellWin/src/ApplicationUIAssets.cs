/*
 * Checks catalog entries and UI bundle descriptions, and maps declared bundle files to paths under
 * a cache root. Resolve calls ResolveInstalledManifest to find the single enabled installation for
 * the enterprise and instance, confirm that its version is authorized and fetch the matching
 * manifest. Validate then checks the bundle that manifest declares. FilePath validates the bundle
 * again on each call and turns one declared file into root/app/version/ui/bundle_version/file.
 * ValidPath, Text and Strings are shared helpers that the installer and the action transport also
 * use.
 */
using System.Linq; using System.Text.Json.Nodes; using System.Security.Cryptography; using System.Net; namespace PritaTro.CrabShellWin;
// ApplicationUIAssets applies the catalog-authorized UI projection. It
// accepts no declared filesystem path and resolves only manifest-declared,
// bound, reparse-point-free files inside the local CrabShellWin cache.
internal static class ApplicationUIAssets
{
    /// <summary>
    /// Each slash-separated segment must start with a letter, digit, underscore or hyphen and must
    /// not end with a dot. That refuses empty segments, . and .., leading or trailing slashes,
    /// backslashes and colons; ui/app.js passes and ui/../x fails.
    /// </summary>
    internal static bool ValidPath(string value)=>value.Length>0&&value.Split('/').All(s=>System.Text.RegularExpressions.Regex.IsMatch(s,"^[A-Za-z0-9_-][A-Za-z0-9_.-]*$")&&!s.EndsWith('.'));
    internal static JsonObject Resolve(JsonObject catalog,string applicationID,string enterprise,string instance)
    {
        var manifest = ResolveInstalledManifest(catalog,applicationID,enterprise,instance);
        var bundle = manifest["entry"]?["asset_bundle"] as JsonObject ?? throw new System.InvalidOperationException("application_ui_not_declared");
        Validate(bundle);
        return new JsonObject{["application_id"]=applicationID,["application_version"]=Text(manifest["version"]),["bundle"]=bundle.DeepClone()};
    }
    internal static JsonObject ResolveInstalledManifest(JsonObject catalog,string applicationID,string enterprise,string instance)
    {
        // Identity strings become folder names and part of a lookup key, so each must be a single
        // path segment.
        if(!ValidPath(applicationID)||applicationID.Contains('/'))throw new System.InvalidOperationException("application_ui_identity_invalid");
        var installations=(catalog["installations"] as JsonArray)?.OfType<JsonObject>().Where(i=>Text(i["application_id"])==applicationID).ToArray()??System.Array.Empty<JsonObject>();
        if(installations.Length!=1||installations[0]["enabled"]?.GetValue<bool>()!=true||Text(installations[0]["enterprise_code"])!=enterprise||string.IsNullOrWhiteSpace(Text(installations[0]["instance_code"]))||Text(installations[0]["instance_code"])!=instance)throw new System.InvalidOperationException("application_ui_installation_scope_invalid");
        var version=Text(installations[0]["application_version"]); if(!ValidPath(version)||version.Contains('/'))throw new System.InvalidOperationException("application_ui_identity_invalid");
        if(catalog["authorizations"]?[$"{applicationID}@{version}"]?.GetValue<bool>()!=true)throw new System.InvalidOperationException("application_ui_not_authorized");
        // Several catalog items with the same id and version count as unavailable, not as a
        // choice.
        var manifests=(catalog["items"] as JsonArray)?.OfType<JsonObject>().Select(i=>i["manifest"] as JsonObject).Where(m=>m!=null&&Text(m["application_id"])==applicationID&&Text(m["version"])==version).ToArray()??System.Array.Empty<JsonObject>();
        if(manifests.Length!=1)throw new System.InvalidOperationException("application_ui_manifest_unavailable");
        return manifests[0].DeepClone().AsObject();
    }
    internal static void Validate(JsonObject bundle)
    {
        if(Text(bundle["schema"])!="wincrabshell.application_ui_bundle.v1")throw new System.InvalidOperationException("application_ui_schema_invalid");
        var bundleVersion=Text(bundle["bundle_version"]);
        if(!ValidPath(bundleVersion)||bundleVersion.Contains('/'))throw new System.InvalidOperationException("application_ui_version_invalid");
        // Allows between 1 and 256 files, each a valid path, and no two names may differ only in
        // letter case.
        var files=Strings(bundle["files"]);if(files.Length is<1 or>256||files.Any(f=>!ValidPath(f))||files.Distinct(System.StringComparer.OrdinalIgnoreCase).Count()!=files.Length)throw new System.InvalidOperationException("application_ui_files_invalid");
        // The entry document must be one of the declared files and end in .html, compared
        // case-sensitively.
        var document=Text(bundle["document"]);if(!files.Contains(document)||!document.EndsWith(".html",System.StringComparison.Ordinal))throw new System.InvalidOperationException("application_ui_document_invalid");
        foreach(var group in new[]{("scripts",".js"),("styles",".css"),("extensions",".js")})
        {
            var refs=Strings(bundle[group.Item1]);
            // Scripts, styles and extensions are optional lists. Every entry must be a declared
            // file with its group's extension and may appear only once within its group.
            if(refs.Distinct().Count()!=refs.Length||refs.Any(f=>!files.Contains(f)||!f.EndsWith(group.Item2,System.StringComparison.Ordinal)))throw new System.InvalidOperationException("application_ui_resource_invalid");
        }
        // A .js file may be listed as a script or as an extension, not both.
        if(Strings(bundle["extensions"]).Intersect(Strings(bundle["scripts"]),System.StringComparer.Ordinal).Any())throw new System.InvalidOperationException("application_ui_extension_script_conflict");
    }
    internal static string FilePath(string root,string app,string version,JsonObject bundle,string file)
    {
        Validate(bundle); if(!ValidPath(app)||app.Contains('/')||!ValidPath(version)||version.Contains('/')||!Strings(bundle["files"]).Contains(file))throw new System.InvalidOperationException("application_ui_asset_undeclared");
        var full=System.IO.Path.GetFullPath(root);var candidate=System.IO.Path.GetFullPath(System.IO.Path.Combine(full,app,version,"ui",Text(bundle["bundle_version"]),file.Replace('/',System.IO.Path.DirectorySeparatorChar)));
        // The separator after the root stops a sibling such as cache2 from passing as inside
        // cache.
        if(!candidate.StartsWith(full+System.IO.Path.DirectorySeparatorChar,System.StringComparison.OrdinalIgnoreCase))throw new System.InvalidOperationException("application_ui_path_invalid");
        // Walks from the candidate up to the drive root, including ancestors above the cache, and
        // refuses any existing entry that is a reparse point such as a symbolic link or junction.
        for(var p=candidate;!string.IsNullOrEmpty(p);p=System.IO.Path.GetDirectoryName(p))if((System.IO.File.Exists(p)||System.IO.Directory.Exists(p))&&(System.IO.File.GetAttributes(p)&System.IO.FileAttributes.ReparsePoint)!=0)throw new System.InvalidOperationException("application_ui_link_forbidden");
        if(!System.IO.File.Exists(candidate))throw new System.InvalidOperationException("application_ui_asset_missing");return candidate;
    }
    /// <summary>
    /// Text gives an empty string for a missing node; Strings gives an empty array for a missing
    /// node and throws for anything that is not an array.
    /// </summary>
    internal static string Text(JsonNode n)=>n?.GetValue<string>()??"";internal static string[] Strings(JsonNode n)=>n==null?System.Array.Empty<string>():n is JsonArray a?a.Select(Text).ToArray():throw new System.InvalidOperationException("application_ui_files_invalid");
}
