using Microsoft.Extensions.Caching.Memory;
using RenraVo.GenMapsSubstitutions;
using RenraVo.TiledNoise;
using RenraVo.Tiles;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;
using Layer = RenraVo.GenMapsSubstitutions.SamplerGenMaps.Layer;

namespace RenraVo;

/// <summary>
/// The sampler's server side: it loads the sampler's own landforms, settles the choice of generators once
/// every mod's world generator has started, answers the server's chat commands, and samples single
/// columns from the chosen generators for the tile service.
/// </summary>
public sealed class TerrainSamplerMod : ModSystem
{
    private const string LogPrefix = "RenraVo: ";

    /// <summary>
    /// Regions whose maps are kept. A tile at step 4 spans one to four regions, so the workers' tiles
    /// share far fewer than this.
    /// </summary>
    private const int RegionsKept = 64;

    /// <summary>
    /// Landform cells blurred over on each side, within the landform map's padding, so a column's height
    /// blends the landforms round it rather than stepping at a cell's edge.
    /// </summary>
    private const int LandformSmoothingRadius = 2;

    /// <summary>The weighted threshold above which a height is still solid.</summary>
    private const float SurfaceThreshold = 0.5f;

    /// <summary>Landform weights, reused across columns on one thread.</summary>
    [ThreadStatic]
    private static float[]? weightScratch;

    private ICoreServerAPI? api;

    /// <summary>Each region's maps, made the way a server makes them and lerped for every column in it.</summary>
    private readonly MemoryCache regions = new(new MemoryCacheOptions { SizeLimit = RegionsKept, CompactionPercentage = 0.25 });

    /// <summary>The running server's instance, which the tile service samples through.</summary>
    public static TerrainSamplerMod? Instance { get; private set; }

    /// <summary>The sampler's generators: what has <see cref="SamplerGenMaps.IsReady"/>, and the maps columns are read from.</summary>
    public SamplerGenMaps? GenTerra { get; private set; }

    /// <summary>Whether Watersheds is loaded, which changes the terrain and so the tile identity.</summary>
    public bool WatershedsLoaded { get; private set; }

    /// <summary>
    /// Sampling Watersheds' own detailed terrain needs that mod, which can't be had here, so this stays
    /// false; it is part of the tile identity all the same.
    /// </summary>
    public bool WatershedsDetailedSampling => false;

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

    /// <summary>After SamplerGenMaps, whose system this hands on.</summary>
    public override double ExecuteOrder() => 0.2;

    public override void StartServerSide(ICoreServerAPI api)
    {
        this.api = api;
        Instance = this;
        GenTerra = api.ModLoader.GetModSystem<SamplerGenMaps>();
        WatershedsLoaded = api.ModLoader.IsModEnabled("watersheds");
        // Loaded now, before any world generator starts and SamplerGenMaps makes its copies from them.
        NoiseLandforms.LoadLandforms(api);
        // By world ready every mod's world generator has started, so what they replaced is in place.
        api.Event.ServerRunPhase(EnumServerRunPhase.WorldReady, Settle);
        RegisterServerCommands(api);
    }

    /// <summary>Judges the sampler's copies against the game's generators as they now are, and logs the choice.</summary>
    public void Settle()
    {
        var genTerra = GenTerra;
        if (api == null || genTerra == null) return;
        genTerra.Settle();
        api.Logger.Notification("{0}", LogPrefix + genTerra.Describe());
    }

    private void RegisterServerCommands(ICoreServerAPI api) => api.ChatCommands.Create("terrainsampler")
        .WithDescription("Terrain Sampler, the server's side")
        .RequiresPrivilege(Privilege.chat)
        .BeginSubCommand("tiles").WithDescription("Show what the terrain tile service holds and has served")
        .HandleWith(_ => TextCommandResult.Success(TerrainTileSystem.ServerInstance!.Describe()))
        .EndSubCommand()
        .BeginSubCommand("fetch")
        .WithDescription("Ask the service for the square of tiles round you, and report in the log how long they took")
        .WithArgs(api.ChatCommands.Parsers.OptionalInt("step", 4), api.ChatCommands.Parsers.OptionalInt("radius", 1))
        .HandleWith(args => TerrainTileSystem.ServerInstance!.ServerFetch(args))
        .EndSubCommand();

