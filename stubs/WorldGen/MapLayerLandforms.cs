// Stands in for Vintage Story's landform map layer (Vintagestory.ServerMods): which landform each landform map cell
// has, picked by a position seed among the landforms the climate there allows, as the game's world generator does.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods.NoObf;

namespace Vintagestory.ServerMods
{
    /// <summary>
    /// The landform map: each cell (landformMapScale blocks) holds a landform index (see
    /// <see cref="LandformsWorldProperty.LandFormsByIndex"/>). Each position is wobbled by two noises, the climate is
    /// read from the climate noise at the wobbled position, a parent landform is drawn per block of positions the
    /// size of the landform scale (stretched for maps higher than 256), and a mutation of it per two positions.
    /// The landforms are the game's own, read from game:worldgen/landforms.json once per server.
    /// Not thread safe: the draws share the instance's position seed, and the climate noise may be shared too.
    /// </summary>
    public class MapLayerLandforms : MapLayerBase
    {
        private readonly Picker picker;
        private readonly NoiseClimate climateNoise;
        private readonly NormalizedSimplexNoise noisegenX;
        private readonly NormalizedSimplexNoise noisegenY;
        private readonly float wobbleIntensity;

        public MapLayerLandforms(long seed, NoiseClimate climateNoise, ICoreServerAPI api, float landformScale) : base(seed)
        {
            ArgumentNullException.ThrowIfNull(api);
            this.climateNoise = climateNoise ?? throw new ArgumentNullException(nameof(climateNoise));
            var landforms = GameLandforms.Of(api);
            var scale = TerraGenConfig.landformMapScale * landformScale;
            // Maps higher than 256 blocks stretch the landforms; lower ones are never shrunk.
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
            return Fill(sizeX, sizeZ, (x, z) =>
            {
                // The wobble is sampled at the cell itself and truncated toward zero.
                var offsetX = (int)(wobbleIntensity * noisegenX.Noise(xCoord + x, zCoord + z) * 1.2f);
                var offsetZ = (int)(wobbleIntensity * noisegenY.Noise(xCoord + x, zCoord + z) * 1.2f);
                var worldX = xCoord + x + offsetX;
                var worldZ = zCoord + z + offsetZ;
                // Landform cells over climateMapScale are climate noise cells when landformMapScale equals
                // climateMapSubScale; the division is an integer one.
                var climate = climateNoise.GetLerpedClimateAt(worldX / TerraGenConfig.climateMapScale, worldZ / TerraGenConfig.climateMapScale);
                var rain = (climate >> 8) & 0xff;
                var temperature = Climate.GetScaledAdjustedTemperature((climate >> 16) & 0xff, 0);
                return picker.GetLandformIndexAt(worldX, worldZ, temperature, rain);
            });
        }

        /// <summary>The draws: a parent landform by weight among those the climate allows, then maybe one of its mutations.</summary>
        private sealed class Picker(long seed, LandformsWorldProperty landforms, float scale) : NoiseBase(seed)
        {
            private readonly double[] weights = new double[landforms.Variants.Length];

            public int GetLandformIndexAt(int unscaledXpos, int unscaledZpos, int temp, int rain)
            {
                // Scaled as floats and truncated, so a block of positions shares one parent draw.
                var xpos = unscaledXpos / scale;
                var zpos = unscaledZpos / scale;
                var index = GetParentLandformIndexAt((int)xpos, (int)zpos, temp, rain);
                var mutations = landforms.Variants[index].Mutations;
                if (mutations == null || mutations.Length == 0) return index;

                // Mutations are drawn per two positions, far finer than the parent.
                InitPositionSeed(unscaledXpos / 2, unscaledZpos / 2);
                var value = NextInt(101) / 100f;
                for (var i = 0; i < mutations.Length; i++)
                {
                    var variant = mutations[i];
                    if (variant.UseClimateMap)
                    {
                        var rainUnused = rain - GameMath.Clamp(rain, variant.MinRain, variant.MaxRain);
                        var tempUnused = temp - GameMath.Clamp(temp, variant.MinTemp, variant.MaxTemp);
                        if (rainUnused != 0 || tempUnused != 0) continue;
                    }
                    value -= mutations[i].Chance;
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
                        if (rainUnused != 0 || tempUnused != 0) weight = 0;
                    }
                    weights[i] = weight;
                    sum += weight;
                }
                // A draw of 0 (or no weight at all) gives the first variant.
                var value = sum * (NextInt(10000) / 10000d);
                for (var i = 0; i < variants.Length; i++)
                {
                    value -= weights[i];
                    if (value <= 0) return variants[i].index;
                }
                return variants[^1].index;
            }
        }
    }

    /// <summary>The game's own landforms, read once per server from game:worldgen/landforms.json and indexed.</summary>
    internal static class GameLandforms
    {
        private static readonly ConditionalWeakTable<ICoreServerAPI, LandformsWorldProperty> Loaded = new();

        public static LandformsWorldProperty Of(ICoreServerAPI api) => Loaded.GetValue(api, Load);

        /// <summary>
        /// Variants get 0..n-1 in file order; then every variant's mutations, parent by parent in file order, get n,
        /// n+1, ...; LandFormsByIndex holds all of them by index.
        /// </summary>
        private static LandformsWorldProperty Load(ICoreServerAPI api)
        {
            var location = new AssetLocation("game", "worldgen/landforms.json");
            var asset = api.Assets.TryGet(location) ?? throw new InvalidDataException($"The game has no {location}.");
            var landforms = asset.ToObject<LandformsWorldProperty>();
            if (landforms.Variants == null || landforms.Variants.Length == 0) throw new InvalidDataException($"{location} names no landforms.");
            var byIndex = new List<LandformVariant>();
            for (var i = 0; i < landforms.Variants.Length; i++)
            {
                var variant = landforms.Variants[i] ?? throw new InvalidDataException($"{location}'s landform {i} is empty.");
                variant.index = i;
                byIndex.Add(variant);
            }
            foreach (var variant in landforms.Variants)
            {
                foreach (var mutation in variant.Mutations ?? [])
                {
                    if (mutation == null) throw new InvalidDataException($"{location}'s landform {variant.Code} has an empty mutation.");
                    mutation.index = byIndex.Count;
                    byIndex.Add(mutation);
                }
            }
            landforms.LandFormsByIndex = byIndex.ToArray();
            return landforms;
        }
    }
}
