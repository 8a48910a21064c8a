/*
 * Checks the tile rules that need no running game. These cover valid steps, which tile contains a
 * block and which tiles lie on the map. They also cover how a column's values are quantised into a
 * tile and the tile's table of rock codes. The rest cover clamping the config, the square of tiles
 * a count allows, identity strings, canary columns and the tick guard's logging.
 */
using System.Globalization;
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Rules;

public class TileBasicsTests
{
    [Fact]
    public void StepsArePowersOfTwoFromOneTo64()
    {
        Assert.All(new[] { 1, 2, 4, 8, 16, 32, 64 }, step => Assert.True(TerrainTileKey.IsValidStep(step)));
        Assert.All(new[] { 0, -2, 3, 12, 128, int.MinValue }, step => Assert.False(TerrainTileKey.IsValidStep(step)));
        Assert.Throws<ArgumentOutOfRangeException>(() => TerrainTileKey.Containing(3, 0, 0));
    }

    [Fact]
    public void ContainingFloorsNegativeCoordinates()
    {
        // A step-1 tile spans 128 blocks: -1 floors to tile -1 rather than 0, and 127 stays in
        // tile 0.
        Assert.Equal(new TerrainTileKey(1, -1, 0), TerrainTileKey.Containing(1, -1, 127));
        // -129 / 128 floors to -2, and 128 starts tile 1.
        Assert.Equal(new TerrainTileKey(1, -2, 1), TerrainTileKey.Containing(1, -129, 128));
        // At step 4 a tile spans 512 blocks, so 511 is still tile 0, -512 is tile -1 and -513
        // reaches -2.
        Assert.Equal(new TerrainTileKey(4, 0, -1), TerrainTileKey.Containing(4, 511, -512));
        Assert.Equal(new TerrainTileKey(4, 0, -2), TerrainTileKey.Containing(4, 0, -513));
    }

    [Fact]
    public void IsValidRefusesNegativeTilesTilesPastTheMapAndOverflow()
    {
        const int map = 1_024_000; // 8000 tiles at step 1
        // Tiles 0 to 7999 fit because 8000 × 128 = 1,024,000; tile 8000 on either axis is past the
        // map.
        Assert.True(new TerrainTileKey(1, 7999, 7999).IsValid(map, map));
        Assert.False(new TerrainTileKey(1, 8000, 0).IsValid(map, map));
        Assert.False(new TerrainTileKey(1, 0, 8000).IsValid(map, map));
        Assert.False(new TerrainTileKey(1, -1, 0).IsValid(map, map));
        Assert.False(new TerrainTileKey(1, 0, -1).IsValid(map, map));
        // Step 3 is invalid whatever the tile.
        Assert.False(new TerrainTileKey(3, 0, 0).IsValid(map, map));
        // 262144 * 128 * 64 is 2^31: in int arithmetic it wraps negative and would pass.
        Assert.False(new TerrainTileKey(64, 262_144, 0).IsValid(map, map));
        Assert.False(new TerrainTileKey(64, 0, 262_144).IsValid(map, map));
    }

    [Fact]
    public void SetQuantisesAndClamps()
    {
        var tile = new TerrainTile(new TerrainTileKey(1, 0, 0));
        // Height 40000 clamps to 32767, the largest short. ClimateColor keeps its low 24 bits, so
        // 0x7F123456 gives 0x123456. Rainfall 0.5 × 255 = 127.5 rounds to 128, forest 0.5 × 65535
        // rounds to 32768, and shrub 2 clamps to 65535.
        tile.Set(0, new TerrainColumnSample { Height = 40_000, ClimateColor = 0x7F123456, Rainfall = 0.5f, ForestDensity = 0.5f, ShrubDensity = 2f });
        // Non-finite values are stored as 0, even positive infinity, while finite values out of
        // range clamp.
        tile.Set(1, new TerrainColumnSample { Height = -40_000, Rainfall = float.PositiveInfinity, ForestDensity = float.PositiveInfinity, ShrubDensity = float.NaN });
        tile.Set(2, new TerrainColumnSample { Rainfall = float.NaN, ShrubDensity = -1f });
        Assert.Equal([(short)32767, (short)-32768], tile.Height[..2]);
        Assert.Equal(0x123456, tile.ClimateColor(0));
        Assert.Equal([(byte)128, (byte)0, (byte)0], tile.Rainfall[..3]);
        Assert.Equal([(ushort)32768, (ushort)0], tile.Forest[..2]);
        Assert.Equal([(ushort)65535, (ushort)0, (ushort)0], tile.Shrub[..3]);
        Assert.Equal(0x12 / 255f, tile.Column(0).Temperature);
    }

