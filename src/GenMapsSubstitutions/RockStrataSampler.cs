using System;
using RenraVo.Terrain;
using Microsoft.Extensions.Caching.Memory;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using Vintagestory.ServerMods.NoObf;

namespace RenraVo.GenMapsSubstitutions;

/// <summary>
/// <para>Reproduces vanilla's per-column rock stratum choice: the strata are
/// sampled from their own noise, a geologic province is laid over each
/// column, and <see cref="RockColumn.TopStratum"/> picks the stratum that
/// ends up at the column top.</para>
///
/// <para>Regions are built on demand from the same generators vanilla uses
/// and kept in a bounded cache; <see cref="Saved"/> wraps the provinces and
/// strata a map region already holds so <see cref="TopRockFromSaved"/> can
/// answer from them instead.</para>
/// </summary>
public sealed class RockStrataSampler
{
    /// <summary>
    /// One region's smoothed provinces, its strata maps and the raw province
    /// data they were built from.
    /// </summary>
    internal sealed record RegionRock(
        LerpedWeightedIndex2DMap Provinces,
        IntDataMap2D[] Strata,
        int[] ProvinceData);

    public sealed class SavedRegion
    {
        internal SavedRegion(RegionRock rock) => Rock = rock;

        internal RegionRock Rock { get; }
    }

    private const int RegionsKept = 96;

    private readonly RockStrataConfig strata;
    private readonly RockStratumShape[] shapes;
    private readonly string[] codes;
    private readonly string defaultCode;
    private readonly MapLayerCustomPerlin[] strataNoises;
    private readonly MapLayerBase provinceGen;
    private readonly GeologicProvinces provinces;
    private readonly SimplexNoise distortX;
    private readonly SimplexNoise distortZ;

    private readonly int regionSize;
    private readonly int regionChunkSize;
    private readonly int seaLevel;
    private readonly MemoryCache regions;
    private readonly object[] regionLocks;

    /// <summary>Province weights, reused across columns on one thread.</summary>
    [ThreadStatic]
    private static float[]? weightScratch;

    private RockStrataSampler(ICoreServerAPI api, RockStrataConfig strata, int defaultRockId)
    {
        regions = new MemoryCache(new MemoryCacheOptions
        {
            SizeLimit = RegionsKept,
            CompactionPercentage = 0.25
        });
        regionLocks = new object[64];

        this.strata = strata;
        regionSize = api.WorldManager.RegionSize;
        // This is integer division, so a region size that is not a multiple of the chunk size
        // loses the remainder.
        regionChunkSize = regionSize / GlobalConstants.ChunkSize;
        seaLevel = TerraGenConfig.seaLevel;
        for (int i = 0; i < regionLocks.Length; i++) regionLocks[i] = new object();
        int mapSizeY = api.WorldManager.MapSizeY;
        int worldgenSeed = WorldgenSeed.Of(api.WorldManager);

        shapes = new RockStratumShape[strata.Variants.Length];
        codes = new string[strata.Variants.Length];
        strataNoises = new MapLayerCustomPerlin[strata.Variants.Length];

        // Every stratum's own height noise is scaled relative to the map's
        // height in blocks.
        for (int i = 0; i < strata.Variants.Length; i++)
        {
            RockStratum stratum = strata.Variants[i];
            shapes[i] = new RockStratumShape(
                stratum.GenDir == EnumStratumGenDir.TopDown,
                (int)stratum.RockGroup,
                stratum.RockGroup == EnumRockGroup.Sedimentary,
                stratum.BlockId == defaultRockId);
            codes[i] = CodeOf(api, stratum.BlockId);

            // The octave lists are scaled in place below, so copies keep the config's own arrays
            // unscaled.
            double[] amplitudes = (double[])stratum.Amplitudes.Clone();
            double[] frequencies = (double[])stratum.Frequencies.Clone();
            double[] thresholds = (double[])stratum.Thresholds.Clone();
            // TryCreate has already checked that the three lists are the same length, so one index
            // serves all of them.
            for (int t = 0; t < frequencies.Length; t++)
            {
                frequencies[t] /= TerraGenConfig.rockStrataOctaveScale;
                amplitudes[t] *= mapSizeY;
                thresholds[t] *= mapSizeY;
            }
            strataNoises[i] = new MapLayerCustomPerlin(
                worldgenSeed + 23423 + i, amplitudes, frequencies, thresholds);
        }

        defaultCode = CodeOf(api, defaultRockId);
        provinceGen = GenMaps.GetGeologicProvinceMapGen(worldgenSeed + 3, api);
        provinces = NoiseGeoProvince.provinces;

        // Both distortion seeds come from the sea level, not the worldgen seed, so worlds with the
        // same sea level warp columns alike.
        int seed = api.World.SeaLevel + 9876;
        distortX = new SimplexNoise(
            [14, 9, 6, 3], [0.01, 0.02, 0.04, 0.08], seed);
        distortZ = new SimplexNoise(
            [14, 9, 6, 3], [0.01, 0.02, 0.04, 0.08], seed + 1);
    }

