// Stands in for Vintage Story's noise (Vintagestory.API.MathTools): octaves of 2D simplex noise, seeded, as the
// world generator and the mod's copies of its maps read them. Not the game's own noise: the same seed gives the
// same values here, which is all the stand-in promises.
namespace Vintagestory.API.MathTools
{
    /// <summary>
    /// Octaves of 2D simplex noise: the sum of amplitude × noise(frequency × x, frequency × y) over the octaves, each
    /// octave with its own permutation drawn from the seed. Each octave's noise lies within about -1..1, so the sum
    /// lies within about ± the sum of the amplitudes. Reading it allocates nothing and changes no state.
    /// </summary>
    public class SimplexNoise
    {
        private readonly double[] amplitudes;
        private readonly double[] frequencies;
        private readonly SimplexOctave[] octaves;

        public SimplexNoise(double[] amplitudes, double[] frequencies, long seed)
        {
            ArgumentNullException.ThrowIfNull(amplitudes);
            ArgumentNullException.ThrowIfNull(frequencies);
            if (amplitudes.Length != frequencies.Length)
                throw new ArgumentException($"{amplitudes.Length} amplitudes but {frequencies.Length} frequencies; each octave has one of each.");
            this.amplitudes = (double[])amplitudes.Clone();
            this.frequencies = (double[])frequencies.Clone();
            octaves = new SimplexOctave[amplitudes.Length];
            for (var i = 0; i < octaves.Length; i++) octaves[i] = new SimplexOctave(SimplexOctave.OctaveSeed(seed, i));
        }

        /// <summary>The number of octaves.</summary>
        internal int OctaveCount => octaves.Length;

        public double Noise(double x, double y)
        {
            var sum = 0.0;
            for (var i = 0; i < octaves.Length; i++)
                sum += amplitudes[i] * octaves[i].Noise(frequencies[i] * x, frequencies[i] * y);
            return sum;
        }

        /// <summary>Octave i alone, amplitude × noise(frequency × x, frequency × y).</summary>
        internal double OctaveNoise(int i, double x, double y) => amplitudes[i] * octaves[i].Noise(frequencies[i] * x, frequencies[i] * y);
    }

    /// <summary>
    /// Octaves of simplex noise whose frequency doubles and whose amplitude is multiplied by the persistence from
    /// one octave to the next, divided by the sum of the amplitudes so the result stays within about -1..1.
    /// </summary>
    public class NormalizedSimplexNoise
    {
        private readonly SimplexNoise noise;
        private readonly double scale;

        private NormalizedSimplexNoise(double[] amplitudes, double[] frequencies, long seed)
        {
            noise = new SimplexNoise(amplitudes, frequencies, seed);
            var sum = amplitudes.Sum(Math.Abs);
            scale = sum > 0 ? 1 / sum : 0;
        }

        /// <summary>
        /// Octave i has frequency baseFrequency × 2^i and amplitude persistence^i (before the normalisation).
        /// </summary>
        public static NormalizedSimplexNoise FromDefaultOctaves(int quantityOctaves, double baseFrequency, double persistence, long seed)
        {
            if (quantityOctaves < 1) throw new ArgumentOutOfRangeException(nameof(quantityOctaves), quantityOctaves, "Noise needs at least one octave.");
            var amplitudes = new double[quantityOctaves];
            var frequencies = new double[quantityOctaves];
            for (var i = 0; i < quantityOctaves; i++)
            {
                amplitudes[i] = Math.Pow(persistence, i);
                frequencies[i] = baseFrequency * Math.Pow(2, i);
            }
            return new NormalizedSimplexNoise(amplitudes, frequencies, seed);
        }

        /// <summary>Within about -1..1.</summary>
        public double Noise(double x, double y) => noise.Noise(x, y) * scale;
    }