    /// <summary>
    /// One column from the chosen generators: the climate, forest and shrub lerped between the cells of
    /// their region's maps, the height where the landforms round the column meet their threshold curves,
    /// raised by upheaval and lowered by ocean, and the rock on top. Throws while the generators are not
    /// ready or when one of them fails, which the tile service counts as a failed tile.
    /// </summary>
    public TerrainColumnSample SampleColumnOrThrow(WorldMapCoordinate at)
    {
        var api = this.api ?? throw new InvalidOperationException("The terrain sampler has not started.");
        var genTerra = GenTerra;
        if (genTerra is not { IsReady: true }) throw new InvalidOperationException("The sampler's map generators are not ready.");
        var landforms = NoiseLandforms.LandformsProperty?.LandFormsByIndex
                        ?? throw new InvalidOperationException("The sampler's landforms are not loaded.");
        var world = api.WorldManager;
        var regionSize = world.RegionSize;
        var regionX = (int)Math.Floor(at.X / (double)regionSize);
        var regionZ = (int)Math.Floor(at.Z / (double)regionSize);
        var maps = Region(genTerra, regionSize, regionX, regionZ);
        var localX = at.X - regionX * regionSize;
        var localZ = at.Z - regionZ * regionSize;

        // Upheaval is made at the climate map's scale, as a server makes it.
        var climate = maps.Climate.GetUnpaddedColorLERPed(localX / (float)TerraGenConfig.climateMapScale, localZ / (float)TerraGenConfig.climateMapScale);
        var upheaval = maps.Upheaval.GetIntLerpedCorrectly(localX / (float)TerraGenConfig.climateMapScale, localZ / (float)TerraGenConfig.climateMapScale);
        var ocean = maps.Ocean.GetIntLerpedCorrectly(localX / (float)TerraGenConfig.oceanMapScale, localZ / (float)TerraGenConfig.oceanMapScale);
        var forest = maps.Forest.GetIntLerpedCorrectly(localX / (float)TerraGenConfig.forestMapScale, localZ / (float)TerraGenConfig.forestMapScale);
        var shrub = maps.Shrub.GetIntLerpedCorrectly(localX / (float)TerraGenConfig.shrubMapScale, localZ / (float)TerraGenConfig.shrubMapScale);

        var weights = weightScratch is { } scratch && scratch.Length == landforms.Length ? scratch : weightScratch = new float[landforms.Length];
        maps.Landforms.WeightsAt(localX / (float)TerraGenConfig.landformMapScale, localZ / (float)TerraGenConfig.landformMapScale, weights);

        // The surface is the highest block whose landform-weighted threshold is still solid.
        var mapSizeY = world.MapSizeY;
        var surface = mapSizeY - 1;
        for (; surface > 0; surface--)
        {
            var solid = 0f;
            for (var i = 0; i < weights.Length; i++)
                if (weights[i] > 0) solid += weights[i] * Threshold(landforms[i], surface / (float)mapSizeY);
            if (solid > SurfaceThreshold) break;
        }
        // Upheaval lifts the land by up to a tenth of the map's height; ocean pulls it down towards a sea
        // floor a tenth of the map's height below sea level.
        var height = surface + (int)(upheaval / 255f * mapSizeY * 0.1f);
        var oceanFloor = api.World.SeaLevel - mapSizeY / 10;
        if (height > oceanFloor) height -= (int)((height - oceanFloor) * Math.Clamp(ocean / 255f, 0f, 1f));
        height = Math.Clamp(height, 1, mapSizeY - 1);

        return new TerrainColumnSample
        {
            Height = height,
            ClimateColor = climate & 0xFFFFFF,
            Temperature = ((climate >> 16) & 0xff) / 255f,
            Rainfall = ((climate >> 8) & 0xff) / 255f,
            ForestDensity = Math.Clamp(forest / 255f, 0f, 1f),
            ShrubDensity = Math.Clamp(shrub / 255f, 0f, 1f),
            TopRock = genTerra.Rocks?.TopRock(at.X, at.Z, height) ?? "",
        };
    }