    /// <summary>A sampler over the world in <paramref name="api"/>, or — with
    /// <paramref name="reason"/> naming why — none.</summary>
    public static RockStrataSampler? TryCreate(ICoreServerAPI api, out string reason)
    {
        GenRockStrataNew? vanilla = api.ModLoader.GetModSystem<GenRockStrataNew>(true);
        if (vanilla == null)
        {
            reason = "vanilla's rock strata generator is not loaded";
            return null;
        }

        IAsset? asset = api.Assets.TryGet(new AssetLocation("game", "worldgen/rockstrata.json"));
        RockStrataConfig? strata = asset?.ToObject<RockStrataConfig>();
        if (strata?.Variants == null || strata.Variants.Length == 0)
        {
            reason = "worldgen/rockstrata.json could not be read";
            return null;
        }

        // Init resolves each stratum before its octave lists are checked.
        foreach (RockStratum stratum in strata.Variants)
        {
            stratum.Init(api.World);
            if (stratum.Amplitudes.Length != stratum.Frequencies.Length ||
                stratum.Amplitudes.Length != stratum.Thresholds.Length)
            {
                reason = $"worldgen/rockstrata.json's stratum {stratum.BlockCode} " +
                         "has octave lists of different lengths";
                return null;
            }
        }

        int defaultRockId = GlobalConfig.GetInstance(api).defaultRockId;
        // A non-positive id is treated as no default rock.
        if (defaultRockId <= 0)
        {
            reason = "worldgen/global.json names no default rock this world has";
            return null;
        }

        reason = "";
        return new RockStrataSampler(api, strata, defaultRockId);
    }

    /// <summary>
    /// The rock name at a column, from the region built for it.
    /// </summary>
    public string TopRock(int worldX, int worldZ, int height)
    {
        if (worldX < 0 || worldZ < 0)
        {
            // A column off the playable world has no rock to name.
            return "";
        }
        // Division truncates toward zero, so this chunk math holds only because negative columns
        // were turned away above.
        int chunkX = worldX / GlobalConstants.ChunkSize;
        int chunkZ = worldZ / GlobalConstants.ChunkSize;
        return TopRockIn(
            Region(chunkX / regionChunkSize, chunkZ / regionChunkSize), worldX, worldZ, height);
    }

    /// <summary>
    /// The saved region's provinces and strata, captured once so every
    /// column of the region can be answered from them.
    /// <c>null</c> when the region holds none.
    /// </summary>
    public static SavedRegion? Saved(IMapRegion? mapRegion)
    {
        // A region with no strata or no province data cannot answer, so it yields null.
        if (mapRegion?.RockStrata == null || mapRegion.RockStrata.Length == 0 ||
            mapRegion.GeologicProvinceMap?.Data == null)
        {
            return null;
        }
        IntDataMap2D provinces = mapRegion.GeologicProvinceMap;
        return new SavedRegion(new RegionRock(
            new LerpedWeightedIndex2DMap(
                provinces.Data, provinces.Size, TerraGenConfig.geoProvSmoothingRadius,
                provinces.TopLeftPadding, provinces.BottomRightPadding),
            mapRegion.RockStrata,
            provinces.Data));
    }

    /// <summary>
    /// The rock name at one column, from the saved region's provinces and
    /// strata as they stand.
    /// </summary>
    public string TopRockFromSaved(SavedRegion saved, int worldX, int worldZ, int height)
    {
        return TopRockIn(saved.Rock, worldX, worldZ, height);
    }

