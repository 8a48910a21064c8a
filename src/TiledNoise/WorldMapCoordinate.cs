namespace RenraVo.TiledNoise;

/// <summary>A column of the world map, in blocks: what the sampler is asked about.</summary>
public readonly record struct WorldMapCoordinate(int X, int Z);
