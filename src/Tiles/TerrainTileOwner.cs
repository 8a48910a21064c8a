/*
 * Describes whether tiles may be sent: Unlimited allows them, Denied refuses with a reason, both
 * unlimited.
 */
namespace RenraVo.Tiles;

internal readonly record struct TerrainTileOwner(bool Allowed, string DeniedReason, bool Limited, double X, double Z)
{
    public static TerrainTileOwner Unlimited => new(true, "", false, 0, 0);

    public static TerrainTileOwner Denied(string reason) => new(false, reason, false, 0, 0);
}
