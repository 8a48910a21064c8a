// Stands in for Vintage Story's region maps (Vintagestory.API.Datastructures and Vintagestory.API.Common): a square
// map of ints with padding round it, the blurred index map provinces and landforms are weighted with, and the map
// region that keeps a region's maps.
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Datastructures
{
    /// <summary>
    /// A square map of <see cref="Size"/> × <see cref="Size"/> ints, row-major (index z × Size + x), whose inner part
    /// starts <see cref="TopLeftPadding"/> cells in and ends <see cref="BottomRightPadding"/> cells before the far
    /// edges. Inner coordinate x is data index x + TopLeftPadding.
    /// </summary>
    public class IntDataMap2D
    {
        /// <summary>Size × Size values; empty until the map is generated.</summary>
        public int[] Data = [];
        public int Size;
        public int TopLeftPadding;
        public int BottomRightPadding;

        /// <summary>The cells a side of the unpadded part has.</summary>
        public int InnerSize => Size - TopLeftPadding - BottomRightPadding;

        /// <summary>
        /// The value at inner coordinates (x, z), lerped bilinearly between the four cells round the point (cell
        /// (i, j) holds the value at i, j exactly) and truncated to an int. Cells outside the data are read as the
        /// nearest edge cell, so points in the padding, or just outside it, are answered too.
        /// </summary>
        public int GetIntLerpedCorrectly(float x, float z)
        {
            CheckData();
            Corners(x, z, out var x0, out var x1, out var z0, out var z1, out var fx, out var fz);
            var top = Data[z0 * Size + x0] + (Data[z0 * Size + x1] - (double)Data[z0 * Size + x0]) * fx;
            var bottom = Data[z1 * Size + x0] + (Data[z1 * Size + x1] - (double)Data[z1 * Size + x0]) * fx;
            return (int)(top + (bottom - top) * fz);
        }

        /// <summary>
        /// Like <see cref="GetIntLerpedCorrectly"/>, for maps holding 0xRRGGBB colours (the climate map): each of the
        /// three bytes is lerped on its own. Bits above the 24 are dropped.
        /// </summary>
        public int GetUnpaddedColorLERPed(float x, float z)
        {
            CheckData();
            Corners(x, z, out var x0, out var x1, out var z0, out var z1, out var fx, out var fz);
            return ColorLerp.BiLerpRgb(Data[z0 * Size + x0], Data[z0 * Size + x1], Data[z1 * Size + x0], Data[z1 * Size + x1], fx, fz);
        }

        private void Corners(float x, float z, out int x0, out int x1, out int z0, out int z1, out double fx, out double fz)
        {
            var dataX = (double)x + TopLeftPadding;
            var dataZ = (double)z + TopLeftPadding;
            var floorX = Math.Floor(dataX);
            var floorZ = Math.Floor(dataZ);
            fx = dataX - floorX;
            fz = dataZ - floorZ;
            var last = Size - 1;
            x0 = ClampIndex(floorX, last);
            x1 = ClampIndex(floorX + 1, last);
            z0 = ClampIndex(floorZ, last);
            z1 = ClampIndex(floorZ + 1, last);
        }

        private static int ClampIndex(double index, int last) => index <= 0 ? 0 : index >= last ? last : (int)index;

        private void CheckData()
        {
            if (Size <= 0 || Data == null || Data.Length < Size * Size)
                throw new InvalidOperationException($"The map holds {Data?.Length ?? 0} values, not the {Size} × {Size} its size says.");
        }
    }

    /// <summary>
    /// A square map of indices (provinces, landforms), box-blurred into each index's share of every cell's
    /// neighbourhood and read as those shares lerped between cells. The padding is the room the blur needs: cells
    /// nearer the edge than the blur radius are blurred over the part of the box inside the map.
    /// </summary>
    public class LerpedWeightedIndex2DMap
    {
        private readonly int size;
        private readonly int topLeftPadding;
        // Each cell's shares, packed: cell c's entries are cellStart[c] .. cellStart[c + 1] - 1.
        private readonly int[] cellStart;
        private readonly int[] entryIndex;
        private readonly float[] entryWeight;

        public LerpedWeightedIndex2DMap(int[] rawData, int sizeX, int boxBlurRadius, int dataTopLeftPadding, int dataBottomRightPadding)
        {
            ArgumentNullException.ThrowIfNull(rawData);
            if (sizeX <= 0 || rawData.Length != sizeX * sizeX)
                throw new ArgumentException($"A square map of side {sizeX} holds {sizeX * sizeX} indices, not {rawData.Length}.", nameof(rawData));
            if (boxBlurRadius < 0) throw new ArgumentOutOfRangeException(nameof(boxBlurRadius), boxBlurRadius, "The blur radius can't be negative.");
            if (dataTopLeftPadding < 0 || dataBottomRightPadding < 0 || dataTopLeftPadding + dataBottomRightPadding >= sizeX)
                throw new ArgumentException($"Paddings {dataTopLeftPadding} and {dataBottomRightPadding} leave nothing of a map of side {sizeX}.");
            size = sizeX;
            topLeftPadding = dataTopLeftPadding;

            // The distinct indices, each given a slot to count in.
            var distinct = rawData.Distinct().OrderBy(index => index).ToArray();
            var slotOf = new Dictionary<int, int>(distinct.Length);
            for (var i = 0; i < distinct.Length; i++) slotOf[distinct[i]] = i;
            var slots = new int[rawData.Length];
            for (var i = 0; i < rawData.Length; i++) slots[i] = slotOf[rawData[i]];

            cellStart = new int[sizeX * sizeX + 1];
            var indices = new List<int>();
            var weights = new List<float>();
            var counts = new int[distinct.Length];
            for (var z = 0; z < sizeX; z++)
            {
                for (var x = 0; x < sizeX; x++)
                {
                    Array.Clear(counts);
                    var total = 0;
                    var fromX = Math.Max(0, x - boxBlurRadius);
                    var toX = Math.Min(sizeX - 1, x + boxBlurRadius);
                    var fromZ = Math.Max(0, z - boxBlurRadius);
                    var toZ = Math.Min(sizeX - 1, z + boxBlurRadius);
                    for (var bz = fromZ; bz <= toZ; bz++)
                        for (var bx = fromX; bx <= toX; bx++)
                        {
                            counts[slots[bz * sizeX + bx]]++;
                            total++;
                        }
                    for (var s = 0; s < counts.Length; s++)
                    {
                        if (counts[s] == 0) continue;
                        indices.Add(distinct[s]);
                        weights.Add(counts[s] / (float)total);
                    }
                    cellStart[z * sizeX + x + 1] = indices.Count;
                }
            }
            entryIndex = indices.ToArray();
            entryWeight = weights.ToArray();
        }

        /// <summary>
        /// Clears <paramref name="weights"/> and fills weights[index] with each index's blurred share at inner cell
        /// coordinates (x, z), lerped bilinearly between the four cells round the point (clamped into the map).
        /// The shares sum to 1; an index outside the array (or negative) is left out.
        /// </summary>
        public void WeightsAt(float x, float z, float[] weights)
        {
            ArgumentNullException.ThrowIfNull(weights);
            Array.Clear(weights);
            var dataX = (double)x + topLeftPadding;
            var dataZ = (double)z + topLeftPadding;
            var floorX = Math.Floor(dataX);
            var floorZ = Math.Floor(dataZ);
            var fx = (float)(dataX - floorX);
            var fz = (float)(dataZ - floorZ);
            var last = size - 1;
            int x0 = Clamp(floorX, last), x1 = Clamp(floorX + 1, last), z0 = Clamp(floorZ, last), z1 = Clamp(floorZ + 1, last);
            Add(z0 * size + x0, (1 - fx) * (1 - fz), weights);
            Add(z0 * size + x1, fx * (1 - fz), weights);
            Add(z1 * size + x0, (1 - fx) * fz, weights);
            Add(z1 * size + x1, fx * fz, weights);
        }

        private void Add(int cell, float share, float[] weights)
        {
            if (share == 0) return;
            for (var e = cellStart[cell]; e < cellStart[cell + 1]; e++)
            {
                var index = entryIndex[e];
                if ((uint)index < (uint)weights.Length) weights[index] += entryWeight[e] * share;
            }
        }

        private static int Clamp(double index, int last) => index <= 0 ? 0 : index >= last ? last : (int)index;
    }

    /// <summary>Lerping 0xRRGGBB colours one byte at a time.</summary>
    internal static class ColorLerp
    {
        /// <summary>
        /// Each byte lerped bilinearly: along x between c00 (x0, z0) and c10 (x1, z0), and c01 (x0, z1) and c11
        /// (x1, z1), then along z; truncated.
        /// </summary>
        public static int BiLerpRgb(int c00, int c10, int c01, int c11, double fx, double fz)
        {
            var result = 0;
            for (var shift = 0; shift <= 16; shift += 8)
            {
                var a = (c00 >> shift) & 0xff;
                var b = (c10 >> shift) & 0xff;
                var c = (c01 >> shift) & 0xff;
                var d = (c11 >> shift) & 0xff;
                var top = a + (b - a) * fx;
                var bottom = c + (d - c) * fx;
                var value = (int)(top + (bottom - top) * fz);
                result |= Math.Clamp(value, 0, 255) << shift;
            }
            return result;
        }
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>What the game keeps of one map region: here, its geologic provinces and its rock strata.</summary>
    public interface IMapRegion
    {
        /// <summary>One map per stratum, in the order of worldgen/rockstrata.json.</summary>
        IntDataMap2D[] RockStrata { get; set; }

        /// <summary>The province index of each cell, padded for the blur.</summary>
        IntDataMap2D GeologicProvinceMap { get; set; }
    }

    /// <summary>A map region as a test or the host makes it: empty until generated.</summary>
    public class MapRegion : IMapRegion
    {
        public IntDataMap2D[] RockStrata { get; set; } = [];
        public IntDataMap2D GeologicProvinceMap { get; set; } = new();
    }
}
