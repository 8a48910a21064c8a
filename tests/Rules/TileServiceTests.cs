/*
 * Tests the tile service that generates terrain tiles per owner. It checks wanted-tile caps, world
 * bounds and distance limits, trims memory while keeping tiles still wanted, logs each kind of
 * sampler failure once, and marks the sampler broken after a run of failures. Ready and refused
 * tiles are captured through callbacks, and time comes from the now field, which tests advance by
 * hand.
 */
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Rules;

public class TileServiceTests
{
    private const int Map = 16384;
    private long now;
    private readonly List<(string Owner, TerrainTileKey Key)> ready = [];
    private readonly List<(string Owner, TerrainTileKey Key, string Reason)> refused = [];
    private readonly List<string> logged = [];
    private readonly Dictionary<string, TerrainTileOwner> owners = [];

    /// <summary>Holds back the owner "gated" until opened.</summary>
    private sealed class Gate : ITerrainTileQueue
    {
        public bool Open;
        /// <summary>
        /// For "gated", Room is 0 while closed, so its ready tiles wait undelivered until Open is
        /// set.
        /// </summary>
        public int Room(string owner) => owner != "gated" || Open ? int.MaxValue : 0;
        public int Count(string owner) => 0;
        public bool OnItsWay(string owner, TerrainTileKey key) => false;
        public IReadOnlyList<TerrainTileKey> Keys(string owner) => [];
        public bool Withdraw(string owner, TerrainTileKey key) => false;
        public void WithdrawAll(string owner) { }
    }

    /// <summary>
    /// The limits shown here are 1,024 blocks per step, capped at 4,096. Step 1 allows 1,024; step
    /// 8 would allow 8,192 but is held to 4,096. Owners missing from the dictionary are unlimited.
    /// </summary>
    private TerrainTileService Service(Func<int, int, TerrainColumnSample> sample, int maxWanted = 64, int memoryMegabytes = 64, ITerrainTileQueue? queue = null)
        => new(Map, Map, sample, null, new TerrainTileService.Settings(1, memoryMegabytes, maxWanted, 1024, 4096),
            owner => owners.TryGetValue(owner, out var info) ? info : TerrainTileOwner.Unlimited,
            (owner, key, _) => ready.Add((owner, key)), (owner, key, reason) => refused.Add((owner, key, reason)),
            logged.Add, () => now, queue);

    /// <summary>
    /// At step 1 a tile is 128 blocks wide, so Map / 128 is the first x outside the world.
    /// </summary>
    private static TerrainTileKey K(int x, int step = 1) => new(step, x, 0);

    /// <summary>Fails every column east of x 1000, with "deep" north of z 1000 and "bad ground" elsewhere.</summary>
    private static TerrainColumnSample Faulty(int x, int z)
        => x < 1000 ? RuleFixtures.Noisy(x, z) : throw new InvalidOperationException(z >= 1000 ? "deep" : "bad ground");

    /// <summary>
    /// Builds the refusal reason the service gives when a tile's sampling threw.
    /// </summary>
    private static string Failed(string message) => "The terrain sampler failed on this tile: " + message;

    [Fact]
    public void WantsPastMaxWantedOrOutsideTheWorldAreRefused()
    {
        using var service = Service(RuleFixtures.Noisy, maxWanted: 2);
        service.Want("a", K(0), 1);
        service.Want("a", K(1), 1);
        service.Want("a", K(2), 1);
        service.Want("a", K(1), 0); // already wanted: only re-ranked
        service.Want("b", K(2), 1);
        // Tile x 128 covers blocks 16,384 and up, which lie outside a 16,384-wide map.
        service.Want("b", K(Map / 128), 1);
        Assert.Equal([("a", K(2), "More than 2 tiles wanted at once."),
            ("b", K(Map / 128), "That tile is outside the world, or its step is not a power of two from 1 to 64.")], refused);
        Assert.Equal((2, 1), (service.WantedBy("a"), service.WantedBy("b")));
    }

    [Fact]
    public void TilesTooFarFromALimitedOwnerAreRefusedAndRecheckedWhenItMoves()
    {
        owners["p"] = new TerrainTileOwner(true, "", true, 0, 0);
        owners["d"] = TerrainTileOwner.Denied("not for you");
        using var service = Service(RuleFixtures.Noisy);
        // Tile 7 spans 896–1024, so its centre is (960, 64), about 962 blocks from the owner at 0,
        // 0.
        service.Want("p", K(7), 1);  // centre 962 blocks away
        service.Want("p", K(8), 1);  // 1090 > 1024 per step
        service.Want("p", K(3, 8), 1); // 3620 at step 8
        service.Want("p", K(4, 8), 1); // 4608 > MaxDistance 4096
        service.Want("u", K(8), 1);
        service.Want("d", K(0), 1);
        Assert.Equal([("p", K(8), "Tiles at step 1 are only served when their centre is within 1024 blocks of the player."),
            ("p", K(4, 8), "Tiles at step 8 are only served when their centre is within 4096 blocks of the player."),
            ("d", K(0), "not for you")], refused);

        owners["p"] = new TerrainTileOwner(true, "", true, 10_000, 10_000);
        refused.Clear();
        // Tick rechecks distances after the owner moves to 10,000, 10,000, refusing the two tiles
        // that were accepted before.
        service.Tick();
        Assert.Equal([K(7), K(3, 8)], refused.Select(r => r.Key).OrderBy(key => key.Step));
        Assert.All(refused, r => Assert.Equal("p", r.Owner));
        Assert.Equal(0, service.WantedBy("p"));
    }

