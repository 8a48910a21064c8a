using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;

namespace RenraVo.GenMapsSubstitutions;

/// <summary>
/// The sampler's own copies of vanilla's six map generators: climate, upheaval, ocean, forest, shrub and landforms. They are built from the
/// world's seed and configuration so that maps can be generated without touching the instances the game's world generation uses.
///
/// Each copy is compared with the game's instance on a few regions. Where the game's instance is not vanilla's type, where no copy could be
/// made, or where the two generate different maps, the sampler follows the game's instance instead, as the world does.
/// </summary>
public sealed class SamplerGenMaps : ModSystem
{
    /// <summary>The server's API, to build the copies on and to choose between them and the game's instances.</summary>
    private ICoreServerAPI? api;
    /// <summary>The copies in use and what they were chosen from, or none, while no world is generating.</summary>
    private volatile GeneratorSet current = GeneratorSet.None;
    /// <summary>
    /// The sampler's climate copy and its landform layer share one NoiseClimate instance, so one
    /// lock guards both. The same holds for the game's pair, which is why LandformsLock also hands
    /// out the climate lock.
    /// </summary>
    private readonly object ownClimateNoiseLock = new object();
    private readonly object gameClimateNoiseLock = new object();

    /// <summary>
    /// Each property reads current afresh. If Settle replaces the set between two reads, they can
    /// come from different sets.
    /// </summary>
    public MapLayerBase? ClimateGen => current.Chosen[(int) Layer.Climate];
    public MapLayerBase? UpheavalGen => current.Chosen[(int) Layer.Upheaval];
    public MapLayerBase? OceanGen => current.Chosen[(int) Layer.Ocean];
    public MapLayerBase? ForestGen => current.Chosen[(int) Layer.Forest];
    public MapLayerBase? ShrubGen => current.Chosen[(int) Layer.Shrub];
    public MapLayerBase? LandformsGen => current.Chosen[(int) Layer.Landforms];

    /// <summary>
    /// The lock a column that reads the climate map must hold: the game's when the climate generator in use is the game's, otherwise the
    /// sampler's own.
    /// </summary>
    public object? ClimateLock => current.FollowsGame[(int) Layer.Climate] ? gameClimateNoiseLock : ownClimateNoiseLock;

    /// <summary>
    /// The lock a column that reads landforms must hold: the game's when the landforms generator in use is the game's, otherwise the
    /// sampler's own.
    /// </summary>
    public object? LandformsLock => current.FollowsGame[(int) Layer.Landforms] ? gameClimateNoiseLock : ownClimateNoiseLock;

    /// <summary>The top rock's band arithmetic, or null when no column's top block could be resolved.</summary>
    public RockStrataSampler? Rocks { get; private set; }

    /// <summary>Why the top rock could not be resolved, or how it can still change.</summary>
    public string NoRocksReason { get; private set; } = "the world generator has not started";

    /// <summary>Whether every map has been built, which is what reading one of them requires.</summary>
    public bool IsReady => current.Chosen.All(layer => layer != null);

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

    /// <summary>After vanilla's GenMaps.</summary>
    public override double ExecuteOrder() => 0.15;

    public override void StartServerSide(ICoreServerAPI api)
    {
        this.api = api;
        // Only the "standard" world type starts the sampler. In other world types current stays
        // None and IsReady stays false.
        api.Event.InitWorldGenerator(InitWorldGen, "standard");
    }

