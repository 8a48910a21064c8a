/*
 * Starts the server in different worlds and checks how the tile service starts and how its column
 * sampler behaves. Out-of-range config values are clamped and written back. Other world types
 * leave the service off with a reason, and the fetch command reports on the tiles it gets. Columns
 * come from the sampler's own copies of the game's map generators until the game replaces one.
 * Rock strata read from a saved map region must match what the sampler computes.
 */
using Newtonsoft.Json.Linq;
using RenraVo.GenMapsSubstitutions;
using RenraVo.TiledNoise;
using RenraVo.Tiles;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.ServerMods;
using Xunit;

namespace RenraVo.Tests.Jobs;

[Collection("game")]
public class ServerJobsTests
{
    [Fact]
    public void StandardWorldStartsTheServiceWithItsConfigClamped()
    {
        var data = Games.NewData();
        // MaxDistance 100 and Workers 99 are out of range; the stored file must show them clamped
        // to 128 and 16.
        Games.ServerConfig(data, """{ "MaxDistance": 100, "Workers": 99 }""");
        using var game = Games.Start(data);
        game.Line("Every map generator is the sampler's own copy");
        var ready = game.Line("terrain tile service ready:");
        var tiles = TerrainTileSystem.ServerInstance!;
        Assert.True(tiles.Available);
        Assert.True(TerrainTileIdentity.IsValid(tiles.Identity));
        // The ready line names only the first 12 digits of the identity.
        Assert.Contains("identity " + tiles.Identity[..12], ready);
        var stored = JObject.Parse(File.ReadAllText(Path.Combine(data, "server", "ModConfig", TerrainTileConfig.FileName)));
        Assert.Equal(128, (int)stored["MaxDistance"]!);
        Assert.Equal(16, (int)stored["Workers"]!);
    }

    [Fact]
    public void AnotherWorldTypeLeavesTheServiceOffAndSaysWhy()
    {
        using var game = Games.Start(Games.NewData(), options => options.WorldType = "superflat");
        game.Line("terrain tile service off: This world's terrain is not one the sampler knows");
        Assert.False(TerrainTileSystem.ServerInstance!.Available);
        Assert.Contains("not running", game.ServerCommand("terrainsampler tiles"));
    }

    [Fact]
    public void ServerFetchReportsTheSquareAndTilesDescribesIt()
    {
        using var game = Games.Start(Games.NewData());
        game.Line("terrain tile service ready:");
        // A step of 3 is refused before anything is asked; with 0 as the second argument, step 4
        // asks for a single tile.
        Assert.Contains("step is a power of two", game.ServerCommand("terrainsampler fetch 3 1"));
        Assert.Contains("Asked for 1 tile(s) at step 4 round 1000, 1000", game.ServerCommand("terrainsampler fetch 4 0"));
        var report = game.Line("Terrain tiles at step 4 round 1000, 1000: 1 of 1");
        Assert.Contains("1 made", report);
        Assert.Contains("The centre tile's heights run", report);
        Assert.Contains("Tiles made 1", game.ServerCommand("terrainsampler tiles"));
    }

    [Fact]
    public void ColumnsSampleFromTheChosenGenerators()
    {
        using var game = Games.Start(Games.NewData());
        var mod = TerrainSamplerMod.Instance!;
        // Columns at spawn and at a point 18000 and 42000 blocks away on the two axes must differ.
        var spawn = mod.SampleColumnOrThrow(new WorldMapCoordinate(512000, 512000));
        var far = mod.SampleColumnOrThrow(new WorldMapCoordinate(530000, 470000));
        Assert.NotEqual(spawn, far);
        foreach (var column in new[] { spawn, far })
        {
            Assert.InRange(column.Height, 1, 255);
            Assert.InRange(column.ForestDensity, 0f, 1f);
            Assert.StartsWith("game:rock-", column.TopRock);
            // Temperature is the top byte of the 24-bit climate colour over 255; a top byte of
            // 0x12, for example, gives 18 / 255.
            Assert.Equal(((column.ClimateColor >> 16) & 0xff) / 255f, column.Temperature);
        }
    }