    /// <summary>
    /// One octave of 2D simplex noise (after Stefan Gustavson's public domain description) over a permutation of
    /// 0..255 shuffled from the seed. Values lie within about -1..1.
    /// </summary>
    internal sealed class SimplexOctave
    {
        private static readonly double F2 = 0.5 * (Math.Sqrt(3.0) - 1.0);
        private static readonly double G2 = (3.0 - Math.Sqrt(3.0)) / 6.0;

        // The x and y parts of the twelve gradients of 3D simplex noise, which spread evenly enough in 2D.
        private static readonly double[] GradX = [1, -1, 1, -1, 1, -1, 1, -1, 0, 0, 0, 0];
        private static readonly double[] GradY = [1, 1, -1, -1, 0, 0, 0, 0, 1, -1, 1, -1];

        private readonly byte[] perm = new byte[512];
        private readonly byte[] permMod12 = new byte[512];

        public SimplexOctave(ulong seed)
        {
            var p = new byte[256];
            for (var i = 0; i < 256; i++) p[i] = (byte)i;
            var state = seed;
            for (var i = 255; i > 0; i--)
            {
                var j = (int)(WorldGenMix.Next(ref state) % (ulong)(i + 1));
                (p[i], p[j]) = (p[j], p[i]);
            }
            for (var i = 0; i < 512; i++)
            {
                perm[i] = p[i & 255];
                permMod12[i] = (byte)(perm[i] % 12);
            }
        }

        /// <summary>The seed of octave <paramref name="octave"/> of a noise seeded with <paramref name="seed"/>.</summary>
        public static ulong OctaveSeed(long seed, int octave) => WorldGenMix.Mix((ulong)seed * 0x9E3779B97F4A7C15UL + (ulong)octave * 0xD1B54A32D192ED03UL + 0x632BE59BD9B4E019UL);

        public double Noise(double xin, double yin)
        {
            var s = (xin + yin) * F2;
            var i = FastFloor(xin + s);
            var j = FastFloor(yin + s);
            var t = (i + j) * G2;
            var x0 = xin - (i - t);
            var y0 = yin - (j - t);
            int i1, j1;
            if (x0 > y0) { i1 = 1; j1 = 0; }
            else { i1 = 0; j1 = 1; }
            var x1 = x0 - i1 + G2;
            var y1 = y0 - j1 + G2;
            var x2 = x0 - 1.0 + 2.0 * G2;
            var y2 = y0 - 1.0 + 2.0 * G2;
            var ii = i & 255;
            var jj = j & 255;
            int gi0 = permMod12[ii + perm[jj]];
            int gi1 = permMod12[ii + i1 + perm[jj + j1]];
            int gi2 = permMod12[ii + 1 + perm[jj + 1]];

            double n0 = 0, n1 = 0, n2 = 0;
            var t0 = 0.5 - x0 * x0 - y0 * y0;
            if (t0 > 0)
            {
                t0 *= t0;
                n0 = t0 * t0 * (GradX[gi0] * x0 + GradY[gi0] * y0);
            }
            var t1 = 0.5 - x1 * x1 - y1 * y1;
            if (t1 > 0)
            {
                t1 *= t1;
                n1 = t1 * t1 * (GradX[gi1] * x1 + GradY[gi1] * y1);
            }
            var t2 = 0.5 - x2 * x2 - y2 * y2;
            if (t2 > 0)
            {
                t2 *= t2;
                n2 = t2 * t2 * (GradX[gi2] * x2 + GradY[gi2] * y2);
            }
            return 70.0 * (n0 + n1 + n2);
        }

        private static int FastFloor(double x)
        {
            var truncated = (int)x;
            return x < truncated ? truncated - 1 : truncated;
        }
    }

    /// <summary>The stand-in's bit mixing: SplitMix64's finaliser and step.</summary>
    internal static class WorldGenMix
    {
        public static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public static ulong Next(ref ulong state)
        {
            state += 0x9E3779B97F4A7C15UL;
            return Mix(state);
        }
    }
}