    [Fact]
    public void MemoryIsTrimmedOfWhatNothingWantsFirst()
    {
        var gate = new Gate();
        using var service = Service(RuleFixtures.Noisy, memoryMegabytes: 1, queue: gate);
        service.Want("gated", K(0), 0);
        service.Want("a", K(0), 0);
        // Only "a" gets tile 0, because "gated" is held back by the queue.
        RuleFixtures.Until(() => ready.Count == 1, service.Tick);
        for (var x = 1; x <= 6; x++) service.Want("a", K(x), x);
        RuleFixtures.Until(() => ready.Count == 7, service.Tick);
        Assert.InRange(service.MemoryBytes, 1, 1 << 20);
        // Seven tiles exceed the 1 MiB memory, so some were trimmed.
        Assert.True(service.MemoryTiles < 7);

        gate.Open = true; // tile 0, the oldest, was kept while still wanted
        service.Tick();
        Assert.Equal(("gated", K(0)), ready[^1]);
        service.Want("a", K(6), 0); // the newest is still in memory
        Assert.Equal(("a", K(6)), ready[^1]);
        // Six of "a"'s tiles plus tile 0 make seven generations; tile 6 came from memory.
        Assert.Equal((7L, 1L), (service.Generated, service.MemoryHits));

        service.Want("a", K(1), 0); // the oldest nothing wanted went first
        // Ready reaches 10 as 7, then "gated", then tile 6, then tile 1; tile 1 had to be
        // generated again.
        RuleFixtures.Until(() => ready.Count == 10, service.Tick);
        Assert.Equal(8, service.Generated);
    }

    [Fact]
    public void AFailedTileIsRefusedWithItsReasonAndEachKindIsLoggedOnce()
    {
        using var service = Service(Faulty);
        // Tiles 10 and 11 start at x 1,280 and fail as "bad ground"; tile (10, 10) starts at z
        // 1,280 and fails as "deep".
        foreach (var key in new[] { K(0), K(10), K(11), new TerrainTileKey(1, 10, 10) }) service.Want("a", key, 0);
        RuleFixtures.Until(() => ready.Count + refused.Count == 4, service.Tick);
        Assert.Equal([("a", K(0))], ready);
        Assert.Equal([(K(10), Failed("bad ground")), (K(11), Failed("bad ground")), (new TerrainTileKey(1, 10, 10), Failed("deep"))],
            refused.Select(r => (r.Key, r.Reason)).OrderBy(r => r.Key.TileZ).ThenBy(r => r.Key.TileX));
        // The two distinct messages each produce one "could not make" line.
        Assert.Equal(2, logged.Count(line => line.StartsWith("could not make", StringComparison.Ordinal)));

        // After RetryMilliseconds, Tick reports how many repeats of a logged failure went
        // unlogged: tile 11's "bad ground" is one.
        now = TerrainTileService.RetryMilliseconds;
        service.Tick();
        Assert.Equal("the same failure 1 more time(s) since it was last logged: System.InvalidOperationException: bad ground", logged[^1]);
    }

    [Fact]
    public void EightFailuresInARowWhileTheLastGoodColumnStillSamplesRefuseOnlyThoseTiles()
    {
        using var service = Service(Faulty);
        service.Want("a", K(0), 0);
        // Tile 0 gives the service a last good column at 0, 0.
        RuleFixtures.Until(() => ready.Count == 1, service.Tick);
        for (var x = 10; x < 18; x++) service.Want("a", K(x), x);
        RuleFixtures.Until(() => refused.Count == 8, service.Tick);
        Assert.All(refused, r => Assert.Equal(Failed("bad ground"), r.Reason));
        Assert.Contains("8 tiles in a row failed, but the sampler still works at 0, 0, so only those tiles are refused.", logged);
        // Because that column still samples, the run of eight is not treated as a broken sampler.
        Assert.Null(service.FailureReason);

        service.Want("a", K(1), 0);
        RuleFixtures.Until(() => ready.Count == 2, service.Tick);
        Assert.Equal(8, refused.Count);
    }

    [Fact]
    public void EightFailuresInARowBreakTheSamplerUntilItSamplesAgain()
    {
        var broken = true;
        using var service = Service((x, z) => broken ? throw new InvalidOperationException("no generators") : RuleFixtures.Noisy(x, z));
        // With no good column yet, BrokenAfterFailures failures in a row set FailureReason.
        for (var x = 0; x < TerrainTileService.BrokenAfterFailures; x++) service.Want("a", K(x), 0);
        RuleFixtures.Until(() => service.FailureReason != null, service.Tick);
        Assert.Equal(TerrainTileService.BrokenAfterFailures, refused.Count);
        Assert.All(refused, r => Assert.StartsWith(Failed("no generators"), r.Reason));
        service.Want("a", K(20), 0);
        // While broken, a new want is refused at once with FailureReason.
        Assert.Equal(service.FailureReason, refused[^1].Reason);
        Assert.Contains("failed on 8 tiles in a row", service.FailureReason);

        broken = false;
        service.Tick();
        // The sampler is not retried before RetryMilliseconds have passed.
        Assert.NotNull(service.FailureReason);
        now += TerrainTileService.RetryMilliseconds;
        service.Tick();
        Assert.Null(service.FailureReason);
        service.Want("a", K(21), 0);
        RuleFixtures.Until(() => ready.Count == 1, service.Tick);
    }
}
