/*
 * Tests how TerrainTileRequests shares a single source ask among all callers of the same key. It
 * asks the source again only for a more urgent priority, or once the earlier ask has been
 * answered, refused or dropped. Callbacks run on Complete, and refusals are delivered on Tick.
 */
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Rules;

public class TileRequestsTests
{
    /// <summary>
    /// A fake source that records every want and drop; a non-null Refusal is returned from Want as
    /// the refusal reason.
    /// </summary>
    private sealed class Source : ITerrainTileSource
    {
        public readonly List<(TerrainTileKey Key, int Priority)> Wants = [];
        public readonly List<TerrainTileKey> Drops = [];
        public string? Refusal;

        public string? Want(TerrainTileKey key, int priority) { Wants.Add((key, priority)); return Refusal; }
        public void Drop(TerrainTileKey key) => Drops.Add(key);
    }

    private static readonly TerrainTileKey Key = new(1, 2, 3);

    [Fact]
    public void SharedAsksAskOnceAndAskAgainOnlyWhenMoreUrgent()
    {
        var source = new Source();
        var logged = new List<string>();
        var requests = new TerrainTileRequests(source, logged.Add);
        var told = new List<int>();
        // The first ask goes out at 5. The ask at 7 is less urgent, so it only joins; 3 is more
        // urgent and is asked again; 4 only joins.
        requests.Request(Key, 5, _ => told.Add(5), _ => Assert.Fail("refused"));
        requests.Request(Key, 7, _ => throw new InvalidOperationException("consumer"), _ => { });
        requests.Request(Key, 3, _ => told.Add(3), _ => { });
        requests.Request(Key, 4, _ => told.Add(4), _ => { });
        Assert.Equal([(Key, 5), (Key, 3)], source.Wants);

        // Complete calls every sharer. The throwing callback is logged, and the others still run.
        requests.Complete(new TerrainTile(Key));
        Assert.Equal([3, 4, 5], told.Order());
        Assert.Contains("consumer", Assert.Single(logged));
        Assert.Equal(0, requests.Pending);

        requests.Request(Key, 9, _ => { }, _ => { }); // answered, so asked afresh
        Assert.Equal((Key, 9), source.Wants[^1]);
    }

    [Fact]
    public void OnlyTheLastSharersCancelDropsTheTile()
    {
        var source = new Source();
        var requests = new TerrainTileRequests(source);
        // Request returns a handle that Cancel takes.
        var first = requests.Request(Key, 1, _ => Assert.Fail("cancelled"), _ => { });
        var second = requests.Request(Key, 1, _ => Assert.Fail("cancelled"), _ => { });
        requests.Cancel(first);
        // Cancelling the same handle twice counts only once, so the second sharer still holds the
        // tile.
        requests.Cancel(first);
        Assert.Empty(source.Drops);
        requests.Cancel(second);
        Assert.Equal([Key], source.Drops);

        requests.Complete(new TerrainTile(Key)); // nobody left to tell
        requests.Request(Key, 1, _ => { }, _ => { });
        // After the drop, a new request asks the source afresh, giving two wants in all.
        Assert.Equal(2, source.Wants.Count);
    }

    [Fact]
    public void ARefusalReachesItsRequestsOnTheNextTickAndNoLaterOnes()
    {
        var source = new Source { Refusal = "no service" };
        var requests = new TerrainTileRequests(source);
        var refused = new List<string>();
        // A refusal returned by Want is not delivered at once; it waits for Tick.
        requests.Request(Key, 1, _ => { }, reason => refused.Add("first: " + reason));
        Assert.Empty(refused);

        source.Refusal = null;
        var completed = 0;
        requests.Request(Key, 1, _ => completed++, reason => refused.Add("second: " + reason));
        Assert.Equal(2, source.Wants.Count); // the refusal let the tile be asked again
        requests.Tick();
        // Only the request that was pending when the refusal came back receives it; the later
        // request is untouched.
        Assert.Equal(["first: no service"], refused);
        requests.Tick();
        Assert.Single(refused);

        // FailLater fails the requests pending now on the next Tick. The third request is made
        // afterwards, so it is not failed and is the one Complete reaches, which is why completed
        // ends at 1.
        requests.FailLater(Key, "gone");
        requests.Request(Key, 1, _ => completed++, reason => refused.Add("third: " + reason));
        requests.Tick();
        Assert.Equal(["first: no service", "second: gone"], refused);
        requests.Complete(new TerrainTile(Key));
        Assert.Equal(1, completed);
    }
}