    /// <summary>
    /// How the saved region reads against a freshly built one: the number of
    /// strata that differ, missing ones included, the number expected, and
    /// whether the province map differs.
    /// </summary>
    public (int Mismatched, int Expected, bool ProvinceMismatch) CompareSaved(
        IMapRegion? mapRegion, int regionX, int regionZ)
    {
        RegionRock fresh = Region(regionX, regionZ);
        int mismatched = 0;
        int saved = mapRegion?.RockStrata?.Length ?? 0;
        int compared = Math.Min(fresh.Strata.Length, saved);
        for (int i = 0; i < compared; i++)
        {
            // A null stratum counts as differing.
            int[]? data = mapRegion!.RockStrata![i]?.Data;
            if (data == null || !data.AsSpan().SequenceEqual(fresh.Strata[i].Data))
            {
                mismatched++;
            }
        }

        int[]? savedProvinces = mapRegion?.GeologicProvinceMap?.Data;
        // A region with no saved province data counts as a province mismatch.
        bool provinceMismatch = savedProvinces == null ||
                                !savedProvinces.AsSpan().SequenceEqual(fresh.ProvinceData);
        // Saved strata beyond the fresh count are ignored, and missing ones count as mismatches.
        // For example, 10 fresh against 8 saved with one differing gives (3, 10, …).
        return (mismatched + Math.Max(0, fresh.Strata.Length - saved),
            fresh.Strata.Length,
            provinceMismatch);
    }

    /// <summary>The column's rock, against a region already in hand.</summary>
    private string TopRockIn(RegionRock region, int worldX, int worldZ, int height)
    {
        int chunkX = worldX / GlobalConstants.ChunkSize;
        int chunkZ = worldZ / GlobalConstants.ChunkSize;
        int lx = worldX - chunkX * GlobalConstants.ChunkSize;
        int lz = worldZ - chunkZ * GlobalConstants.ChunkSize;
        int rdx = chunkX % regionChunkSize;
        int rdz = chunkZ % regionChunkSize;

        // Provinces are smoothed at a coarser scale than the strata, and the
        // strata are evaluated at the warped column.
        float inv = 1f / TerraGenConfig.geoProvMapScale;
        // The buffer is per thread, so columns need no lock. It is replaced whenever its length
        // differs from the province count, because the field is static and shared by every
        // sampler.
        float[]? weights = weightScratch;
        if (weights == null || weights.Length != provinces.Variants.Length)
        {
            weights = new float[provinces.Variants.Length];
            weightScratch = weights;
        }
        region.Provinces.WeightsAt(
            rdx * inv * GlobalConstants.ChunkSize + lx * inv,
            rdz * inv * GlobalConstants.ChunkSize + lz * inv,
            weights);

        Span<float> top = stackalloc float[4];
        // Each of the four levels sums its thickness weighted by province share; provinces with
        // zero share add nothing.
        for (int p = 0; p < weights.Length; p++)
        {
            float strength = weights[p];
            if (strength == 0)
            {
                continue;
            }
            GeologicProvinceRockStrata[] levels = provinces.Variants[p].RockStrataIndexed;
            // This assumes every province lists at least four strata levels.
            for (int i = 0; i < 4; i++)
            {
                top[i] += levels[i].ScaledMaxThickness * strength;
            }
        }

        float distortX = (float)this.distortX.Noise(worldX, worldZ);
        float distortZ = (float)this.distortZ.Noise(worldX, worldZ);

        // The multiplier is held to 0.9..1.1. For example, a distortion sum of 45 gives 1.5, which
        // is clamped to 1.1, and a sum of 0 gives 0.9.
        float chanceMul = GameMath.Clamp((distortX + distortZ) / 30f, 0.9f, 1.1f);

        // The shapes are cut to the region's strata count, so a saved region with fewer strata
        // than the config is never indexed past its end.
        int stratum = RockColumn.TopStratum(
            height, seaLevel, shapes.AsSpan(0, Math.Min(shapes.Length, region.Strata.Length)),
            index =>
            {
                IntDataMap2D strataMap = region.Strata[index];
                float chunkDivStratum = (float)strataMap.InnerSize / regionChunkSize;
                // Clamped per coordinate.
                float stratumBlockRx = Math.Max(
                    rdx * chunkDivStratum +
                    chunkDivStratum * (lx + distortX) / GlobalConstants.ChunkSize, -1.499f);
                float stratumBlockRz = Math.Max(
                    rdz * chunkDivStratum +
                    chunkDivStratum * (lz + distortZ) / GlobalConstants.ChunkSize, -1.499f);
                return strataMap.GetIntLerpedCorrectly(stratumBlockRx, stratumBlockRz);
            },
            top, chanceMul);
        // A negative result means no stratum was chosen, and the default rock is used.
        return stratum >= 0 ? codes[stratum] : defaultCode;
    }

