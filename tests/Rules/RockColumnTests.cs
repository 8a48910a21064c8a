/*
 * Checks RockColumn.TopStratum, which picks the stratum showing at the top of a column. It uses
 * the column's height and the sea level, each stratum's direction, group, sedimentary and
 * default-rock flags, the strata's thicknesses, each group's maximum and a distortion factor. An
 * answer of -1 means no stratum from the list.
 */
using RenraVo.Terrain;
using Xunit;

namespace RenraVo.Tests.Rules;

public class RockColumnTests
{
    /// <summary>
    /// Group maximums large enough never to cap the strata used here.
    /// </summary>
    private static readonly float[] Roomy = [100, 100, 100, 100];

    /// <summary>The stratum at the top of a column of <paramref name="height"/>, sea level 200 unless given.</summary>
    private static int Top(int height, RockStratumShape[] strata, float[] thickness, float[]? groupMax = null, float distort = 1, int seaLevel = 200)
        => RockColumn.TopStratum(height, seaLevel, strata, o => thickness[o], groupMax ?? Roomy, distort);

    /// <summary>
    /// The first argument of RockStratumShape is true only for top-down strata.
    /// </summary>
    private static RockStratumShape Up(int group = 0, bool sedimentary = false, bool defaultRock = false) => new(false, group, sedimentary, defaultRock);
    private static RockStratumShape Down(int group = 0, bool defaultRock = false) => new(true, group, false, defaultRock);

    [Fact]
    public void BottomUpStrataFillFromTheBottomAndTopDownFromTheTop()
    {
        RockStratumShape[] strata = [Up(0), Up(1)];
        // With two bottom-up strata of 5 blocks, height 3 falls in the first, 7 in the second, and
        // 12 lies past both.
        Assert.Equal(0, Top(3, strata, [5, 5]));
        Assert.Equal(1, Top(7, strata, [5, 5]));
        Assert.Equal(-1, Top(12, strata, [5, 5])); // nothing past the last stratum
        Assert.Equal(-1, Top(0, strata, [5, 5]));
        RockStratumShape[] capped = [Up(0), Up(1), Down(2)];
        // The top-down stratum shows only where the bottom-up strata run out: at height 12 they
        // cover 10 blocks and it takes the top 2, while at 10 they already reach the top.
        Assert.Equal(2, Top(12, capped, [5, 5, 3]));
        Assert.Equal(1, Top(10, capped, [5, 5, 3]));
    }

    [Fact]
    public void AGroupIsCappedAtItsMaximumTimesTheDistortion()
    {
        RockStratumShape[] strata = [Up(0), Up(0), Up(1)];
        float[] thickness = [4, 10, 50];
        float[] groupMax = [6, 100, 100, 100];
        // Group 0 is capped at 6 blocks, so stratum 0 keeps its 4 and stratum 1 gets only 2:
        // height 6 is stratum 1 and 7 is already stratum 2. With distortion 2 the cap becomes 12,
        // stratum 1 gets 8 blocks, and the boundary moves from 6/7 to 12/13.
        Assert.Equal(1, Top(6, strata, thickness, groupMax));
        Assert.Equal(2, Top(7, strata, thickness, groupMax));
        Assert.Equal(1, Top(7, strata, thickness, groupMax, distort: 2));
        Assert.Equal(2, Top(13, strata, thickness, groupMax, distort: 2));
    }

    [Fact]
    public void SedimentaryStrataThinAboveSeaLevelOnly()
    {
        RockStratumShape[] strata = [Up(0, sedimentary: true), Up(1)];
        Assert.Equal(1, Top(6, strata, [4, 50], seaLevel: 20)); // below sea level: not thickened either
        Assert.Equal(1, Top(8, strata, [10, 50], seaLevel: 0)); // 10 - 8 / 2 = 6 blocks
        Assert.Equal(0, Top(6, strata, [10, 50], seaLevel: 0)); // 10 - 6 / 2 = 7 blocks
    }

    [Fact]
    public void StrataUnderTwoBlocksAreSkipped()
    {
        RockStratumShape[] strata = [Up(0), Up(1)];
        // A stratum of 1.9 blocks is under two, so it is skipped and even height 1 shows stratum
        // 1.
        Assert.Equal(1, Top(1, strata, [1.9f, 50]));
        // Exactly 2 blocks is kept: height 2 is still stratum 0, and 3 is stratum 1.
        Assert.Equal(0, Top(2, strata, [2, 50]));
        Assert.Equal(1, Top(3, strata, [2, 50]));
        Assert.Equal(1, Top(1, [Up(0, sedimentary: true), Up(1)], [10, 50], seaLevel: -20)); // thinned to 0
    }

    [Fact]
    public void DefaultRockGivesMinusOne()
    {
        RockStratumShape[] bottom = [Up(0, defaultRock: true), Up(1)];
        // Default rock still takes up its 5 blocks, but a column whose top lies in it reports -1.
        Assert.Equal(-1, Top(1, bottom, [5, 50]));
        Assert.Equal(-1, Top(5, bottom, [5, 50]));
        // Past the default rock's five blocks the next stratum starts.
        Assert.Equal(1, Top(6, bottom, [5, 50]));
        // A top-down default-rock stratum at the top of the column also gives -1.
        Assert.Equal(-1, Top(20, [Up(0), Down(1, defaultRock: true)], [5, 3]));
    }
}
