namespace RenraVo.Tiles;

/// <summary>
/// What <see cref="TerrainTileService"/> asks of whatever carries its tiles to their owners, so it hands
/// out no more than can be sent and takes back what is no longer wanted.
/// </summary>
internal interface ITerrainTileQueue
{
    /// <summary>How many more tiles may be handed to the owner now.</summary>
    int Room(string owner);

    /// <summary>How many tiles are held for the owner, not yet on their way.</summary>
    int Count(string owner);

    /// <summary>Whether the tile is already held or being sent to the owner.</summary>
    bool OnItsWay(string owner, TerrainTileKey key);

    /// <summary>The tiles held for the owner, as a copy.</summary>
    IReadOnlyList<TerrainTileKey> Keys(string owner);

    /// <summary>Takes a held tile back; false when it was not held.</summary>
    bool Withdraw(string owner, TerrainTileKey key);

    /// <summary>Takes back everything held for the owner.</summary>
    void WithdrawAll(string owner);
}
