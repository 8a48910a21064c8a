/*
 * Checks that the disk cache, given a quota in MiB, evicts the least recently used tile file once
 * a store pushes it past that quota, and that a read counts as a use.
 */
using RenraVo.Tiles;
using Xunit;

namespace RenraVo.Tests.Rules;

public sealed class TileDiskCacheTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "renravo-rules-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void AStorePastTheQuotaEvictsTheLeastRecentlyUsed()
    {
        var tiles = Enumerable.Range(0, 6).Select(x => new TerrainTileKey(1, x, 0)).Select(key => (Key: key, Data: RuleFixtures.Encoded(key))).ToArray();
        Assert.All(tiles, tile => Assert.InRange(tile.Data.Length, (1 << 20) / 6 + 1, (1 << 20) / 5)); // five fit in 1 MiB, six do not
        using var cache = new TerrainTileDiskCache(root, RuleFixtures.Identity, 1);
        // Stores are made only after the cache reports Ready.
        RuleFixtures.Until(() => cache.Ready);
        foreach (var (key, data) in tiles[..5]) cache.Store(key, data);

        byte[]? read = null;
        using var done = new ManualResetEventSlim();
        Assert.True(cache.TryRead(tiles[0].Key, bytes => { read = bytes; done.Set(); })); // now the most recently used
        Assert.True(done.Wait(10_000));
        Assert.Equal(tiles[0].Data, read);

        cache.Store(tiles[5].Key, tiles[5].Data);
        // Reading tile 0 made tile 1 the least recently used, so storing the sixth tile evicted
        // tile 1 alone.
        Assert.Equal([true, false, true, true, true, true], tiles.Select(tile => cache.Contains(tile.Key)));
        // Files are named by step, x and z, so key (1, 1, 0) maps to "1_1_0.ats".
        Assert.False(File.Exists(Path.Combine(cache.Folder, "1_1_0.ats")));
        Assert.InRange(cache.Bytes, 1, 1 << 20);
        Assert.Equal(5, Directory.GetFiles(cache.Folder).Length);
    }
}