    [Fact]
    public void RockCodesAreAppendedAndUnknownCodesReadAsAir()
    {
        var tile = new TerrainTile(new TerrainTileKey(1, 0, 0));
        foreach (var (index, rock) in new[] { (0, "a"), (1, "b"), (2, "a"), (3, "") })
            tile.Set(index, new TerrainColumnSample { TopRock = rock });
        // Index 0 of the table is the empty code; each new code is appended on first use and
        // reused after that.
        Assert.Equal(["", "a", "b"], tile.RockCodes);
        Assert.Equal([(byte)1, (byte)2, (byte)1, (byte)0], tile.Rock[..4]);

        // A byte past the table reads as the empty code instead of throwing.
        tile.Rock[4] = 200; // past the table
        Assert.Equal("", tile.TopRock(4));
        Assert.Equal("", tile.Column(4).TopRock);

        // 253 more rocks fill the table to 256 codes; a further unseen rock is air, a known one keeps its code.
        for (var k = 0; k < 253; k++) tile.Set(10 + k, new TerrainColumnSample { TopRock = "r" + k.ToString(CultureInfo.InvariantCulture) });
        Assert.Equal(256, tile.RockCodes.Length);
        // Column 262 = 10 + 252 holds the 253rd new rock, code 255, the last a byte can hold.
        Assert.Equal(255, tile.Rock[262]);
        tile.Set(300, new TerrainColumnSample { TopRock = "unseen" });
        tile.Set(301, new TerrainColumnSample { TopRock = "b" });
        Assert.Equal(0, tile.Rock[300]);
        Assert.Equal(2, tile.Rock[301]);
        Assert.Equal(256, tile.RockCodes.Length);
        Assert.Equal("a", tile.TopRock(0));
    }

    [Fact]
    public void ClampPullsEverySettingIntoItsRange()
    {
        var low = new TerrainTileConfig
        {
            RequiredPrivilege = null!, MaxWantedTiles = 0, MaxDistancePerStep = 1, MaxDistance = 100, Workers = -1,
            DiskCacheMegabytes = -1, MemoryCacheMegabytes = 0, TransferKilobytesPerTick = 1, ClientDiskCacheMegabytes = -1,
        };
        low.Clamp();
        // A null privilege becomes empty, both distances rise to 128, workers to 0, memory cache
        // to 1 and transfer to 32, while the disk caches may be 0.
        Assert.Equal(("", 1, 128, 128, 0), (low.RequiredPrivilege, low.MaxWantedTiles, low.MaxDistancePerStep, low.MaxDistance, low.Workers));
        Assert.Equal((0, 1, 32, 0), (low.DiskCacheMegabytes, low.MemoryCacheMegabytes, low.TransferKilobytesPerTick, low.ClientDiskCacheMegabytes));

        var high = new TerrainTileConfig
        {
            MaxWantedTiles = int.MaxValue, MaxDistancePerStep = int.MaxValue, MaxDistance = 100_000_000, Workers = 99,
            DiskCacheMegabytes = int.MaxValue, MemoryCacheMegabytes = int.MaxValue, TransferKilobytesPerTick = int.MaxValue, ClientDiskCacheMegabytes = int.MaxValue,
        };
        high.Clamp();
        // The upper bounds: 65536 tiles, 2^20 and 2^26 blocks, 16 workers, and 4096 for the memory
        // cache and transfer.
        Assert.Equal((65536, 1024 * 1024, 67_108_864, 16), (high.MaxWantedTiles, high.MaxDistancePerStep, high.MaxDistance, high.Workers));
        Assert.Equal((65536, 4096, 4096, 65536), (high.DiskCacheMegabytes, high.MemoryCacheMegabytes, high.TransferKilobytesPerTick, high.ClientDiskCacheMegabytes));
    }