    /// <summary>
    /// Builds the sampler's copies, chooses each against the game's instance, and reads the rock strata.
    /// </summary>
    private void InitWorldGen()
    {
        // Set in StartServerSide, which runs before the world generator is initialised.
        var api = this.api!;
        GeneratorSet set;
        try
        {
            var game = api.ModLoader.GetModSystem<GenMaps>(true)
                       ?? throw new InvalidOperationException("vanilla's GenMaps is not loaded");
            var own = MakeCopies(api, game);
            // Choices are not logged here. Settle logs them when it judges again.
            set = Choose(api, game, own, log: false);
        }
        catch (Exception e)
        {
            // Leaves every layer null, so IsReady is false and both locks resolve to the sampler's
            // own.
            current = GeneratorSet.None;
            api.Logger.Error("RenraVo: the sampler's map generators could not be made, " +
                             "so it cannot sample this world: {0}", e);
            return;
        }

        // Published before the rock strata are read, so a failure there does not take the maps
        // away.
        current = set;
        RockStrataSampler? rocks;
        string? unresolved;
        try
        {
            rocks = RockStrataSampler.TryCreate(api, out unresolved);
        }
        catch (Exception e)
        {
            rocks = null;
            unresolved = e.Message;
            api.Logger.Warning("RenraVo: no top rock in column samples, the rock strata could not be read: {0}", e);
        }
        Rocks = rocks;
        NoRocksReason = unresolved!;
        if (rocks == null)
            api.Logger.Notification("RenraVo: no top rock in column samples: {0}", unresolved);
    }

    /// <summary>
    /// Re-chooses against the game's instances as they are now, logging what is followed. The sampler's copies are not rebuilt; the ones made
    /// when the world generator started are judged again.
    /// </summary>
    public void Settle()
    {
        var api = this.api;
        var set = current;
        var gameMaps = set.GameMaps;
        // Does nothing before a world generator has started, or after the copies failed, since
        // None has no GameMaps.
        if (api == null || gameMaps == null) return;
        current = Choose(api, gameMaps, set.Own);
    }

    /// <summary>
    /// One copy per layer, each still to be judged against vanilla's. A layer whose copy could not be built is left out rather than failing the
    /// others.
    /// </summary>
    private MapLayerBase?[] MakeCopies(ICoreServerAPI api, GenMaps gameMaps)
    {
        var own = new MapLayerBase?[Layers.Length];
        // The seed offsets below must equal the ones the game's generators were built with.
        // Otherwise Choose finds different maps and follows the game's instance.
        var seed = WorldgenSeed.Of(api.WorldManager);
        var config = api.WorldManager.SaveGame.WorldConfiguration;
        var landcover = config.GetString("landcover", "1").ToFloat(1f);
        var oceanScaleMul = config.GetString("oceanscale", "1").ToFloat(1f);
        var landformScale = config.GetString("landformScale", "1.0").ToFloat(1f);
        // Decided by the version the world was created in, not by the running game's version.
        var requiresSpawnOffset = GameVersion.IsLowerVersionThan(api.WorldManager.SaveGame.CreatedGameVersion, "1.20.0-pre.14");

        // Climate's inputs differ between worlds (the climate mode and these settings), so it is derived here rather than taken from vanilla.
        var climateNoise = MakeClimateNoise(api, seed, config);

        void Try(Layer layer, Func<MapLayerBase?> make)
        {
            try
            {
                own[(int) layer] = make();
            }
            catch (Exception e)
            {
                own[(int) layer] = null;
                api.Logger.Warning("RenraVo: the sampler's copy of the {0} map generator could not be made: {1}", Name(layer), e);
            }
        }

        Try(Layer.Climate, () => GenMaps.GetClimateMapGen(seed + 1, climateNoise));
        Try(Layer.Upheaval, () => GenMaps.GetGeoUpheavelMapGen(seed + 873, TerraGenConfig.geoUpheavelMapScale));
        Try(Layer.Ocean, () =>
        {
            // With no forced land the ocean copy is not built, so Choose follows the game's ocean
            // generator.
            return gameMaps.requireLandAt.Count == 0
                ? throw new InvalidOperationException("vanilla's GenMaps forced no land at spawn")
                : GenMaps.GetOceanMapGen(seed + 1873, landcover, TerraGenConfig.oceanMapScale, oceanScaleMul, gameMaps.requireLandAt, requiresSpawnOffset);
        });
        Try(Layer.Forest, () => GenMaps.GetForestMapGen(seed + 2, TerraGenConfig.forestMapScale));
        // Shrubs use the forest generator with their own seed and scale.
        Try(Layer.Shrub, () => GenMaps.GetForestMapGen(seed + 109, TerraGenConfig.shrubMapScale));
        Try(Layer.Landforms, () =>
        {
            return new SamplerLandformLayer(seed + 4 + 12, climateNoise, api, landformScale,
                NoiseLandforms.LandformsProperty ?? throw new InvalidOperationException("the sampler's landforms are not loaded"));
        });
        return own;
    }

