using RenraVo.Tests.Rules;
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Jobs;

public class FailingSamplerTests
{
    [Fact]
    public void SamplerBreaksAfterEightFailuresInARowAndRecoversWhenItSamplesAgain()
    {
        var broken = true;
        long now = 0;
        var refusals = new List<(TerrainTileKey Key, string Reason)>();
        var made = new List<TerrainTileKey>();
        using var service = new TerrainTileService(1 << 20, 1 << 20,
            (x, z) => broken ? throw new InvalidOperationException("no generators") : new TerrainColumnSample { Height = 100 },
            null, new TerrainTileService.Settings(1, 16, 64, 1 << 20), _ => TerrainTileOwner.Unlimited,
            (_, key, _) => made.Add(key), (_, key, reason) => refusals.Add((key, reason)), clock: () => now);
        for (var x = 0; x < TerrainTileService.BrokenAfterFailures; x++) service.Want("a", new TerrainTileKey(1, x, 0), 0);
        RuleFixtures.Until(() => service.FailureReason != null, service.Tick);
        Assert.Equal(TerrainTileService.BrokenAfterFailures, refusals.Count);
        Assert.All(refusals, refusal => Assert.StartsWith("The terrain sampler failed on this tile: no generators", refusal.Reason));
        service.Want("a", new TerrainTileKey(1, 20, 0), 0);
        Assert.Equal(service.FailureReason, refusals[^1].Reason);
        Assert.Contains("failed on 8 tiles in a row", service.FailureReason);

        broken = false;
        service.Tick();
        Assert.NotNull(service.FailureReason);
        now += TerrainTileService.RetryMilliseconds;
        service.Tick();
        Assert.Null(service.FailureReason);
        service.Want("a", new TerrainTileKey(1, 21, 0), 0);
        RuleFixtures.Until(() => made.Count == 1, service.Tick);
    }
}
