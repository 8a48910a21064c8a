// Stands in for Vintage Story's API (Vintagestory.API.Config, MathTools and Util): the game's version and
// constants, and the small helpers the mod calls.
using System.Globalization;

namespace Vintagestory.API.Config
{
    /// <summary>Constants of the game.</summary>
    public static class GlobalConstants
    {
        /// <summary>Blocks a chunk has a side.</summary>
        public const int ChunkSize = 32;

        /// <summary>The chat group everybody is in.</summary>
        public const int GeneralChatGroup = 0;
    }

    /// <summary>The running game's version, and how versions compare.</summary>
    public static class GameVersion
    {
        public const string OverallVersion = "1.21.0";

        /// <summary>
        /// Compares the numbers, then the pre-release tag: 1.20.0-pre.14 is lower than 1.20.0 and than
        /// 1.20.0-rc.1, and higher than 1.20.0-pre.2.
        /// </summary>
        public static bool IsLowerVersionThan(string version, string reference) => Compare(version, reference) < 0;

        private static int Compare(string a, string b)
        {
            var (numbersA, tagA) = Parse(a);
            var (numbersB, tagB) = Parse(b);
            for (var i = 0; i < Math.Max(numbersA.Length, numbersB.Length); i++)
            {
                var x = i < numbersA.Length ? numbersA[i] : 0;
                var y = i < numbersB.Length ? numbersB[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            // A release is above any of its pre-releases.
            if (tagA.Length == 0 || tagB.Length == 0) return tagA.Length == tagB.Length ? 0 : tagA.Length == 0 ? 1 : -1;
            var (kindA, numberA) = Tag(tagA);
            var (kindB, numberB) = Tag(tagB);
            var kinds = string.CompareOrdinal(kindA, kindB);
            return kinds != 0 ? kinds : numberA.CompareTo(numberB);
        }

        private static (int[] Numbers, string Tag) Parse(string version)
        {
            var dash = (version ?? "").IndexOf('-');
            var numbers = dash < 0 ? version ?? "" : version![..dash];
            return (numbers.Split('.').Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray(),
                dash < 0 ? "" : version![(dash + 1)..]);
        }

        private static (string Kind, int Number) Tag(string tag)
        {
            var dot = tag.IndexOf('.');
            return dot < 0 ? (tag, 0) : (tag[..dot], int.TryParse(tag[(dot + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0);
        }
    }
}

namespace Vintagestory.API.MathTools
{
    /// <summary>Small arithmetic the game shares.</summary>
    public static class GameMath
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

        public static float Lerp(float from, float to, float t) => from + (to - from) * t;
    }

    /// <summary>A column position, X and Z.</summary>
    public readonly record struct XZ(int X, int Z);
}

namespace Vintagestory.API.Util
{
    /// <summary>Reading numbers out of settings, which are kept as text.</summary>
    public static class StringUtil
    {
        /// <summary>The number the text holds, read in the invariant culture, or the default.</summary>
        public static float ToFloat(this string? text, float defaultValue = 0)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public static int ToInt(this string? text, int defaultValue = 0)
            => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
    }
}