    /// <summary>
    /// The region the column sits in: built on a miss, under a stripe of
    /// locks, so concurrent callers build it only once.
    /// </summary>
    private RegionRock Region(int regionX, int regionZ)
    {
        // Region X goes in the high 32 bits and Z, cast to uint, in the low 32, so a negative Z
        // cannot sign-extend over X. For example, (1, -1) packs to 0x1_FFFFFFFF.
        long key = ((long)regionX << 32) | (uint)regionZ;
        if (regions.TryGetValue(key, out RegionRock? region) && region != null)
        {
            return region;
        }
        // The unsigned modulo keeps the stripe index in 0..63 for negative keys. Regions sharing a
        // stripe only wait on each other's builds; reads that hit the cache never take a lock.
        lock (regionLocks[(int)((ulong)key % (ulong)regionLocks.Length)])
        {
            // This second lookup catches a region another caller built while this one waited, so
            // each region is built only once.
            if (regions.TryGetValue(key, out region) && region != null)
            {
                return region;
            }
            RegionRock made = MakeRegion(regionX, regionZ);
            // The cache has a SizeLimit, so every entry must carry a Size. At one unit each, at
            // most 96 regions are kept, and compaction drops a quarter of them when the limit is
            // reached.
            regions.Set(key, made, new MemoryCacheEntryOptions
            {
                Size = 1,
                SlidingExpiration = TimeSpan.FromMinutes(30)
            });
            return made;
        }
    }

    /// <summary>
    /// Builds one region: the padded province map with its smoothing, and
    /// each stratum's padded noise map.
    /// </summary>
    private RegionRock MakeRegion(int regionX, int regionZ)
    {
        int geoProvRegionSize = regionSize / TerraGenConfig.geoProvMapScale;
        int padding = TerraGenConfig.geoProvMapPadding;
        int[] provinceData;
        // One generator serves every region, and builds under different stripes can run at once,
        // so each call is serialized on the generator itself.
        lock (provinceGen)
        {
            // The padded window starts padding cells before the region and is 2 × padding wider.
            // For example, a size of 16 with padding 4 reads 24 cells starting at 16·rx − 4.
            provinceData = provinceGen.GenLayer(
                regionX * geoProvRegionSize - padding,
                regionZ * geoProvRegionSize - padding,
                geoProvRegionSize + 2 * padding,
                geoProvRegionSize + 2 * padding);
        }
        // The provinces blur over the padded map.
        var provinceMaps = new LerpedWeightedIndex2DMap(
            provinceData, geoProvRegionSize + 2 * padding,
            TerraGenConfig.geoProvSmoothingRadius, padding, padding);

        int strataRegionSize = regionSize / TerraGenConfig.rockStrataScale;
        IntDataMap2D[] strataMaps = new IntDataMap2D[strataNoises.Length];
        for (int i = 0; i < strataMaps.Length; i++)
        {
            MapLayerCustomPerlin map = strataNoises[i];
            // Two cells of padding on each side, with the origin shifted back by two, put inner
            // cell 0 on the region's first strata cell.
            var written = new IntDataMap2D
            {
                Size = strataRegionSize + 4,
                TopLeftPadding = 2,
                BottomRightPadding = 2,
            };
            // Each stratum's noise layer is shared across regions, so it is locked the same way as
            // the province generator.
            lock (map)
            {
                written.Data = map.GenLayer(
                    regionX * strataRegionSize - 2,
                    regionZ * strataRegionSize - 2,
                    strataRegionSize + 4,
                    strataRegionSize + 4);
            }
            strataMaps[i] = written;
        }

        return new RegionRock(provinceMaps, strataMaps, provinceData);
    }

    /// <summary>A block's domain code, "" for a block the world lacks.</summary>
    private static string CodeOf(ICoreServerAPI api, int blockId)
    {
        // Id 0 and ids outside the block list both map to "".
        if (blockId <= 0 || blockId >= api.World.Blocks.Count)
        {
            return "";
        }
        return api.World.Blocks[blockId]?.Code?.ToString() ?? "";
    }

}
