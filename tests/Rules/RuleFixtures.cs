using System.Diagnostics;
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Rules;

/// <summary>Columns that barely compress, so every encoded tile is about 180 KiB.</summary>
internal static class RuleFixtures
{
    public static readonly string Identity = TerrainTileIdentity.Hash(writer => writer.Write("rules"));

    public static TerrainColumnSample Noisy(int x, int z)
    {
        var h = (ulong)(uint)x * 0x9E3779B97F4A7C15UL ^ (ulong)(uint)z * 0xC2B2AE3D27D4EB4FUL;
        h ^= h >> 31; h *= 0xBF58476D1CE4E5B9UL; h ^= h >> 29; h *= 0x94D049BB133111EBUL; h ^= h >> 32;
        return new TerrainColumnSample
        {
            Height = (int)(h & 0x7FFF), ClimateColor = (int)(h >> 15) & 0xFFFFFF, Rainfall = (h >> 39 & 0xFF) / 255f,
            ForestDensity = (h >> 47 & 0xFFFF) / 65535f, ShrubDensity = (h >> 3 & 0xFFFF) / 65535f, TopRock = (h >> 60) < 8 ? "game:rock-granite" : "",
        };
    }

    public static TerrainTile Tile(TerrainTileKey key)
    {
        var tile = new TerrainTile(key);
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
            Assert.True(watch.ElapsedMilliseconds < 10_000, "timed out waiting");
            tick?.Invoke();
            Thread.Sleep(1);
        }
    }
}
