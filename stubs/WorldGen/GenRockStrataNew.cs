// Stands in for Vintage Story's GenRockStrataNew (Vintagestory.ServerMods, the survival mod): the rock strata's
// thickness noises, and the geologic province and rock strata maps it saves in each map region.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.ServerMods.NoObf;

namespace Vintagestory.ServerMods
{
    /// <summary>
    /// At the standard world's generator start, reads game:worldgen/rockstrata.json and makes each stratum's
    /// thickness noise; <see cref="GenerateMapRegion"/> then fills a map region's province map and strata maps as the
    /// game saves them.
    /// </summary>
    public class GenRockStrataNew : ModSystem
    {
        private ICoreServerAPI? api;
        private MapLayerCustomPerlin[] strataNoises = [];

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        /// <summary>After GenMaps, before the mods that read what it saves.</summary>
        public override double ExecuteOrder() => 0.1;

        public override void StartServerSide(ICoreServerAPI api)
        {
            this.api = api;
            api.Event.InitWorldGenerator(InitWorldGen, "standard");
        }

        private void InitWorldGen()
        {
            var api = this.api!;
            var location = new AssetLocation("game", "worldgen/rockstrata.json");
            var strata = (api.Assets.TryGet(location) ?? throw new InvalidDataException($"The game has no {location}.")).ToObject<RockStrataConfig>();
            if (strata.Variants == null || strata.Variants.Length == 0) throw new InvalidDataException($"{location} names no strata.");
            var mapSizeY = api.WorldManager.MapSizeY;
            // The world's seed as an int, as the game adds to it.
            var seed = api.WorldManager.Seed;
            var noises = new MapLayerCustomPerlin[strata.Variants.Length];
            for (var i = 0; i < strata.Variants.Length; i++)
            {
                var stratum = strata.Variants[i] ?? throw new InvalidDataException($"{location}'s stratum {i} is empty.");
                stratum.Init(api.World);
                var amplitudes = (double[])stratum.Amplitudes.Clone();
                var frequencies = (double[])stratum.Frequencies.Clone();
                var thresholds = (double[])stratum.Thresholds.Clone();
                if (amplitudes.Length != frequencies.Length || amplitudes.Length != thresholds.Length)
                    throw new InvalidDataException($"{location}'s stratum {stratum.BlockCode} has octave lists of different lengths.");
                for (var t = 0; t < frequencies.Length; t++)
                {
                    frequencies[t] /= TerraGenConfig.rockStrataOctaveScale;
                    amplitudes[t] *= mapSizeY;
                    thresholds[t] *= mapSizeY;
                }
                noises[i] = new MapLayerCustomPerlin(seed + 23423 + i, amplitudes, frequencies, thresholds);
            }
            strataNoises = noises;
        }

        /// <summary>
        /// Fills the region's GeologicProvinceMap (GenMaps' geologicprovinceGen over the region's cells with
        /// geoProvMapPadding all round) and RockStrata (one map per stratum, in file order, over the region's
        /// rockStrataScale cells with 2 cells of padding all round).
        /// </summary>
        public void GenerateMapRegion(IMapRegion region, int regionX, int regionZ)
        {
            ArgumentNullException.ThrowIfNull(region);
            var api = this.api ?? throw new InvalidOperationException("The rock strata generator has not started.");
            if (strataNoises.Length == 0) throw new InvalidOperationException("The rock strata generator has not read the rock strata (no standard world generator started).");
            var provinceGen = api.ModLoader.GetModSystem<GenMaps>()?.geologicprovinceGen
                              ?? throw new InvalidOperationException("GenMaps has no geologic province generator.");
            var regionSize = api.WorldManager.RegionSize;

            var provinceSize = regionSize / TerraGenConfig.geoProvMapScale;
            var padding = TerraGenConfig.geoProvMapPadding;
            int[] provinces;
            lock (provinceGen)
            {
                provinces = provinceGen.GenLayer(regionX * provinceSize - padding, regionZ * provinceSize - padding,
                    provinceSize + 2 * padding, provinceSize + 2 * padding);
            }
            region.GeologicProvinceMap = new IntDataMap2D
            {
                Data = provinces, Size = provinceSize + 2 * padding, TopLeftPadding = padding, BottomRightPadding = padding,
            };

            var strataSize = regionSize / TerraGenConfig.rockStrataScale;
            var maps = new IntDataMap2D[strataNoises.Length];
            for (var i = 0; i < maps.Length; i++)
            {
                var noise = strataNoises[i];
                int[] data;
                lock (noise)
                {
                    data = noise.GenLayer(regionX * strataSize - 2, regionZ * strataSize - 2, strataSize + 4, strataSize + 4);
                }
                maps[i] = new IntDataMap2D { Data = data, Size = strataSize + 4, TopLeftPadding = 2, BottomRightPadding = 2 };
            }
            region.RockStrata = maps;
        }

        public override void Dispose()
        {
            strataNoises = [];
            api = null;
            base.Dispose();
        }
    }
}
