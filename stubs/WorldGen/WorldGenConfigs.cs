// Stands in for Vintage Story's world generation data (Vintagestory.ServerMods.NoObf): landforms, rock strata,
// geologic provinces and the global world generation settings, read from the game's JSON assets with
// Newtonsoft.Json (property names matched case-insensitively).
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Vintagestory.ServerMods.NoObf
{
    /// <summary>game:worldgen/landforms.json: the landforms, parents and their mutations.</summary>
    public class LandformsWorldProperty
    {
        public string Code = "";
        public LandformVariant[] Variants = [];

        /// <summary>
        /// Every landform by the index a landform map holds: the variants 0..n-1 in file order, then each variant's
        /// mutations, parent by parent in file order, n, n+1, ... Filled by whoever loads the file.
        /// </summary>
        [JsonIgnore] public LandformVariant[] LandFormsByIndex = [];
    }

    /// <summary>One landform: how often it is picked, in which climate, and the shape of its terrain.</summary>
    public class LandformVariant
    {
        public string Code = "";

        /// <summary>The parent draw's weight.</summary>
        public double Weight;

        /// <summary>Whether the climate ranges below limit where it can be picked.</summary>
        public bool UseClimateMap;

        /// <summary>Degrees Celsius.</summary>
        public int MinTemp = -50;
        public int MaxTemp = 50;

        /// <summary>Rain, 0..255.</summary>
        public int MinRain;
        public int MaxRain = 255;

        /// <summary>A mutation's share of its parent's cells, 0..1.</summary>
        public float Chance;

        public LandformVariant[]? Mutations;

        /// <summary>Heights, as fractions 0..1 of the map's height, ascending, at which the thresholds below hold.</summary>
        public float[] TerrainYKeyPositions = [];

        /// <summary>How solid the terrain is at each key height, 0..1: 1 solid at the bottom, falling to 0 above the surface.</summary>
        public float[] TerrainYKeyThresholds = [];

        /// <summary>The landform's index in a landform map; set by whoever loads the file.</summary>
        [JsonIgnore] public int index;
    }

    /// <summary>game:worldgen/rockstrata.json.</summary>
    public class RockStrataConfig
    {
        public RockStratum[] Variants = [];
    }

    /// <summary>Whether a stratum fills a column from its bottom up or from its top down.</summary>
    public enum EnumStratumGenDir
    {
        BottomUp,
        TopDown,
    }

    /// <summary>The four groups of rock; the value indexes a province's four levels.</summary>
    public enum EnumRockGroup
    {
        Igneous,
        Metamorphic,
        Sedimentary,
        Volcanic,
    }

    /// <summary>
    /// One rock stratum: its block, its direction and group, and the octaves of its thickness noise (amplitudes and
    /// thresholds as fractions of the map's height, frequencies per strata map cell before rockStrataOctaveScale).
    /// </summary>
    public class RockStratum
    {
        public AssetLocation BlockCode = new("game", "air");

        /// <summary>The block's id, set by <see cref="Init"/>; 0 (air) when the world has no such block.</summary>
        [JsonIgnore] public int BlockId;

        public EnumStratumGenDir GenDir;
        public EnumRockGroup RockGroup;
        public double[] Amplitudes = [];
        public double[] Thresholds = [];
        public double[] Frequencies = [];

        /// <summary>Finds the block's id in the world's blocks: 0 (air) when there is no such block.</summary>
        public void Init(IWorldAccessor world)
        {
            ArgumentNullException.ThrowIfNull(world);
            BlockId = 0;
            foreach (var block in world.Blocks)
            {
                if (block?.Code != null && block.Code.Equals(BlockCode))
                {
                    BlockId = block.BlockId;
                    return;
                }
            }
        }
    }

    /// <summary>game:worldgen/geologicprovinces.json.</summary>
    public class GeologicProvinces
    {
        public GeologicProvinceVariant[] Variants = [];
    }

    /// <summary>
    /// One geologic province: how often it is picked, and each rock group's greatest thickness in blocks of a map
    /// 256 high (JSON "rockstrata": { "igneous": { "maxThickness": 40 }, ... }).
    /// </summary>
    public class GeologicProvinceVariant
    {
        public string Code = "";
        public int Weight;
        public Dictionary<string, GeologicProvinceRockStrata> Rockstrata = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The variant's index in the file, set when the provinces are loaded.</summary>
        [JsonIgnore] public int Index;

        /// <summary>The four groups' levels, indexed by <see cref="EnumRockGroup"/>; set when the provinces are loaded.</summary>
        [JsonIgnore] public GeologicProvinceRockStrata[] RockStrataIndexed = [];
    }

    /// <summary>A province's limit on one rock group.</summary>
    public class GeologicProvinceRockStrata
    {
        /// <summary>Blocks, for a map 256 high.</summary>
        public float MaxThickness;

        /// <summary>MaxThickness scaled to the world's height (× MapSizeY / 256); set when the provinces are loaded.</summary>
        [JsonIgnore] public float ScaledMaxThickness;
    }

    /// <summary>game:worldgen/global.json: the world generator's global settings, here its default rock.</summary>
    public class GlobalConfig
    {
        private static readonly ConditionalWeakTable<ICoreServerAPI, GlobalConfig> Instances = new();

        /// <summary>The rock that fills what no stratum fills.</summary>
        public AssetLocation? defaultRockCode;

        /// <summary>The default rock's block id; 0 when the file or the world has none.</summary>
        [JsonIgnore] public int defaultRockId;

        /// <summary>
        /// The settings of the world the API serves, read once: the file's default rock, its id found in the world's
        /// blocks. A world without the file or without the block gets id 0.
        /// </summary>
        public static GlobalConfig GetInstance(ICoreServerAPI api)
        {
            ArgumentNullException.ThrowIfNull(api);
            return Instances.GetValue(api, Load);
        }

        private static GlobalConfig Load(ICoreServerAPI api)
        {
            var config = api.Assets.TryGet(new AssetLocation("game", "worldgen/global.json"))?.ToObject<GlobalConfig>() ?? new GlobalConfig();
            config.defaultRockId = 0;
            if (config.defaultRockCode == null) return config;
            foreach (var block in api.World.Blocks)
            {
                if (block?.Code != null && block.Code.Equals(config.defaultRockCode))
                {
                    config.defaultRockId = block.BlockId;
                    break;
                }
            }
            return config;
        }
    }
}