    /// <summary>
    /// Chooses between each copy and the matching instance of vanilla's maps. The copy is used unless the game's instance is not vanilla's type,
    /// the copy could not be made, or the two generate different maps at the sampled regions; then the game's instance is followed. A copy that
    /// cannot be compared stays in use.
    /// </summary>
    private GeneratorSet Choose(ICoreServerAPI api, GenMaps gameMaps, MapLayerBase?[] own, bool log = true)
    {
        var chosen = new MapLayerBase?[Layers.Length];
        var followsGame = new bool[Layers.Length];
        var world = api.WorldManager;
        var mapX = world.MapSizeX / 2 / world.RegionSize;
        var mapZ = world.MapSizeZ / 2 / world.RegionSize;
        // The map centre and a second region 37 east and up to 23 north. The Z offset is clamped
        // so it never goes below zero. For example, a map 1,024,000 blocks wide with 512-block
        // regions gives a centre region X of 1000.
        var regions = new[] { (mapX, mapZ), (mapX + 37, Math.Max(0, mapZ - 23)) };

        void Follow(Layer layer, MapLayerBase theirs, string why)
        {
            chosen[(int) layer] = theirs;
            followsGame[(int) layer] = true;
            if (log)
                api.Logger.Warning(
                    "RenraVo: the game's {0} map generator {1}, so the sampler follows it as the world does. " +
                    "It is the same instance the game's world generation uses, so sampling from other threads is not safe while chunks are generated there.",
                    Name(layer), why);
        }

        foreach (var layer in Layers)
        {
            var copy = own[(int) layer];
            var theirs = GameLayer(gameMaps, layer);
            chosen[(int) layer] = copy;
            // Without a game instance there is nothing to compare against. The copy is used as is,
            // and if it is also null, IsReady stays false.
            if (theirs == null) continue;
            if (copy == null)
            {
                Follow(layer, theirs, "could not be copied");
                continue;
            }
            // The landform copy is a SamplerLandformLayer, so the game's instance is checked
            // against vanilla's landform type instead of the copy's own type.
            var kind = layer == Layer.Landforms ? typeof(MapLayerLandforms) : copy.GetType();
            if (theirs.GetType() != kind)
            {
                Follow(layer, theirs, $"is a {theirs.GetType().FullName}, not vanilla's {kind.FullName}");
                continue;
            }
            // A copy is only any use when it generates the same maps vanilla does. That is checked rather than assumed.
            try
            {
                // Climate comes first in Layer, so by the time forest and shrub are compared, this
                // is already the chosen climate generator. Both sides get the same climate input,
                // so only the layer itself can differ.
                var climate = chosen[(int) Layer.Climate];
                var same = regions.All(region => Generate(world.RegionSize, layer, theirs, climate, region)
                    .AsSpan().SequenceEqual(Generate(world.RegionSize, layer, copy, climate, region)));
                if (same) continue;
            }
            catch (Exception e)
            {
                // The copy stays in use.
                if (log)
                    api.Logger.Warning("RenraVo: the game's {0} map generator could not be compared with the sampler's copy, " +
                                       "which is used: {1}", Name(layer), e);
                continue;
            }
            Follow(layer, theirs, "generates other maps than vanilla's");
        }
        return new GeneratorSet(gameMaps, own, chosen, followsGame);
    }

