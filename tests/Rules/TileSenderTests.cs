/*
 * Tests how the server-side sender meters tile bodies and refusals per owner. Tick spends a byte
 * budget on 32 KiB pieces and keeps at most two tiles unacknowledged until OnReceived. Refusals
 * are batched by reason, with a queue cap. Withdraw and OnItsWay track whether a tile is still
 * owed to an owner.
 */
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Rules;

public class TileSenderTests
{
    private readonly List<TerrainTileData> data = [];
    private readonly List<TerrainTileRefused> refusals = [];
    private readonly List<string> logged = [];
    private readonly TerrainTileSender sender;

    /// <summary>
    /// Data and refusals are captured, the third callback is ignored, and log lines are kept.
    /// </summary>
    public TileSenderTests() => sender = new TerrainTileSender((_, d) => data.Add(d), (_, r) => refusals.Add(r), (_, _) => { }, logged.Add);

    private void Tick(int budget) => sender.Tick(budget, 0, _ => 0, 0, 0);

    private static TerrainTileKey Key(int x) => new(1, x, 0);

    private static TerrainTileReceived Receipt(int x) => new() { Step = 1, TileX = x, TileZ = 0 };

    [Fact]
    public void BodiesGoOutIn32KiBPiecesWithinTheBudget()
    {
        var body = Enumerable.Range(0, 100_000).Select(i => (byte)(i * 7)).ToArray();
        sender.Enqueue("u", Key(1), body);
        // A 65,536-byte budget sends exactly two 32,768-byte pieces. The fourth piece is 100,000 −
        // 98,304 = 1,696 bytes.
        Tick(65536);
        Assert.Equal([(0, 32768), (32768, 32768)], data.Select(d => (d.Offset, d.Data!.Length)));
        Tick(65536);
        Assert.Equal([(65536, 32768), (98304, 1696)], data.Skip(2).Select(d => (d.Offset, d.Data!.Length)));
        Assert.All(data, d => Assert.Equal((1, 100_000), (d.TileX, d.Total)));
        Assert.Equal(body, data.SelectMany(d => d.Data!));
        Assert.Equal((100_000L, 1L), (sender.BytesSent, sender.TilesSent));
    }

    [Fact]
    public void AtMostTwoTilesGoUnacknowledged()
    {
        foreach (var x in new[] { 1, 2, 3 }) sender.Enqueue("u", Key(x), new byte[1000]);
        // A full budget still sends only tiles 1 and 2; tile 3 waits for a receipt.
        Tick(1 << 20);
        Assert.Equal([1, 2], data.Select(d => d.TileX));
        // Sending counts both unacknowledged and queued tiles.
        Assert.Equal(3, sender.Sending("u"));
        sender.OnReceived("u", Receipt(9)); // never sent: changes nothing
        Tick(1 << 20);
        Assert.Equal(2, data.Count);

        sender.OnReceived("u", Receipt(1));
        Tick(1 << 20);
        Assert.Equal([1, 2, 3], data.Select(d => d.TileX));
        // After tile 1's receipt, tiles 2 and 3 remain unacknowledged.
        Assert.Equal(2, sender.Sending("u"));
    }

    [Fact]
    public void RefusalsGoOutInBatchesOf4096KeysOnePerReason()
    {
        // Of the 5,002 calls, the repeated "far" for key 0 is merged, leaving 5,000 "far" and 1
        // "busy", which is 5,001.
        for (var x = 0; x < 5000; x++) sender.Refuse("u", Key(x), "far");
        sender.Refuse("u", Key(0), "far");
        sender.Refuse("u", Key(0), "busy");
        Assert.Equal(5001, sender.RefusalsQueued("u"));
        Tick(int.MaxValue);
        // 5,000 "far" keys split into 4,096 + 904; "busy" goes in its own batch.
        Assert.Equal([("far", 4096), ("far", 904), ("busy", 1)], refusals.Select(r => (r.Reason, r.Count)));
        Assert.Equal(5000, refusals.Take(2).SelectMany(r => r.Keys()).Distinct().Count());
        Assert.Equal(0, sender.RefusalsQueued("u"));

        // Refusals past MaxQueuedRefusals are dropped, and the overflow is logged once.
        for (var x = 0; x <= TerrainTileSender.MaxQueuedRefusals + 1; x++) sender.Refuse("v", Key(x), "far");
        Assert.Equal(TerrainTileSender.MaxQueuedRefusals, sender.RefusalsQueued("v"));
        Assert.Single(logged);
    }

    [Fact]
    public void AWithdrawnTileIsNotSentAndOneInFlightIsNoLongerOnItsWay()
    {
        sender.Enqueue("u", Key(1), new byte[50_000]);
        sender.Enqueue("u", Key(3), new byte[1000]);
        // A tile not yet started can be withdrawn, and then it is never sent.
        Assert.True(sender.Withdraw("u", Key(3)));
        Tick(32768); // the first piece of tile 1 is on the wire
        Assert.True(sender.OnItsWay("u", Key(1)));
        // Once a piece is on the wire, Withdraw returns false. The tile is still no longer counted
        // as on its way, yet its remaining piece is sent, as the two 50,000-total pieces show.
        Assert.False(sender.Withdraw("u", Key(1)));
        Assert.False(sender.OnItsWay("u", Key(1)));

        sender.Enqueue("u", Key(1), new byte[1000]); // wanted again: a fresh copy is queued
        Assert.True(sender.OnItsWay("u", Key(1)));
        Tick(1 << 20);
        Assert.Equal([(1, 50_000), (1, 50_000), (1, 1000)], data.Select(d => (d.TileX, d.Total)));
        // The fresh copy stays on its way until acknowledged.
        Assert.True(sender.OnItsWay("u", Key(1)));
        sender.Withdraw("u", Key(1)); // both copies unacknowledged, now unwanted
        sender.OnReceived("u", Receipt(1)); // the first copy's receipt does not settle the second
        Assert.False(sender.OnItsWay("u", Key(1)));
    }
}
