using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenraVo.Tiles;

internal sealed partial class TerrainTileDiskCache
{
    /// <summary>
    /// The identity folders under a root: only folders named as an identity are the cache's to count
    /// and prune, whatever else shares the root. This session's own folder is always among them.
    /// </summary>
    List<string> IdentityFolders(string root, bool own)
    {
        var folders = Directory.EnumerateDirectories(root)
            .Where(folder => TerrainTileIdentity.IsValid(Path.GetFileName(folder)))
            .ToList();
        if (own && !folders.Any(IsOwnFolder)) {
            folders.Add(directory);
        }
        return folders;
    }
}