    /// <summary>
    /// Generates one map the way a server does, for comparing a generator against a copy. Forest and shrub are handed a climate map of the
    /// region as their input, the others generate their padded region directly.
    /// </summary>
    internal static int[] Generate(int regionSize, Layer layer, MapLayerBase generator, MapLayerBase climateGenerator, (int, int) region)
    {
        // Scale and padding per layer, as the server generates them. Upheaval uses the climate
        // map's scale.
        var (scale, padding) = layer switch
        {
            Layer.Climate => (TerraGenConfig.climateMapScale, 2),
            Layer.Upheaval => (TerraGenConfig.climateMapScale, 3),
            Layer.Ocean => (TerraGenConfig.oceanMapScale, 5),
            Layer.Landforms => (TerraGenConfig.landformMapScale, TerraGenConfig.landformMapPadding),
            Layer.Forest => (TerraGenConfig.forestMapScale, 0),
            _ => (TerraGenConfig.shrubMapScale, 0),
        };
        // For example, a 512-block region at a scale of 32 gives 16 cells, and a padding of 2
        // makes a 20 by 20 map.
        var chunks = regionSize / scale;
        if (layer is not (Layer.Forest or Layer.Shrub))
            return generator.GenLayer(region.Item1 * chunks - padding, region.Item2 * chunks - padding,
                chunks + 2 * padding, chunks + 2 * padding);

        // The climate input is padded by 2 on every side, so it is padded + 4 cells wide.
        var padded = regionSize / TerraGenConfig.climateMapScale;
        var map = new IntDataMap2D
        {
            Data = climateGenerator.GenLayer(region.Item1 * padded - 2, region.Item2 * padded - 2, padded + 4, padded + 4),
            Size = padded + 4, TopLeftPadding = 2, BottomRightPadding = 2,
        };
        // Forest and shrub output one extra row and column, held as bottom-right padding.
        var parent = new IntDataMap2D { Size = chunks + 1, BottomRightPadding = 1 };
        generator.SetInputMap(map, parent);
        return generator.GenLayer(region.Item1 * chunks, region.Item2 * chunks, chunks + 1, chunks + 1);
    }

    /// <summary>Vanilla's instance of a layer.</summary>
    private static MapLayerBase? GameLayer(GenMaps maps, Layer layer) => layer switch
    {
        Layer.Climate => maps.climateGen,
        Layer.Upheaval => maps.upheavelGen,
        Layer.Ocean => maps.oceanGen,
        Layer.Forest => maps.forestGen,
        Layer.Shrub => maps.bushGen,
        _ => maps.landformsGen,
    };

