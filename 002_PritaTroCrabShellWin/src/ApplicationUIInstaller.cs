/*
 * Writes a delivered UI bundle into the cache after checking it against the bundle a previous
 * Resolve authorized. The delivery must repeat the authorized id, version and bundle exactly, and
 * supply each declared file once as base64 within a total size limit. If the destination folder
 * already exists, each declared file is compared byte for byte and nothing is written.
 */
using System.Linq; using System.Text.Json.Nodes; namespace PritaTro.CrabShellWin;
// Install applies an authorized UI delivery. It materializes only the exact
// declared file set below CrabShellWin's cache and uses a staged move; an
// existing install is accepted only when its content matches, while any
// reparse-point ancestry is rejected before and after IO.
internal static class ApplicationUIInstaller
{
    internal static void Install(string cacheRoot,JsonObject authorized,JsonObject delivery)
    {
        // authorized is expected in the shape ApplicationUIAssets.Resolve returns, with bundle,
        // application_id and application_version.
        var manifestBundle=authorized["bundle"].AsObject();ApplicationUIAssets.Validate(manifestBundle);
        if(ApplicationUIAssets.Text(delivery["schema"])!="wincrabshell.application_ui_delivery.v1"||ApplicationUIAssets.Text(delivery["application_id"])!=ApplicationUIAssets.Text(authorized["application_id"])||ApplicationUIAssets.Text(delivery["application_version"])!=ApplicationUIAssets.Text(authorized["application_version"])||!System.Text.Json.Nodes.JsonNode.DeepEquals(delivery["bundle"],manifestBundle))throw new System.InvalidOperationException("application_ui_delivery_identity_invalid");
        // Validate refuses duplicate names, so the expected set is as large as the declared list,
        // and the count check catches missing or extra entries early.
        if(delivery["files"] is not JsonArray files)throw new System.InvalidOperationException("application_ui_assets_incomplete");var expected=ApplicationUIAssets.Strings(manifestBundle["files"]).ToHashSet(System.StringComparer.Ordinal);if(files.Count!=expected.Count)throw new System.InvalidOperationException("application_ui_assets_incomplete");
        var bytesByPath=new System.Collections.Generic.Dictionary<string,byte[]>(System.StringComparer.Ordinal);long total=0;
        // Removing each path from the expected set makes a second file with the same path fail as
        // undeclared. Each file must hold at least one byte and the running total at most 16 MiB
        // (16,777,216 bytes), so two 10 MiB files fail on the second.
        foreach(var file in files.OfType<JsonObject>()){var path=ApplicationUIAssets.Text(file["path"]);if(!expected.Remove(path))throw new System.InvalidOperationException("application_ui_asset_undeclared");byte[] bytes;try{bytes=System.Convert.FromBase64String(ApplicationUIAssets.Text(file["content_base64"]));}catch(System.FormatException){throw new System.InvalidOperationException("application_ui_asset_encoding_invalid");}total+=bytes.Length;if(bytes.Length<1||total>16*1024*1024)throw new System.InvalidOperationException("application_ui_asset_size_invalid");bytesByPath.Add(path,bytes);}
        // Entries that were not objects were skipped above, which leaves their declared paths
        // unclaimed, and they end up here.
        if(expected.Count!=0)throw new System.InvalidOperationException("application_ui_assets_incomplete");
        var application=ApplicationUIAssets.Text(authorized["application_id"]);var version=ApplicationUIAssets.Text(authorized["application_version"]);
        if(!ApplicationUIAssets.ValidPath(application)||application.Contains('/')||!ApplicationUIAssets.ValidPath(version)||version.Contains('/'))throw new System.InvalidOperationException("application_ui_identity_invalid");
        var root=System.IO.Path.GetFullPath(cacheRoot);var destination=System.IO.Path.GetFullPath(System.IO.Path.Combine(root,application,version,"ui",ApplicationUIAssets.Text(manifestBundle["bundle_version"])));
        if(!destination.StartsWith(root+System.IO.Path.DirectorySeparatorChar,System.StringComparison.OrdinalIgnoreCase))throw new System.InvalidOperationException("application_ui_path_invalid");
        CheckLinks(destination);
        if(System.IO.Directory.Exists(destination))
        {
            // FilePath rechecks links and that each file exists; any byte difference counts as a
            // conflict and is not overwritten.
            foreach(var item in bytesByPath){var path=ApplicationUIAssets.FilePath(root,application,version,manifestBundle,item.Key);if(!System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(System.IO.File.ReadAllBytes(path)),item.Value))throw new System.InvalidOperationException("application_ui_installed_content_conflict");}
        }
        else
        {
            // Links are checked again after the parent is created, because creating it may have
            // added new ancestors.
            var parent=System.IO.Path.GetDirectoryName(destination)!;System.IO.Directory.CreateDirectory(parent);CheckLinks(parent);
            // The staging folder sits in the same parent, so the later move is a rename within one
            // directory.
            var staging=System.IO.Path.Combine(parent,".install-"+System.Guid.NewGuid().ToString("N"));System.IO.Directory.CreateDirectory(staging);
            try
            {
                foreach(var item in bytesByPath){var target=System.IO.Path.GetFullPath(System.IO.Path.Combine(staging,item.Key.Replace('/',System.IO.Path.DirectorySeparatorChar)));if(!target.StartsWith(staging+System.IO.Path.DirectorySeparatorChar,System.StringComparison.OrdinalIgnoreCase))throw new System.InvalidOperationException("application_ui_path_invalid");System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);System.IO.File.WriteAllBytes(target,item.Value);}
                // Directory.Move fails if the destination has appeared in the meantime, and the
                // finally block then removes the staging folder; after a successful move the
                // staging path no longer exists.
                CheckLinks(parent);System.IO.Directory.Move(staging,destination);
            }finally{if(System.IO.Directory.Exists(staging))System.IO.Directory.Delete(staging,true);}
        }
    }
    /// <summary>
    /// Same walk as in FilePath: every existing ancestor, up to the drive root, must not be a
    /// reparse point.
    /// </summary>
    private static void CheckLinks(string path){for(var current=path;!string.IsNullOrEmpty(current);current=System.IO.Path.GetDirectoryName(current))if((System.IO.Directory.Exists(current)||System.IO.File.Exists(current))&&(System.IO.File.GetAttributes(current)&System.IO.FileAttributes.ReparsePoint)!=0)throw new System.InvalidOperationException("application_ui_link_forbidden");}
}
