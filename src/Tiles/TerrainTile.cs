using System;
using System.Linq;

namespace RenraVo.Tiles;

// One transferable tile: a 129x129 grid at one lod step, stored as parallel arrays indexed iz * 129 + ix.
//
// The columns are narrowed on the wire. Height is the large-scale height map carried to 16 bits. The
// climate is one colour, three bytes. The rainfall is quantised to a byte alongside it; the temperature
// is not sent at all, being the red channel decoded again. The ground densities go down to 16 bits and
// the top rock to a one-byte code.
//
// The top rocks are grouped onto a per-tile code table rather than each column carrying its own copy of
// the same few strings; the code zero is an air column with no rock at all.
public sealed class TerrainTile
{
    public readonly int Step;
    public readonly int TileX, TileZ;

    public readonly short[] Height;
    public readonly byte[] ClimateR, ClimateG, ClimateB;
    public readonly byte[] Rainfall;
    public readonly ushort[] Forest, Shrub;
    public readonly byte[] Rock;
    public string[] RockCodes = { "" };   // code zero is air: no rock body at all

    public TerrainTile(TerrainTileKey key)
    {
        Step = key.Step; TileX = key.TileX; TileZ = key.TileZ;
        int n = TerrainTileKey.ColumnCount;
        Height = new short[n];
        ClimateR = new byte[n]; ClimateG = new byte[n]; ClimateB = new byte[n];
        Rainfall = new byte[n];
        Forest = new ushort[n]; Shrub = new ushort[n];
        Rock = new byte[n];
    }

    public TerrainTileKey Key => new(Step, TileX, TileZ);

    /// <summary>
    /// Row-major order: ix 3, iz 2 gives 2 * 129 + 3 = 261.
    /// </summary>
    public static int Index(int ix, int iz) => iz * TerrainTileKey.SamplesPerSide + ix;

    /// <summary>
    /// Packs the colour as 0xRRGGBB, the inverse of Set, which keeps only the low 24 bits.
    /// </summary>
    public int ClimateColor(int index) =>
        (ClimateR[index] << 16) | (ClimateG[index] << 8) | ClimateB[index];

    // A column read off a tile.
    public TerrainColumnSample Column(int index) => new()
    {
        Height = Height[index],
        ClimateColor = ClimateColor(index),
        Rainfall = Rainfall[index] / 255f,
        Temperature = ClimateR[index] / 255f,
        ForestDensity = Forest[index] / 65535f,
        ShrubDensity = Shrub[index] / 65535f,
        TopRock = Rock[index] < RockCodes.Length ? RockCodes[Rock[index]] : "",
    };

    /// <summary>
    /// A code with no table entry reads as air, the same as code zero.
    /// </summary>
    public string TopRock(int index) => Rock[index] < RockCodes.Length ? RockCodes[Rock[index]] : "";

    internal void Set(int index, TerrainColumnSample sample)
    {
        // Clamping before the cast saturates instead of wrapping: a height of 40000 is stored as
        // 32767.
        Height[index] = (short)Math.Clamp(sample.Height, short.MinValue, short.MaxValue);
        ClimateR[index] = (byte)((sample.ClimateColor >> 16) & 0xff);
        ClimateG[index] = (byte)((sample.ClimateColor >> 8) & 0xff);
        ClimateB[index] = (byte)(sample.ClimateColor & 0xff);
        Rainfall[index] = Quantise8(sample.Rainfall);
        Forest[index] = Quantise16(sample.ForestDensity);
        Shrub[index] = Quantise16(sample.ShrubDensity);
        Rock[index] = RockIndex(sample.TopRock);
    }

    private byte RockIndex(string code)
    {
        if (string.IsNullOrEmpty(code)) return 0;
        for (int k = 1; k < RockCodes.Length; k++)
            if (RockCodes[k] == code) return (byte)k;
        // At 256 entries every byte code is taken, so an unseen rock maps to air instead of
        // wrapping onto another code.
        if (RockCodes.Length > byte.MaxValue) return 0;   // a tile holds a handful of distinct codes; never hit
        // Appending keeps every earlier index valid, so codes already written to Rock keep their
        // meaning.
        RockCodes = RockCodes.Concat(new[] { code }).ToArray();
        return (byte)(RockCodes.Length - 1);
    }

    /// <summary>
    /// NaN and infinities count as zero. For example, 0.5 gives 127.5, which rounds to 128 and
    /// decodes as about 0.502.
    /// </summary>
    private static byte Quantise8(float value) =>
        (byte)Math.Round(Math.Clamp(float.IsFinite(value) ? value : 0f, 0f, 1f) * 255f);
    private static ushort Quantise16(float value) =>
        (ushort)Math.Round(Math.Clamp(float.IsFinite(value) ? value : 0f, 0f, 1f) * 65535f);
}