    [Fact]
    public void ColumnsThrowWhileTheGeneratorsAreNotReady()
    {
        // In a superflat world the sampler's generators are never readied, so sampling a column
        // throws instead of returning a value.
        using var game = Games.Start(Games.NewData(), options => options.WorldType = "superflat");
        Assert.Throws<InvalidOperationException>(() => TerrainSamplerMod.Instance!.SampleColumnOrThrow(new WorldMapCoordinate(512000, 512000)));
    }

    /// <summary>Another mod's forest generator.</summary>
    private sealed class OtherForest() : MapLayerBase(1)
    {
        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ) => new int[sizeX * sizeZ];
    }

    [Fact]
    public void SamplerKeepsItsCopiesUntilTheGameReplacesAGenerator()
    {
        using var game = Games.Start(Games.NewData());
        var mod = TerrainSamplerMod.Instance!;
        var genTerra = mod.GenTerra!;
        var gameMaps = game.Server.ModLoader.GetModSystem<GenMaps>()!;
        // At first the sampler holds its own copy of the forest generator, not the game's object.
        Assert.NotSame(gameMaps.forestGen, genTerra.ForestGen);
        // ':game:' in the fingerprint marks a generator taken from the game, so none is taken yet.
        Assert.DoesNotContain(":game:", genTerra.Fingerprint());
        var before = mod.SampleColumnOrThrow(new WorldMapCoordinate(512000, 512000));

        // OtherForest fills every cell with 0, so once the sampler follows it, the sampled column
        // differs from before only in ForestDensity.
        gameMaps.forestGen = new OtherForest();
        mod.Settle();
        Assert.Same(gameMaps.forestGen, genTerra.ForestGen);
        Assert.Equal("Following the game's forest generator, which a mod has changed (not thread safe); the rest are the sampler's own copies.", genTerra.Describe());
        Assert.Contains("forest:game:" + typeof(OtherForest).FullName, genTerra.Fingerprint());
        // The game's log must say the forest generator was replaced and that the sampler now
        // follows it.
        Assert.Contains("game's forest map generator is a ", game.Line("so the sampler follows it"));
        // The region's maps are made again from the generator now followed.
        Assert.Equal(before with { ForestDensity = 0 }, mod.SampleColumnOrThrow(new WorldMapCoordinate(512000, 512000)));
    }

    [Fact]
    public void RockStrataReadFromASavedRegionAgreeWithTheSampler()
    {
        using var game = Games.Start(Games.NewData());
        var rocks = TerrainSamplerMod.Instance!.GenTerra!.Rocks!;
        var region = new MapRegion();
        // The game's rock strata system fills a fresh region at region coordinates 1000, 1000, as
        // it would for a saved world.
        game.Server.ModLoader.GetModSystem<GenRockStrataNew>()!.GenerateMapRegion(region, 1000, 1000);
        var saved = RockStrataSampler.Saved(region)!;
        // CompareSaved counts mismatched strata against those expected and flags a province
        // mismatch; a freshly generated region must match exactly.
        var (mismatched, expected, provinceMismatch) = rocks.CompareSaved(region, 1000, 1000);
        Assert.Equal((0, false), (mismatched, provinceMismatch));
        Assert.True(expected > 0);
        // Every 37th column along a 512-block stretch of row 512100 is checked at height 90.
        for (var x = 512000; x < 512512; x += 37)
            Assert.Equal(rocks.TopRock(x, 512100, 90), rocks.TopRockFromSaved(saved, x, 512100, 90));
        // A column off the map, x = -1, gives the empty code.
        Assert.Equal("", rocks.TopRock(-1, 512100, 90));

        // Zeroing the first stratum's data and dropping the last stratum must give exactly two
        // mismatches, with the expected count unchanged.
        region.RockStrata[0].Data = new int[region.RockStrata[0].Data.Length];
        region.RockStrata = region.RockStrata[..^1];
        Assert.Equal((2, expected, false), rocks.CompareSaved(region, 1000, 1000));
        // A region with no strata has nothing saved, so Saved returns null.
        Assert.Null(RockStrataSampler.Saved(new MapRegion()));
    }
}
