/*
 * Builds tiles whose every field looks random. Each column's fields are cut from two 64-bit values
 * hashed from its coordinates. Tile fills all the columns of a key this way, Encoded runs that
 * tile through the codec, and Until polls a condition for tests that wait on threads.
 */
using System.Diagnostics;
using System.Globalization;
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Rules;

/// <summary>Columns that barely compress, so every encoded tile is about 180 KiB.</summary>
internal static class RuleFixtures
{
    /// <summary>
    /// Hashed from a fixed string, so it is the same on every run.
    /// </summary>
    public static readonly string Identity = TerrainTileIdentity.Hash(writer => writer.Write("rules"));

    public static TerrainColumnSample Noisy(int x, int z)
    {
        // Coordinates are widened through uint, so negative ones hash by their bits. h feeds
        // height, climate, rainfall and forest; g, mixed again from h, feeds shrub density and one
        // of 200 rock codes.
        var h = Mix((ulong)(uint)x * 0x9E3779B97F4A7C15UL ^ (ulong)(uint)z * 0xC2B2AE3D27D4EB4FUL);
        var g = Mix(h);
        return new TerrainColumnSample
        {
            Height = (short)h, ClimateColor = (int)(h >> 16) & 0xFFFFFF, Rainfall = (h >> 40 & 0xFF) / 255f, ForestDensity = (h >> 48) / 65535f,
            ShrubDensity = (g & 0xFFFF) / 65535f, TopRock = "game:rock-" + ((g >> 16) % 200).ToString(CultureInfo.InvariantCulture),
        };
    }

    private static ulong Mix(ulong h)
    {
        // Alternating shifts and multiplications spread every input bit over the whole result.
        h ^= h >> 31; h *= 0xBF58476D1CE4E5B9UL; h ^= h >> 29; h *= 0x94D049BB133111EBUL;
        return h ^ h >> 32;
    }

    public static TerrainTile Tile(TerrainTileKey key)
    {
        var tile = new TerrainTile(key);
        // Columns run in rows: column i sits at i % SamplesPerSide across and i / SamplesPerSide
        // down.
        for (var i = 0; i < TerrainTileKey.ColumnCount; i++)
            tile.Set(i, Noisy(key.SampleX(i % TerrainTileKey.SamplesPerSide), key.SampleZ(i / TerrainTileKey.SamplesPerSide)));
        return tile;
    }

    public static byte[] Encoded(TerrainTileKey key) => TerrainTileCodec.Encode(Tile(key));

    /// <summary>Runs <paramref name="tick"/> until <paramref name="done"/> holds, for at most ten seconds.</summary>
    public static void Until(Func<bool> done, Action? tick = null)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // After ten seconds the running test fails instead of hanging.
            Assert.True(watch.ElapsedMilliseconds < 10_000, "timed out waiting");
            tick?.Invoke();
            // Sleeping a millisecond between checks keeps the loop from spinning.
            Thread.Sleep(1);
        }
    }
}
