// Stands in for Vintage Story's map layers (Vintagestory.ServerMods): climate, upheaval, ocean, forest, geologic
// province and rock stratum thickness maps, each a grid of cells generated from the seed.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.ServerMods.NoObf;

namespace Vintagestory.ServerMods
{
    /// <summary>
    /// The climate map: cell (x, z), climateMapScale blocks a side, holds the climate noise's packed climate at
    /// (x, z) / climateMapSubScale noise cells, wobbled by up to two cells.
    /// </summary>
    public sealed class MapLayerClimate : MapLayerBase
    {
        private const double WobbleCells = 2;

        private readonly NoiseClimate climateNoise;
        private readonly NormalizedSimplexNoise wobbleX;
        private readonly NormalizedSimplexNoise wobbleZ;

        public MapLayerClimate(long seed, NoiseClimate climateNoise) : base(seed)
        {
            this.climateNoise = climateNoise ?? throw new ArgumentNullException(nameof(climateNoise));
            wobbleX = NormalizedSimplexNoise.FromDefaultOctaves(2, 1 / 8.0, 0.6, seed + 5);
            wobbleZ = NormalizedSimplexNoise.FromDefaultOctaves(2, 1 / 8.0, 0.6, seed + 6);
        }

        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            double sub = TerraGenConfig.climateMapSubScale;
            return Fill(sizeX, sizeZ, (x, z) =>
            {
                var cellX = xCoord + x;
                var cellZ = zCoord + z;
                var offsetX = WobbleCells * wobbleX.Noise(cellX, cellZ);
                var offsetZ = WobbleCells * wobbleZ.Noise(cellX, cellZ);
                return climateNoise.GetLerpedClimateAt((cellX + offsetX) / sub, (cellZ + offsetZ) / sub);
            });
        }
    }

    /// <summary>Upheaval, 0..255: mostly 0, rising in patches about <c>scale</c> cells across.</summary>
    public sealed class MapLayerGeoUpheavel : MapLayerBase
    {
        private readonly NormalizedSimplexNoise noise;

        public MapLayerGeoUpheavel(long seed, int scale) : base(seed)
        {
            if (scale <= 0) throw new ArgumentOutOfRangeException(nameof(scale), scale, "The upheaval's scale is a positive number of cells.");
            noise = NormalizedSimplexNoise.FromDefaultOctaves(4, 1.0 / scale, 0.5, seed);
        }

        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
            => Fill(sizeX, sizeZ, (x, z) => GameMath.Clamp((int)(255 * (noise.Noise(xCoord + x, zCoord + z) * 2.5 - 0.25)), 0, 255));
    }

    /// <summary>
    /// Ocean, 0..255 (0 land, 255 open ocean) in cells of oceanMapScale blocks. The less land cover, the more ocean;
    /// oceanScaleMul stretches the oceans. Within 512 blocks of each position of requireLandAt (blocks) there is only
    /// land, fading back to the noise by 1024 blocks. In worlds created before 1.20.0-pre.14
    /// (requiresSpawnOffset) that forced land is looked up 256 blocks further east and south, half a region.
    /// </summary>
    public sealed class MapLayerOceans : MapLayerBase
    {
        private const double LandRadius = 512;
        private const double FadeRadius = 1024;
        private const int SpawnOffset = 256;

        private readonly NormalizedSimplexNoise noise;
        private readonly double threshold;
        private readonly int scale;
        private readonly List<XZ> requireLandAt;
        private readonly int landOffset;

        public MapLayerOceans(long seed, float landcover, int oceanMapScale, float oceanScaleMul, List<XZ> requireLandAt, bool requiresSpawnOffset) : base(seed)
        {
            if (oceanMapScale <= 0) throw new ArgumentOutOfRangeException(nameof(oceanMapScale), oceanMapScale, "The ocean map's scale is a positive number of blocks.");
            scale = oceanMapScale;
            this.requireLandAt = requireLandAt ?? throw new ArgumentNullException(nameof(requireLandAt));
            landOffset = requiresSpawnOffset ? SpawnOffset : 0;
            // Oceans are about 4096 blocks across, times the multiplier.
            var featureBlocks = 4096 * Math.Max(0.1, (double)oceanScaleMul);
            noise = NormalizedSimplexNoise.FromDefaultOctaves(3, oceanMapScale / featureBlocks, 0.5, seed);
            // Land cover 1 leaves the noise's highest sixth or so to ocean, 0.5 about two thirds of the map.
            threshold = 1.2 * GameMath.Clamp(landcover, 0f, 1f) - 0.9;
        }

        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            return Fill(sizeX, sizeZ, (x, z) =>
            {
                var cellX = xCoord + x;
                var cellZ = zCoord + z;
                var ocean = (noise.Noise(cellX, cellZ) - threshold) * 4;
                if (ocean > 0)
                {
                    // The cell's centre, in blocks.
                    var blockX = (cellX + 0.5) * scale;
                    var blockZ = (cellZ + 0.5) * scale;
                    foreach (var land in requireLandAt)
                    {
                        var dx = blockX - (land.X + landOffset);
                        var dz = blockZ - (land.Z + landOffset);
                        var distance = Math.Sqrt(dx * dx + dz * dz);
                        if (distance < FadeRadius) ocean *= Math.Max(0, (distance - LandRadius) / (FadeRadius - LandRadius));
                    }
                }
                return GameMath.Clamp((int)(255 * ocean), 0, 255);
            });
        }
    }

    /// <summary>
    /// Forest (or shrub) density, 0..255, from the climate map it is handed by <see cref="SetInputMap"/>: wetter
    /// and milder (15 °C best) is denser, times a patchy noise about <c>scale</c> cells across. Output cell i of a
    /// GenLayer call reads the input map at inner coordinate i × inputMap.InnerSize / outputMap.InnerSize.
    /// </summary>
    public sealed class MapLayerForest : MapLayerBase
    {
        private readonly NormalizedSimplexNoise noise;
        private IntDataMap2D? inputMap;
        private IntDataMap2D? outputMap;

        public MapLayerForest(long seed, int scale) : base(seed)
        {
            if (scale <= 0) throw new ArgumentOutOfRangeException(nameof(scale), scale, "The forest's scale is a positive number of cells.");
            noise = NormalizedSimplexNoise.FromDefaultOctaves(3, 1.0 / scale, 0.6, seed);
        }

        public override void SetInputMap(IntDataMap2D inputMap, IntDataMap2D outputMap)
        {
            this.inputMap = inputMap ?? throw new ArgumentNullException(nameof(inputMap));
            this.outputMap = outputMap ?? throw new ArgumentNullException(nameof(outputMap));
        }

        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            var input = inputMap ?? throw new InvalidOperationException("The forest layer reads a climate map, and was given none (SetInputMap).");
            var output = outputMap!;
            if (output.InnerSize <= 0) throw new InvalidOperationException($"The forest layer's output map has no inner part ({output.Size} cells, padding {output.TopLeftPadding} and {output.BottomRightPadding}).");
            var step = (float)input.InnerSize / output.InnerSize;
            return Fill(sizeX, sizeZ, (x, z) =>
            {
                var climate = input.GetUnpaddedColorLERPed(x * step, z * step);
                var rain = ((climate >> 8) & 0xff) / 255.0;
                var degrees = Climate.GetScaledAdjustedTemperature((climate >> 16) & 0xff, 0);
                var mildness = Math.Clamp(1 - Math.Abs(degrees - 15) / 30.0, 0, 1);
                var patch = Math.Clamp(0.6 + noise.Noise(xCoord + x, zCoord + z) * 1.5, 0, 1.4);
                return GameMath.Clamp((int)(255 * rain * mildness * patch), 0, 255);
            });
        }
    }

    /// <summary>
    /// Geologic provinces: each cell (geoProvMapScale blocks) holds a province index, drawn by the provinces' weights
    /// for patches of 16 cells whose edges are wobbled by up to 6 cells.
    /// </summary>
    public sealed class MapLayerGeoProvince : MapLayerBase
    {
        private const int PatchCells = 16;
        private const double WobbleCells = 6;

        private readonly int[] weights;
        private readonly int totalWeight;
        private readonly NormalizedSimplexNoise wobbleX;
        private readonly NormalizedSimplexNoise wobbleZ;

        public MapLayerGeoProvince(long seed, GeologicProvinces provinces) : base(seed)
        {
            ArgumentNullException.ThrowIfNull(provinces);
            if (provinces.Variants == null || provinces.Variants.Length == 0) throw new ArgumentException("There are no geologic provinces to pick from.", nameof(provinces));
            weights = provinces.Variants.Select(variant => Math.Max(0, variant.Weight)).ToArray();
            totalWeight = weights.Sum();
            wobbleX = NormalizedSimplexNoise.FromDefaultOctaves(3, 1 / 12.0, 0.5, seed + 1);
            wobbleZ = NormalizedSimplexNoise.FromDefaultOctaves(3, 1 / 12.0, 0.5, seed + 2);
        }

        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            return Fill(sizeX, sizeZ, (x, z) =>
            {
                var cellX = xCoord + x;
                var cellZ = zCoord + z;
                var patchX = (int)Math.Floor((cellX + WobbleCells * wobbleX.Noise(cellX, cellZ)) / PatchCells);
                var patchZ = (int)Math.Floor((cellZ + WobbleCells * wobbleZ.Noise(cellX, cellZ)) / PatchCells);
                return Pick(patchX, patchZ);
            });
        }

        private int Pick(int patchX, int patchZ)
        {
            // With no weight at all every province is as likely.
            InitPositionSeed(patchX, patchZ);
            if (totalWeight <= 0) return NextInt(weights.Length);
            var draw = NextInt(totalWeight);
            for (var i = 0; i < weights.Length; i++)
            {
                draw -= weights[i];
                if (draw < 0) return i;
            }
            return weights.Length - 1;
        }
    }

    /// <summary>
    /// A rock stratum's thickness, in blocks, per cell: the sum over the octaves of max(0, amplitude × noise(frequency
    /// × cell) - threshold), truncated to an int (0 and up).
    /// </summary>
    public sealed class MapLayerCustomPerlin : MapLayerBase
    {
        private readonly SimplexNoise noise;
        private readonly double[] thresholds;

        public MapLayerCustomPerlin(long seed, double[] amplitudes, double[] frequencies, double[] thresholds) : base(seed)
        {
            ArgumentNullException.ThrowIfNull(thresholds);
            noise = new SimplexNoise(amplitudes, frequencies, seed + 12321);
            if (thresholds.Length != noise.OctaveCount)
                throw new ArgumentException($"{thresholds.Length} thresholds for {noise.OctaveCount} octaves; each octave has one.", nameof(thresholds));
            this.thresholds = (double[])thresholds.Clone();
        }

        public override int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ)
        {
            return Fill(sizeX, sizeZ, (x, z) =>
            {
                var thickness = 0.0;
                for (var i = 0; i < thresholds.Length; i++)
                    thickness += Math.Max(0, noise.OctaveNoise(i, xCoord + x, zCoord + z) - thresholds[i]);
                return (int)Math.Min(thickness, int.MaxValue);
            });
        }
    }

    /// <summary>The geologic provinces the world generator loaded, by their index in the file.</summary>
    public static class NoiseGeoProvince
    {
        public static GeologicProvinces? provinces;
    }
}