    /// <summary>A landform's threshold at a relative height, lerped between its y keys and held past the ends.</summary>
    private static float Threshold(LandformVariant landform, float y)
    {
        var positions = landform.TerrainYKeyPositions;
        var thresholds = landform.TerrainYKeyThresholds;
        var keys = Math.Min(positions.Length, thresholds.Length);
        if (keys == 0) return 0;
        if (y <= positions[0]) return thresholds[0];
        for (var i = 1; i < keys; i++)
        {
            if (y > positions[i]) continue;
            var span = positions[i] - positions[i - 1];
            var t = span > 0 ? (y - positions[i - 1]) / span : 1;
            return thresholds[i - 1] + (thresholds[i] - thresholds[i - 1]) * t;
        }
        return thresholds[keys - 1];
    }

    /// <summary>The maps of one region and the generators they were made by.</summary>
    private sealed record RegionMaps(MapLayerBase?[] From, IntDataMap2D Climate, IntDataMap2D Upheaval, IntDataMap2D Ocean,
        IntDataMap2D Forest, IntDataMap2D Shrub, LerpedWeightedIndex2DMap Landforms);

    /// <summary>
    /// The region's maps, made on a miss, or again when Settle has changed a generator since. They are
    /// made under the climate and landform locks, which the chosen generators' shared noise needs, and
    /// which also make every region once.
    /// </summary>
    private RegionMaps Region(SamplerGenMaps genTerra, int regionSize, int regionX, int regionZ)
    {
        MapLayerBase?[] from = [genTerra.ClimateGen, genTerra.UpheavalGen, genTerra.OceanGen, genTerra.ForestGen, genTerra.ShrubGen, genTerra.LandformsGen];
        long key = ((long)regionX << 32) | (uint)regionZ;
        if (regions.TryGetValue(key, out RegionMaps? maps) && maps!.From.SequenceEqual(from)) return maps;
        lock (genTerra.ClimateLock!)
        lock (genTerra.LandformsLock!)
        {
            if (regions.TryGetValue(key, out maps) && maps!.From.SequenceEqual(from)) return maps;

            IntDataMap2D Map(Layer layer, int padding)
            {
                var data = SamplerGenMaps.Generate(regionSize, layer, from[(int)layer]!, from[(int)Layer.Climate]!, (regionX, regionZ));
                // Forest and shrub maps carry one extra row and column at the bottom right instead of
                // padding all round.
                return new IntDataMap2D
                {
                    Data = data, Size = (int)Math.Sqrt(data.Length), TopLeftPadding = padding,
                    BottomRightPadding = layer is Layer.Forest or Layer.Shrub ? 1 : padding,
                };
            }

            // The paddings are the ones SamplerGenMaps.Generate makes each map with.
            var landforms = Map(Layer.Landforms, TerraGenConfig.landformMapPadding);
            maps = new RegionMaps(from, Map(Layer.Climate, 2), Map(Layer.Upheaval, 3), Map(Layer.Ocean, 5), Map(Layer.Forest, 0), Map(Layer.Shrub, 0),
                new LerpedWeightedIndex2DMap(landforms.Data, landforms.Size, LandformSmoothingRadius, landforms.TopLeftPadding, landforms.BottomRightPadding));
            regions.Set(key, maps, new MemoryCacheEntryOptions { Size = 1, SlidingExpiration = TimeSpan.FromMinutes(30) });
            return maps;
        }
    }

    public override void Dispose()
    {
        regions.Dispose();
        if (Instance == this) Instance = null;
        GenTerra = null;
        api = null;
        base.Dispose();
    }
}
