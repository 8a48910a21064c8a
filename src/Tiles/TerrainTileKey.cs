/*
 * Maps tile addresses to world coordinates on grids whose step is a power of two: Span is
 * Cells*Step, origins and sample positions are multiples of it, Containing maps a world point back
 * to its tile, and DistanceSquaredTo measures from the tile centre.
 */
using System;

namespace RenraVo.Tiles;

// Addresses one tile of the shared per-step grid: a tile is `Cells`x`Cells` cells,
// so one tile covers a Cells*Step square of the world.

public readonly record struct TerrainTileKey(int Step, int TileX, int TileZ)
{
	public const int Cells = 128;
	public const int SamplesPerSide = Cells + 1; // shared with neighbours on every side
	public const int ColumnCount = SamplesPerSide * SamplesPerSide;

	public const int MinStep = 1;
	public const int MaxStep = 64;

	/// <summary>
	/// Clearing the lowest set bit leaves zero only for powers of two (8&amp;7 is 0, 12&amp;11 is
	/// 8), so the valid steps are 1, 2, 4, 8, 16, 32 and 64.
	/// </summary>
	public static bool IsValidStep(int step) => step >= MinStep && step <= MaxStep && (step & (step - 1)) == 0;

	public int Span => Cells * Step;

	public int OriginX => TileX * Span;
	public int OriginZ => TileZ * Span;

	public int CentreX => OriginX + Span / 2;
	public int CentreZ => OriginZ + Span / 2;

	public int SampleX(int ix) => OriginX + ix * Step;
	public int SampleZ(int iz) => OriginZ + iz * Step;

	public bool IsValid(int mapSizeX, int mapSizeZ) =>
		IsValidStep(Step) && TileX >= 0 && TileZ >= 0
		&& (long)TileX * Cells * Step < mapSizeX && (long)TileZ * Cells * Step < mapSizeZ;

	public static TerrainTileKey Containing(int step, int worldX, int worldZ)
	{
		if (!IsValidStep(step)) throw new ArgumentOutOfRangeException(nameof(step), step, "A step is a power of two from 1 to 64.");

		var span = Cells * step;
		// Flooring rounds negative coordinates down: worldX -1 at step 1 gives floor(-1/128) = -1,
		// where integer division would give tile 0.
		return new TerrainTileKey(step, (int)Math.Floor(worldX / (double)span), (int)Math.Floor(worldZ / (double)span));
	}

	public double DistanceSquaredTo(double worldX, double worldZ)
	{
		var dx = CentreX - worldX;
		var dz = CentreZ - worldZ;
		return dx * dx + dz * dz;
	}

	public override string ToString() => $"Tile(step {Step}, {TileX}, {TileZ})";
}
