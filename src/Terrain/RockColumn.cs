namespace RenraVo.Terrain;

/// The shape of a rock stratum. Equality is structural.
public readonly record struct RockStratumShape(bool TopDown, int Group, bool Sedimentary, bool DefaultRock);

/// Which stratum is mined at the final height of one column of the block world
/// (srvr TerraGenModSystem.GenTerrain).
public static class RockColumn
{
    /// <summary>
    /// <para>
    /// Walk the strata in order: bottom-up strata fill the column from its bottom,
    /// top-down strata fill it from its top, and each of the four groups is capped
    /// at its maximum thickness times the distortion.
    /// </para>
    /// <para>
    /// Sedimentary rock is thinner at high elevations. Returns the index of the
    /// stratum at the given height, or -1 where default rock or nothing lies there.
    /// </para>
    /// </summary>
    public static int TopStratum(int height, int seaLevel, ReadOnlySpan<RockStratumShape> strata,
        Func<int, float> thickness, ReadOnlySpan<float> groupMax, float distort)
    {
        ArgumentNullException.ThrowIfNull(thickness);
        Span<int> loss = stackalloc int[4];
        // i fills upward from 1 and j downward from height; the column is filled when they cross.
        int i = 1, j = height;
        int stratum = -1;
        int last = 0;
        bool lastTopDown = false;
        var toMine = 0f;
        while (i <= j)
        {
            // toMine counts the blocks still left in the current stratum.
            if ((toMine -= 1f) <= 0f)
            {
                if (++stratum >= strata.Length) break;
                var (topDown, g, sedimentary, defaultRock) = strata[stratum];
                last = g;
                lastTopDown = topDown;
                toMine = Math.Min(groupMax[g] * distort - loss[g], thickness(stratum));
                // Example: with j = 120 and seaLevel = 110, a sedimentary stratum loses 5 blocks.
                if (sedimentary) toMine -= Math.Max(0, j - seaLevel) * 0.5f;
                // Strata under 2 blocks are skipped; -1 makes the next pass move straight to the
                // next stratum.
                if (toMine < 2) { toMine = -1; continue; }
                if (defaultRock)
                {
                    var blocks = (int)toMine;
                    loss[g] += blocks;
                    // The whole run is placed at once, so the next pass moves on to the next stratum.
                    toMine = -1;
                    if (topDown)
                    {
                        if (j == height) return -1;
                        j -= blocks;
                        continue;
                    }
                    // The default rock run covers [i, i + blocks), so height falling inside it
                    // means default rock.
                    if (i <= height && i + blocks > height) return -1;
                    i += blocks;
                    continue;
                }
            }
            // Per-group loss counts blocks already used against that group's cap.
            loss[last]++;
            if (lastTopDown)
            {
                if (j == height) return stratum;
                j--;
            }
            else
            {
                if (i == height) return stratum;
                i++;
            }
        }
        return -1;
    }
}