    /// <summary>The name a layer is reported by.</summary>
    private static string Name(Layer layer) => layer switch
    {
        Layer.Landforms => "landform",
        _ => layer.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The climate noise, derived from the world's climate mode and settings the way GenMaps derives its own rather than taken from vanilla.
    /// </summary>
    private static NoiseClimate MakeClimateNoise(ICoreServerAPI api, long seed, ITreeAttribute config)
    {
        NoiseClimate noise;
        // Any climate mode other than "realistic" gets the patchy noise.
        if (config.GetString("worldClimate", "realistic") == "realistic")
        {
            // The requested starting climate's temperature band.
            var (minTemp, maxTemp) = config.GetString("startingClimate", null) switch
            {
                "hot" => (28, 32),
                "warm" => (19, 23),
                "cool" => (-5, 1),
                "icy" => (-15, -10),
                _ => (6, 14),
            };
            var polarEquatorDistance = config.GetString("polarEquatorDistance", "50000").ToInt(50000);
            var spacingFactor = api.WorldManager.MapSizeZ / (double) TerraGenConfig.climateMapScale / TerraGenConfig.climateMapSubScale;
            noise = new NoiseClimateRealistic(seed, spacingFactor, polarEquatorDistance, minTemp, maxTemp)
            {
                GeologicActivityStrength = config.GetString("geologicActivity", null).ToFloat(0.05f),
            };
        }
        else
        {
            noise = new NoiseClimatePatchy(seed);
        }
        noise.rainMul = config.GetString("globalPrecipitation", "1").ToFloat(1f);
        noise.tempMul = config.GetString("globalTemperature", "1").ToFloat(1f);
        return noise;
    }

    /// <summary>The maps a world generator can produce.</summary>
    internal enum Layer
    {
        /// <summary>
        /// Order matters: Choose relies on Climate being chosen before Forest and Shrub. The values
        /// also index the arrays in GeneratorSet.
        /// </summary>
        Climate,
        Upheaval,
        Ocean,
        Forest,
        Shrub,
        Landforms,
    }

    private static readonly Layer[] Layers = Enum.GetValues<Layer>();

    /// <summary>
    /// Which instances are in use and what they were chosen from: the game's maps, the sampler's copies, and which way each layer was chosen.
    /// </summary>
    private sealed class GeneratorSet(GenMaps? gameMaps, MapLayerBase?[] own, MapLayerBase?[] chosen, bool[] followsGame)
    {
        /// <summary>Vanilla's instances, which the copies are compared against.</summary>
        public GenMaps? GameMaps { get; } = gameMaps;
        /// <summary>The copies themselves, as they were when chosen, whichever of them is in use.</summary>
        public MapLayerBase?[] Own { get; } = own;
        /// <summary>The instances in use, chosen per layer: a valid copy where it agrees, or the game's where it cannot be trusted to.</summary>
        public MapLayerBase?[] Chosen { get; } = chosen;
        /// <summary>Whether a layer's instance is the game's rather than a copy, which is what the lock for a column sampled under it must be.</summary>
        public bool[] FollowsGame { get; } = followsGame;

        /// <summary>
        /// Every layer is null and none follows the game, so IsReady is false and the locks resolve
        /// to the sampler's own.
        /// </summary>
        public static readonly GeneratorSet None = new(null, new MapLayerBase?[Layers.Length], new MapLayerBase?[Layers.Length], new bool[Layers.Length]);
    }

    public string Describe()
    {
        var set = current;
        // Matches IsReady: any missing layer means no generators.
        if (set.Chosen.Any(layer => layer == null))
            return "The sampler has no map generators for this world.";

        var followed = Layers.Where(layer => set.FollowsGame[(int) layer]).Select(Name).ToArray();
        return followed.Length == 0
            ? "Every map generator is the sampler's own copy of vanilla's."
            : $"Following the game's {string.Join(", ", followed)} generator{(followed.Length > 1 ? "s" : "")}, " +
              "which a mod has changed (not thread safe); the rest are the sampler's own copies.";
    }

    /// <summary>
    /// One token per layer naming the generator in use and whether it is the game's.
    /// </summary>
    public string Fingerprint()
    {
        var set = current;
        return string.Join(";", Layers.Select(layer =>
            $"{Name(layer)}:{(set.FollowsGame[(int) layer] ? "game" : "own")}:{set.Chosen[(int) layer]?.GetType().FullName ?? "none"}"));
    }

    public override void Dispose()
    {
        current = GeneratorSet.None;
        Rocks = null;
        api = null;
        base.Dispose();
    }
}

/// <summary>
/// The sampler's own instance of vanilla's landforms generator: it wobbles each position, reads the climate there from its own climate noise
/// and picks a landform with a position seed.
/// </summary>
internal sealed class SamplerLandformLayer : MapLayerBase
{
    private readonly Picker picker;
    private readonly NoiseClimate climateNoise;
    private readonly NormalizedSimplexNoise noisegenX;
    private readonly NormalizedSimplexNoise noisegenY;
    private readonly float wobbleIntensity;

    public SamplerLandformLayer(long seed, NoiseClimate climateNoise, ICoreServerAPI api, float landformScale,
        LandformsWorldProperty landforms) : base(seed)
    {
        this.climateNoise = climateNoise;
        var scale = TerraGenConfig.landformMapScale * landformScale;
        // Worlds taller than 256 blocks stretch landforms: a height of 512 doubles the scale.
        // Lower worlds are never shrunk.
        scale *= Math.Max(1f, api.WorldManager.MapSizeY / 256f);
        picker = new Picker(seed, landforms, scale);
        var octaves = 2;
        var octaveDistance = 2f * TerraGenConfig.landformMapScale;
        var persistence = 0.9f;
        wobbleIntensity = TerraGenConfig.landformMapScale * 1.5f;
        noisegenX = NormalizedSimplexNoise.FromDefaultOctaves(octaves, 1f / octaveDistance, persistence, seed + 2L);
        noisegenY = NormalizedSimplexNoise.FromDefaultOctaves(octaves, 1f / octaveDistance, persistence, seed + 1231296L);
    }

