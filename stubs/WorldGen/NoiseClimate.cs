// Stands in for Vintage Story's climate noise (Vintagestory.ServerMods): temperature, rain and geologic activity
// of every cell of the climate noise, packed in one int, in the realistic (latitude) and the patchy mode.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.ServerMods
{
    /// <summary>
    /// The climate of the world's climate noise cells. A noise cell is climateMapScale × climateMapSubScale blocks
    /// (512) a side; the climate map layer reads this noise lerped between cells. A climate is packed as
    /// temperature 0..255 in bits 16-23 (red), rain 0..255 in bits 8-15 (green) and geologic activity 0..255 in
    /// bits 0-7 (blue). Reading it allocates nothing; the values depend on the seed and the position only.
    /// </summary>
    public abstract class NoiseClimate : NoiseBase
    {
        /// <summary>Multiplies rain (0..255) before it is clamped.</summary>
        public float rainMul = 1;

        /// <summary>Multiplies the unscaled temperature (0..255) before it is clamped.</summary>
        public float tempMul = 1;

        private readonly NormalizedSimplexNoise rainNoise;
        private readonly NormalizedSimplexNoise geologicNoise;

        protected NoiseClimate(long seed) : base(seed)
        {
            rainNoise = NormalizedSimplexNoise.FromDefaultOctaves(4, 1 / 8.0, 0.5, seed + 31);
            geologicNoise = NormalizedSimplexNoise.FromDefaultOctaves(3, 1 / 4.0, 0.5, seed + 77);
        }

        /// <summary>The climate of noise cell (posX, posZ).</summary>
        public virtual int GetClimateAt(int posX, int posZ)
        {
            var temperature = GameMath.Clamp((int)(UnscaledTemperatureAt(posX, posZ) * tempMul), 0, 255);
            var rain = GameMath.Clamp((int)((128 + 190 * rainNoise.Noise(posX, posZ)) * rainMul), 0, 255);
            var geologic = GameMath.Clamp((int)(Math.Max(0, geologicNoise.Noise(posX, posZ)) * 255 * Math.Min(1, GeologicStrength * 10)), 0, 255);
            return (temperature << 16) | (rain << 8) | geologic;
        }

        /// <summary>
        /// The climate at a point between noise cells: each of the three channels lerped bilinearly between the four
        /// cells round it (cell (i, j) holds the value at i, j exactly).
        /// </summary>
        public int GetLerpedClimateAt(double posX, double posZ)
        {
            var floorX = Math.Floor(posX);
            var floorZ = Math.Floor(posZ);
            var x = (int)floorX;
            var z = (int)floorZ;
            var fx = posX - floorX;
            var fz = posZ - floorZ;
            var c00 = GetClimateAt(x, z);
            if (fx == 0 && fz == 0) return c00;
            var c10 = fx == 0 ? c00 : GetClimateAt(x + 1, z);
            var c01 = fz == 0 ? c00 : GetClimateAt(x, z + 1);
            var c11 = fx == 0 ? c01 : fz == 0 ? c10 : GetClimateAt(x + 1, z + 1);
            return ColorLerp.BiLerpRgb(c00, c10, c01, c11, fx, fz);
        }

        /// <summary>The temperature of a noise cell, unscaled (0..255 before tempMul, <see cref="Climate"/> scales it).</summary>
        protected abstract double UnscaledTemperatureAt(int posX, int posZ);

        /// <summary>How strong geologic activity is: 0 none, 0.1 and above the full 0..255.</summary>
        protected abstract float GeologicStrength { get; }
    }

    /// <summary>
    /// Temperature by latitude: along z it runs from the pole (-20 °C) to the equator (40 °C) over the polar-equator
    /// distance and back, plus noise. The map's centre row (the spawn) has its mean at the middle of minTemp..maxTemp
    /// and the noise there kept small enough that it stays within minTemp..maxTemp (with tempMul 1); further away
    /// the noise grows to ±6 °C.
    /// </summary>
    public class NoiseClimateRealistic : NoiseClimate
    {
        private const double PoleDegrees = -20;
        private const double EquatorDegrees = 40;
        private const double NoiseDegrees = 6;

        private readonly double halfRange;
        private readonly double centreZ;
        private readonly double zOffset;
        private readonly double spawnNoiseDegrees;
        private readonly NormalizedSimplexNoise temperatureNoise;

        /// <param name="seed">The world's seed.</param>
        /// <param name="spacingFactor">The noise cells the map has along z (MapSizeZ / climateMapScale / climateMapSubScale), whose middle is the spawn.</param>
        /// <param name="polarEquatorDistance">Blocks from a pole to the equator.</param>
        /// <param name="minTemp">The spawn's lowest temperature, degrees.</param>
        /// <param name="maxTemp">The spawn's highest temperature, degrees.</param>
        public NoiseClimateRealistic(long seed, double spacingFactor, int polarEquatorDistance, int minTemp, int maxTemp) : base(seed)
        {
            if (minTemp > maxTemp) (minTemp, maxTemp) = (maxTemp, minTemp);
            var noiseCell = (double)TerraGenConfig.climateMapScale * TerraGenConfig.climateMapSubScale;
            halfRange = Math.Max(1, polarEquatorDistance / noiseCell);
            centreZ = spacingFactor / 2;
            // The latitude at the centre: 0 at a pole, 1 at the equator, chosen so the mean there is the band's middle.
            var middle = GameMath.Clamp((minTemp + maxTemp) / 2.0, PoleDegrees, EquatorDegrees);
            var latitude = (middle - PoleDegrees) / (EquatorDegrees - PoleDegrees);
            zOffset = latitude * halfRange - centreZ;
            // Rounding to the 0..255 scale, truncating back to degrees and lerping between noise cells and map
            // cells loses up to about 1.75 degrees.
            spawnNoiseDegrees = Math.Clamp((maxTemp - minTemp) / 2.0 - 1.75, 0, NoiseDegrees);
            temperatureNoise = NormalizedSimplexNoise.FromDefaultOctaves(4, 1 / 6.0, 0.5, seed + 11);
        }

        /// <summary>How strong geologic activity is, the world's "geologicActivity" setting: 0 none, 0.1 and above the full range.</summary>
        public float GeologicActivityStrength { get; set; } = 0.05f;

        protected override float GeologicStrength => GeologicActivityStrength;

        protected override double UnscaledTemperatureAt(int posX, int posZ)
        {
            // A triangle wave: 0 at a pole, 1 at the equator, with the period of twice the polar-equator distance.
            var phase = (posZ + zOffset) / halfRange;
            var wrapped = phase - 2 * Math.Floor(phase / 2);
            var latitude = wrapped <= 1 ? wrapped : 2 - wrapped;
            var mean = PoleDegrees + (EquatorDegrees - PoleDegrees) * latitude;
            // The noise grows from the spawn's allowance at the centre row to the full amount a quarter of the
            // polar-equator distance away.
            var away = Math.Min(1, Math.Abs(posZ - centreZ) / Math.Max(1, halfRange / 4));
            var amplitude = spawnNoiseDegrees + (NoiseDegrees - spawnNoiseDegrees) * away;
            var degrees = mean + amplitude * Math.Clamp(temperatureNoise.Noise(posX, posZ) * 1.6, -1, 1);
            return Math.Round(Climate.UnscaledOf(degrees), MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>Temperature in patches of noise, anywhere from -20 to 40 °C, with no latitude.</summary>
    public class NoiseClimatePatchy : NoiseClimate
    {
        private readonly NormalizedSimplexNoise temperatureNoise;

        public NoiseClimatePatchy(long seed) : base(seed)
        {
            temperatureNoise = NormalizedSimplexNoise.FromDefaultOctaves(4, 1 / 10.0, 0.5, seed + 11);
        }

        protected override float GeologicStrength => 0.05f;

        protected override double UnscaledTemperatureAt(int posX, int posZ) => Math.Round(128 + 200 * temperatureNoise.Noise(posX, posZ));
    }
}
