namespace RenraVo.Tiles;

/// <summary>
/// Where <see cref="TerrainTileRequests"/> gets tiles from: the local service on a server, the server on
/// a client. The answers come back through the requests' Complete and Fail.
/// </summary>
internal interface ITerrainTileSource
{
    /// <summary>Starts asking for a tile, or re-ranks the asking; the reason it is refused at once, else null.</summary>
    string? Want(TerrainTileKey key, int priority);

    /// <summary>Stops asking for a tile nobody waits on any more.</summary>
    void Drop(TerrainTileKey key);
}