    public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
    {
        var map = new int[sizeX * sizeZ];
        for (var x = 0; x < sizeX; x++)
        {
            for (var z = 0; z < sizeZ; z++)
            {
                // The wobble offset is truncated toward zero, and the noise is sampled at the
                // unwobbled position.
                var offsetX = (int) (wobbleIntensity * noisegenX.Noise(xCoord + x, zCoord + z) * 1.2f);
                var offsetZ = (int) (wobbleIntensity * noisegenY.Noise(xCoord + x, zCoord + z) * 1.2f);
                var worldX = xCoord + x + offsetX;
                var worldZ = zCoord + z + offsetZ;
                // The climate is read at the wobbled position, in climate map cells.
                var climate = climateNoise.GetLerpedClimateAt(worldX / TerraGenConfig.climateMapScale, worldZ / TerraGenConfig.climateMapScale);
                // Rain is packed in bits 8 to 15 and temperature in bits 16 to 23 of the climate
                // value.
                var rain = (climate >> 8) & 0xff;
                var temperature = Climate.GetScaledAdjustedTemperature((climate >> 16) & 0xff, 0);
                map[z * sizeX + x] = picker.GetLandformIndexAt(worldX, worldZ, temperature, rain);
            }
        }
        return map;
    }

    private sealed class Picker(long seed, LandformsWorldProperty landforms, float scale) : NoiseBase(seed)
    {
        /// <summary>
        /// The weights buffer and the position seed are shared state, so one Picker, and so one
        /// SamplerLandformLayer, must never run on two threads at once. LandformsLock exists for
        /// this.
        /// </summary>
        private readonly double[] weights = new double[landforms.Variants.Length];

        public int GetLandformIndexAt(int unscaledXpos, int unscaledZpos, int temp, int rain)
        {
            // Scaled as floats, then truncated, so a whole block of positions shares one parent
            // draw.
            var xpos = unscaledXpos / scale;
            var zpos = unscaledZpos / scale;
            var index = GetParentLandformIndexAt((int) xpos, (int) zpos, temp, rain);
            var mutations = landforms.Variants[index].Mutations;
            if (mutations == null || mutations.Length == 0) return index;

            // Mutations draw with a seed from half the unscaled position, so they vary far more
            // finely than the parent landform.
            InitPositionSeed(unscaledXpos / 2, unscaledZpos / 2);
            // A value from 0 to 1 in hundredths.
            var value = NextInt(101) / 100f;
            for (var i = 0; i < mutations.Length; i++)
            {
                var variant = mutations[i];
                if (variant.UseClimateMap)
                {
                    var rainUnused = rain - GameMath.Clamp(rain, variant.MinRain, variant.MaxRain);
                    var tempUnused = temp - GameMath.Clamp(temp, variant.MinTemp, variant.MaxTemp);
                    // The clamp changes nothing only when the value lies inside the variant's
                    // range. A variant outside its range is skipped.
                    if (rainUnused != 0 || tempUnused != 0) continue;
                }
                value -= mutations[i].Chance;
                // Chances add up in order. If they never reach the drawn value, the parent
                // landform stays.
                if (value <= 0) return mutations[i].index;
            }
            return index;
        }

        private int GetParentLandformIndexAt(int xpos, int zpos, int temp, int rain)
        {
            InitPositionSeed(xpos, zpos);
            var variants = landforms.Variants;
            var sum = 0d;
            for (var i = 0; i < variants.Length; i++)
            {
                var weight = variants[i].Weight;
                if (variants[i].UseClimateMap)
                {
                    var rainUnused = rain - GameMath.Clamp(rain, variants[i].MinRain, variants[i].MaxRain);
                    var tempUnused = temp - GameMath.Clamp(temp, variants[i].MinTemp, variants[i].MaxTemp);
                    // A landform outside its climate range can only be picked through the
                    // zero-draw case below.
                    if (rainUnused != 0 || tempUnused != 0) weight = 0;
                }
                weights[i] = weight;
                sum += weight;
            }
            // The draw runs from 0 up to just under sum. A draw of 0 returns the first variant
            // whatever its weight, which is also what happens when every weight is 0.
            var value = sum * (NextInt(10000) / 10000d);
            for (var i = 0; i < variants.Length; i++)
            {
                value -= weights[i];
                if (value <= 0) return variants[i].index;
            }
            // Reached only when floating-point rounding leaves a positive remainder after every
            // weight is subtracted.
            return variants[^1].index;
        }
    }
}
