// Stands in for Vintage Story's world generation basics (Vintagestory.ServerMods and Vintagestory.GameContent):
// the position-seeded random sequence every map layer draws from, the map layer itself, the generator's scales,
// and the climate's temperature scale.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.ServerMods
{
    /// <summary>
    /// A pseudo-random sequence seeded by the world seed and a position: <see cref="InitPositionSeed"/> starts the
    /// sequence of a position, and each <see cref="NextInt"/> draws the next number of it. The same seed and
    /// position always give the same numbers. The sequence is state of the instance, so it is not thread safe.
    /// </summary>
    public class NoiseBase
    {
        /// <summary>The seed this was made with.</summary>
        protected readonly long worldSeed;
        private readonly ulong mapGenSeed;
        private ulong currentSeed;

        public NoiseBase(long worldSeed)
        {
            this.worldSeed = worldSeed;
            mapGenSeed = WorldGenMix.Mix((ulong)worldSeed ^ 0x5DEECE66DUL);
            currentSeed = mapGenSeed;
        }

        /// <summary>Starts the sequence of the position (xPos, zPos).</summary>
        public void InitPositionSeed(int xPos, int zPos)
        {
            var position = ((ulong)(uint)xPos << 32) | (uint)zPos;
            currentSeed = WorldGenMix.Mix(mapGenSeed ^ WorldGenMix.Mix(position + 0x2545F4914F6CDD1DUL));
        }

        /// <summary>The next number of the sequence, 0 ≤ n &lt; max; advances the sequence.</summary>
        public int NextInt(int max)
        {
            if (max <= 0) throw new ArgumentOutOfRangeException(nameof(max), max, "NextInt draws from 0 up to a positive bound.");
            return (int)(WorldGenMix.Next(ref currentSeed) % (ulong)max);
        }
    }

    /// <summary>
    /// One map of the world generator: a grid of cells (in the layer's own scale), generated a rectangle at a time.
    /// The same layer type and seed always generate the same values at the same cells.
    /// </summary>
    public abstract class MapLayerBase : NoiseBase
    {
        protected MapLayerBase(long seed) : base(seed) { }

        /// <summary>
        /// The values of cells xCoord .. xCoord + sizeX - 1 by zCoord .. zCoord + sizeZ - 1, row-major: cell
        /// (xCoord + x, zCoord + z) at index z × sizeX + x.
        /// </summary>
        public abstract int[] GenLayer(int xCoord, int zCoord, int sizeX, int sizeZ);

        /// <summary>
        /// Hands a layer fed by another map (the forest layer) its input map and the map it will fill, which it
        /// keeps for the next <see cref="GenLayer"/> calls. Layers that read no map ignore it.
        /// </summary>
        public virtual void SetInputMap(IntDataMap2D inputMap, IntDataMap2D outputMap) { }

        /// <summary>
        /// The rectangle every layer's <see cref="GenLayer"/> returns, its size checked first: each cell's value from
        /// its place (x, z) in the rectangle, at index z × sizeX + x.
        /// </summary>
        protected static int[] Fill(int sizeX, int sizeZ, Func<int, int, int> cell)
        {
            if (sizeX < 0 || sizeZ < 0 || (long)sizeX * sizeZ > 1 << 26)
                throw new ArgumentOutOfRangeException(nameof(sizeX), $"Can't generate a map of {sizeX} × {sizeZ} cells.");
            var result = new int[sizeX * sizeZ];
            for (var z = 0; z < sizeZ; z++)
                for (var x = 0; x < sizeX; x++)
                    result[z * sizeX + x] = cell(x, z);
            return result;
        }
    }

    /// <summary>
    /// The world generator's settings, as the game's scale: every map scale is the side of one of the map's cells,
    /// in blocks. Plain public static fields; the mod hashes them all.
    /// </summary>
    public static class TerraGenConfig
    {
        /// <summary>Blocks a climate map cell has a side.</summary>
        public static int climateMapScale = 32;

        /// <summary>Climate map cells a cell of the climate noise has a side (so a noise cell is 512 blocks).</summary>
        public static int climateMapSubScale = 16;

        /// <summary>Blocks a landform map cell has a side.</summary>
        public static int landformMapScale = 16;

        /// <summary>Cells of padding round a region's landform map.</summary>
        public static int landformMapPadding = 4;

        /// <summary>Blocks an ocean map cell has a side.</summary>
        public static int oceanMapScale = 32;

        /// <summary>Blocks a forest map cell has a side.</summary>
        public static int forestMapScale = 32;

        /// <summary>Blocks a shrub map cell has a side.</summary>
        public static int shrubMapScale = 16;

        /// <summary>The size of upheaval's features, in the cells of its map.</summary>
        public static int geoUpheavelMapScale = 64;

        /// <summary>Blocks a geologic province map cell has a side.</summary>
        public static int geoProvMapScale = 64;

        /// <summary>Cells of padding round a region's geologic province map.</summary>
        public static int geoProvMapPadding = 6;

        /// <summary>Cells the province map is box-blurred over on each side.</summary>
        public static int geoProvSmoothingRadius = 2;

        /// <summary>Blocks a rock strata map cell has a side.</summary>
        public static int rockStrataScale = 16;

        /// <summary>What the rock strata's octave frequencies are divided by.</summary>
        public static int rockStrataOctaveScale = 32;

        /// <summary>The sea level of a map 256 blocks high.</summary>
        public static int seaLevel = 110;
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>The climate's temperature scale.</summary>
    public static class Climate
    {
        /// <summary>
        /// A temperature in degrees Celsius, -20..40, from the climate map's unscaled 0..255 (about 4.25 units a
        /// degree), colder by 1 degree for every 6.4 blocks above sea level (warmer below it, up to the limits).
        /// </summary>
        public static int GetScaledAdjustedTemperature(int unscaledTemp, int distToSealevel)
            => GameMath.Clamp((int)((unscaledTemp - distToSealevel / 1.5f) / 4.25f) - 20, -20, 40);

        /// <summary>The unscaled 0..255 value of a temperature in degrees, the inverse of the scale above at sea level.</summary>
        internal static double UnscaledOf(double degrees) => (degrees + 20) * 4.25;
    }
}