    [Fact]
    public void SquareRadiusWithinGivesTheLargestSquareThatFits()
    {
        // A negative count gives radius 0.
        Assert.Equal(0, TerrainTileConfig.SquareRadiusWithin(-5));
        for (var tiles = 1; tiles <= 5000; tiles++)
        {
            // The side is 2r + 1. For example, 24 tiles give radius 1, since 3 × 3 = 9 fits and 5
            // × 5 = 25 does not; 25 tiles give radius 2.
            var side = 2 * TerrainTileConfig.SquareRadiusWithin(tiles) + 1;
            Assert.True(side * side <= tiles && (side + 2) * (side + 2) > tiles, $"{tiles} tiles");
        }
    }

    [Fact]
    public void IdentitiesAreSixtyFourLowerCaseHexDigits()
    {
        var hash = TerrainTileIdentity.Hash(writer => writer.Write(1));
        Assert.True(TerrainTileIdentity.IsValid(hash));
        // The same input always gives the same hash, and a different input a different one.
        Assert.Equal(hash, TerrainTileIdentity.Hash(writer => writer.Write(1)));
        Assert.NotEqual(hash, TerrainTileIdentity.Hash(writer => writer.Write(2)));
        // IsValid needs exactly 64 lower-case hex digits: null, one digit short, upper case, or a
        // 'g' each give false.
        Assert.False(TerrainTileIdentity.IsValid(null!));
        Assert.False(TerrainTileIdentity.IsValid(hash[1..]));
        Assert.False(TerrainTileIdentity.IsValid(hash.ToUpperInvariant()));
        Assert.False(TerrainTileIdentity.IsValid("g" + hash[1..]));
    }

    [Fact]
    public void CanaryColumnsCoverFourRegionsAndStayOnTheMap()
    {
        var inside = TerrainTileIdentity.CanaryColumns(100, 100, 32, 1000, 1000);
        // 64 distinct columns on eight x values 8 blocks apart, starting at 100.
        Assert.Equal(64, inside.Distinct().Count());
        Assert.Equal([100, 108, 116, 124, 132, 140, 148, 156], inside.Select(c => c.X).Distinct().Order());
        Assert.All(inside, c => Assert.InRange(c.Z, 96, 159));

        // On a map 150 blocks wide no column falls off, and 40 of them sit on its last column,
        // 149.
        var edge = TerrainTileIdentity.CanaryColumns(140, 10, 32, 150, 1000);
        Assert.All(edge, c => Assert.InRange(c.X, 0, 149));
        Assert.Equal(40, edge.Count(c => c.X == 149));
    }

    [Fact]
    public void TickGuardLogsTheFirstFailureCountsRepeatsAndLogsRecoveryOnce()
    {
        var errors = new List<string>();
        var notes = new List<string>();
        var guard = new TerrainTileTickGuard("the tick", errors.Add, notes.Add);
        Action fail = () => throw new InvalidOperationException("poisoned");
        // Only the first failure in a run is logged; later ones only raise Failing.
        guard.Run(fail);
        guard.Run(fail);
        guard.Run(fail);
        Assert.Equal(3, guard.Failing);
        Assert.Contains("poisoned", Assert.Single(errors));
        Assert.Empty(notes);

        // The first success after failures writes one note and resets the count; the second
        // success writes nothing.
        guard.Run(() => { });
        guard.Run(() => { });
        Assert.Equal("the tick works again, after 3 failed tick(s).", Assert.Single(notes));
        Assert.Equal(0, guard.Failing);

        // A failure after recovery starts a new run, so it is logged again.
        guard.Run(fail);
        Assert.Equal(2, errors.Count);
    }
}
