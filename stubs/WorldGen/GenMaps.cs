// Stands in for Vintage Story's GenMaps (Vintagestory.ServerMods, the survival mod): the system that builds the
// world generator's climate, upheaval, ocean, forest, shrub, landform and geologic province map layers when a
// standard world's generator starts, and the static makers of those layers.
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.ServerMods.NoObf;

namespace Vintagestory.ServerMods
{
    /// <summary>
    /// The game's map generators. Built when the "standard" world type's generator starts, from the world's seed
    /// and configuration; null before then and in other world types.
    /// </summary>
    public class GenMaps : ModSystem
    {
        public MapLayerBase? climateGen;
        public MapLayerBase? upheavelGen;
        public MapLayerBase? oceanGen;
        public MapLayerBase? forestGen;
        public MapLayerBase? bushGen;
        public MapLayerBase? landformsGen;
        public MapLayerBase? geologicprovinceGen;

        /// <summary>Positions (in blocks) where the ocean map must have land: the spawn first.</summary>
        public List<XZ> requireLandAt = new();

        private ICoreServerAPI? api;

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        /// <summary>Before every other world generation system.</summary>
        public override double ExecuteOrder() => 0.0;

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.api = api;
            api.Event.InitWorldGenerator(InitWorldGen, "standard");
        }

        private void InitWorldGen()
        {
            var api = this.api!;
            var world = api.WorldManager;
            var seed = world.Seed;
            var config = world.SaveGame.WorldConfiguration;
            var landcover = config.GetString("landcover", "1").ToFloat(1f);
            var oceanScaleMul = config.GetString("oceanscale", "1").ToFloat(1f);
            var landformScale = config.GetString("landformScale", "1.0").ToFloat(1f);
            var requiresSpawnOffset = GameVersion.IsLowerVersionThan(world.SaveGame.CreatedGameVersion, "1.20.0-pre.14");

            requireLandAt.Clear();
            var spawn = api.World.DefaultSpawnPosition;
            requireLandAt.Add(spawn != null
                ? new XZ((int)Math.Floor(spawn.X), (int)Math.Floor(spawn.Z))
                : new XZ(world.MapSizeX / 2, world.MapSizeZ / 2));

            var climateNoise = MakeClimateNoise(world, seed, config);
            climateGen = GetClimateMapGen(seed + 1, climateNoise);
            upheavelGen = GetGeoUpheavelMapGen(seed + 873, TerraGenConfig.geoUpheavelMapScale);
            oceanGen = GetOceanMapGen(seed + 1873, landcover, TerraGenConfig.oceanMapScale, oceanScaleMul, requireLandAt, requiresSpawnOffset);
            forestGen = GetForestMapGen(seed + 2, TerraGenConfig.forestMapScale);
            bushGen = GetForestMapGen(seed + 109, TerraGenConfig.shrubMapScale);
            geologicprovinceGen = GetGeologicProvinceMapGen(seed + 3, api);
            landformsGen = new MapLayerLandforms(seed + 4 + 12, climateNoise, api, landformScale);
            api.Logger.Notification("Map generators of the standard world made (seed {0}).", seed);
        }

        /// <summary>The world's climate noise, from its climate mode and settings.</summary>
        private static NoiseClimate MakeClimateNoise(IWorldManagerAPI world, long seed, ITreeAttribute config)
        {
            NoiseClimate noise;
            if (config.GetString("worldClimate", "realistic") == "realistic")
            {
                var (minTemp, maxTemp) = config.GetString("startingClimate", null) switch
                {
                    "hot" => (28, 32),
                    "warm" => (19, 23),
                    "cool" => (-5, 1),
                    "icy" => (-15, -10),
                    _ => (6, 14),
                };
                var polarEquatorDistance = config.GetString("polarEquatorDistance", "50000").ToInt(50000);
                var spacingFactor = world.MapSizeZ / (double)TerraGenConfig.climateMapScale / TerraGenConfig.climateMapSubScale;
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

        /// <summary>The climate map: a <see cref="MapLayerClimate"/> over the climate noise.</summary>
        public static MapLayerBase GetClimateMapGen(long seed, NoiseClimate climateNoise) => new MapLayerClimate(seed, climateNoise);

        /// <summary>Upheaval, 0..255: a <see cref="MapLayerGeoUpheavel"/>.</summary>
        public static MapLayerBase GetGeoUpheavelMapGen(long seed, int scale) => new MapLayerGeoUpheavel(seed, scale);

        /// <summary>Ocean, 0..255 (255 open ocean): a <see cref="MapLayerOceans"/>, land forced round requireLandAt.</summary>
        public static MapLayerBase GetOceanMapGen(long seed, float landcover, int oceanMapScale, float oceanScaleMul, List<XZ> requireLandAt, bool requiresSpawnOffset)
            => new MapLayerOceans(seed, landcover, oceanMapScale, oceanScaleMul, requireLandAt, requiresSpawnOffset);

        /// <summary>Forest or shrub density, 0..255: a <see cref="MapLayerForest"/>, which must be handed the climate map by SetInputMap.</summary>
        public static MapLayerBase GetForestMapGen(long seed, int scale) => new MapLayerForest(seed, scale);

        /// <summary>
        /// Loads game:worldgen/geologicprovinces.json into <see cref="NoiseGeoProvince.provinces"/> (each variant's
        /// index, and its four levels by rock group with ScaledMaxThickness = MaxThickness × MapSizeY / 256) and
        /// returns a <see cref="MapLayerGeoProvince"/> of province indices drawn by weight.
        /// </summary>
        public static MapLayerBase GetGeologicProvinceMapGen(long seed, ICoreServerAPI api)
        {
            ArgumentNullException.ThrowIfNull(api);
            var location = new AssetLocation("game", "worldgen/geologicprovinces.json");
            var asset = api.Assets.TryGet(location) ?? throw new InvalidDataException($"The game has no {location}.");
            var provinces = asset.ToObject<GeologicProvinces>();
            if (provinces.Variants == null || provinces.Variants.Length == 0) throw new InvalidDataException($"{location} names no provinces.");
            var heightScale = api.WorldManager.MapSizeY / 256f;
            var groups = Enum.GetValues<EnumRockGroup>();
            for (var i = 0; i < provinces.Variants.Length; i++)
            {
                var variant = provinces.Variants[i] ?? throw new InvalidDataException($"{location}'s province {i} is empty.");
                variant.Index = i;
                var levels = new Dictionary<string, GeologicProvinceRockStrata>(variant.Rockstrata ?? new(), StringComparer.OrdinalIgnoreCase);
                variant.RockStrataIndexed = new GeologicProvinceRockStrata[groups.Length];
                foreach (var group in groups)
                {
                    if (!levels.TryGetValue(group.ToString(), out var level) || level == null)
                        throw new InvalidDataException($"{location}'s province {variant.Code} gives no max thickness for {group} rock.");
                    level.ScaledMaxThickness = level.MaxThickness * heightScale;
                    variant.RockStrataIndexed[(int)group] = level;
                }
            }
            NoiseGeoProvince.provinces = provinces;
            return new MapLayerGeoProvince(seed, provinces);
        }

        public override void Dispose()
        {
            climateGen = upheavelGen = oceanGen = forestGen = bushGen = landformsGen = geologicprovinceGen = null;
            api = null;
            base.Dispose();
        }
    }
}
