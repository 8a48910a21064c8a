namespace RenraVo;

/// <summary>
/// What the sampler reads off one column of the world: the terrain height, the climate the game would
/// tint it with, and what grows and lies on top. A tile keeps a grid of these, narrowed for the wire.
/// </summary>
public readonly record struct TerrainColumnSample
{
    private readonly string? topRock;

    /// <summary>The surface height in blocks.</summary>
    public int Height { get; init; }

    /// <summary>The climate as 0xRRGGBB: temperature in red, rain in green, geologic activity in blue.</summary>
    public int ClimateColor { get; init; }

    /// <summary>0..1, the climate's green channel.</summary>
    public float Rainfall { get; init; }

    /// <summary>0..1, the climate's red channel.</summary>
    public float Temperature { get; init; }

    /// <summary>0..1.</summary>
    public float ForestDensity { get; init; }

    /// <summary>0..1.</summary>
    public float ShrubDensity { get; init; }

    /// <summary>The block code of the rock at the surface, "" for none; never null, so a tile can key on it.</summary>
    public string TopRock { get => topRock ?? ""; init => topRock = value; }
}
